/*
 * Factory contract that builds AutoMapper configuration providers, either from a configuration
 * callback or from a TSource/TDestination type pair.
 */
using AutoMapper;
using System;

namespace norlaLio.Mapper.Contracts
{
    public interface IMapperConfigurationFactory
    {
        IConfigurationProvider Create(Action<IMapperConfigurationExpression> configure);
        IConfigurationProvider CreateMap<TSource, TDestination>();
    }
}

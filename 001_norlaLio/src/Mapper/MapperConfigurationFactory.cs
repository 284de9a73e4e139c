/*
 * Builds AutoMapper configurations, either from a setup delegate supplied by the caller or as a
 * single default map between two given types.
 */
using AutoMapper;
using norlaLio.Mapper.Contracts;

namespace norlaLio.Mapper;

public class MapperConfigurationFactory : IMapperConfigurationFactory
{
    public IConfigurationProvider Create(Action<IMapperConfigurationExpression> configure)
    {
        return new MapperConfiguration(configure);
    }

    public IConfigurationProvider CreateMap<TSource, TDestination>()
    {
        return new MapperConfiguration(
            config => { config.CreateMap<TSource, TDestination>(); });
    }
}

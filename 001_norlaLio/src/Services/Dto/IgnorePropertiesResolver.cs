/*
 * Json.NET contract resolver that suppresses output of properties whose JSON names appear in its
 * ignore list.
 */
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace norlaLio.Services.Dto;

public class IgnorePropertiesResolver : DefaultContractResolver
{
    private readonly List<string> _propsToIgnore;
    private HashSet<string> _ignoreProps;

    public IgnorePropertiesResolver(params IEnumerable<string> propNamesToIgnore)
    {
        _propsToIgnore = propNamesToIgnore.ToList();
        _ignoreProps = new HashSet<string>(_propsToIgnore);
    }

    /// <summary>
    /// Rebuilds the lookup set after each addition. Contracts that this resolver instance has
    /// already created and cached keep their earlier setting.
    /// </summary>
    public void Add(string property)
    {
        _propsToIgnore.Add(property);
        _ignoreProps = new HashSet<string>(_propsToIgnore);
    }

    protected override JsonProperty CreateProperty(MemberInfo member,
        MemberSerialization memberSerialization)
    {
        var prop = base.CreateProperty(member, memberSerialization);
        // Matching uses the resolved JSON name and is case-sensitive. Matched properties are still
        // read during deserialization.
        if (prop.PropertyName != null && _ignoreProps.Contains(prop.PropertyName))
        {
            prop.ShouldSerialize = _ => false;
        }

        return prop;
    }
}

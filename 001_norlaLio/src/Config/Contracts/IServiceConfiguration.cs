/*
 * Settings contract for a service's Name, DisplayName and Description, all settable strings.
 */
namespace norlaLio.Config.Contracts
{
    public interface IServiceConfiguration
    {
        string Name { get; set; }
        string Description { get; set; }
        string DisplayName { get; set; }
    }
}

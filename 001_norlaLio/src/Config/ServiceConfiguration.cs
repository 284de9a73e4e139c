/*
 * Holds the service's Name, Description and DisplayName as plain settable strings.
 */
using norlaLio.Config.Contracts;
namespace norlaLio.Config
{
    public class ServiceConfiguration:IServiceConfiguration
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string DisplayName { get; set; }
    }
}

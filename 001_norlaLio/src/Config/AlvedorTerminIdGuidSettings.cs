/*
 * Settings object carrying a Guid text and a Name, both freely settable.
 */
using norlaLio.Config.Contracts;

namespace norlaLio.Config
{
    public class AlvedorTerminIdGuidSettings : IAlvedorTerminIdGuidSettings
    {
       public string Guid { get; set; }
       public string Name { get; set; }
    }
}

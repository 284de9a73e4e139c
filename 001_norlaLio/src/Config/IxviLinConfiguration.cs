/*
 * Holds the ixvilin folder Path, the Mandant name and the SqliteStandIn switch as plain settable
 * values.
 */
using norlaLio.Config.Contracts;

namespace norlaLio.Config
{
    public class IxviLinConfiguration : IIxviLinConfiguration
    {
        public string Path { get; set; }
        public string Mandant { get; set; }
        public bool SqliteStandIn { get; set; }
    }
}

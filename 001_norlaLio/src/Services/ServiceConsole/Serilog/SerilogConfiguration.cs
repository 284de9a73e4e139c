using System.Collections.Generic;

namespace norlaLio.Services.ServiceConsole.Serilog;

/// <summary>
/// Jsonklasse für die Serilog-Konfiguration     
/// </summary>
internal class SerilogConfiguration
{
    /// <summary>
    /// Null when the section has no WriteTo entries.
    /// </summary>
    public List<WriteTo> WriteTo { get; set; }
    public MinimumLevel MinimumLevel { get; set; }
}

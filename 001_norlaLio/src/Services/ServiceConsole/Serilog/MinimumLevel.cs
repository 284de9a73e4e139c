namespace norlaLio.Services.ServiceConsole.Serilog;

/// <summary>
/// Json-Konfigurationsklasse für MinimumLevel (Defaultlevel ist erforderlich)     
/// </summary>
internal class MinimumLevel
{
    /// <summary>
    /// Null when MinimumLevel or Default is missing.
    /// </summary>
    public string Default { get; set; }
}

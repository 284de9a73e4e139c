using norlaLio.Services.ServiceConsole.Serilog.Contracts;
using Microsoft.Extensions.Configuration;

namespace norlaLio.Services.ServiceConsole.Serilog;

/// <summary>
/// Schlanke Parsing-Klasse der SerilogConfiguration mit dem Erweiterungsparser aus dem JsonParser     
/// </summary>
internal class SerilogConfigurationParser : ISerilogConfigurationParser
{
    /// <inheritdoc />
    public SerilogConfiguration ParseConfig(IConfiguration configuration)
    {
        // Returns null when there is no "Serilog" section, and the reader constructor then fails
        // on LogConf.
        return configuration.GetSection("Serilog").Get<SerilogConfiguration>();
    }
}

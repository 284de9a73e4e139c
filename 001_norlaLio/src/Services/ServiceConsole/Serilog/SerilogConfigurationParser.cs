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
        // Without a "Serilog" section the configuration is empty: no file sink, no level.
        return configuration.GetSection("Serilog").Get<SerilogConfiguration>() ?? new SerilogConfiguration();
    }
}

using norlaLio.Services.ServiceConsole.Serilog.Contracts;
using Microsoft.Extensions.Configuration;
using System;
using System.IO;
using System.Linq;

namespace norlaLio.Services.ServiceConsole.Serilog;
/// <summary>
/// Aggregierte Klasse zur Parsen der SerilogConfiguration     
/// </summary>
internal class SerilogConfigurationReader
{
    /// <summary>
    /// Konstruktor zum Auslesen der SerilogConfiguration     
    /// </summary>
    /// <param name="parser">Parser</param>
    /// <param name="configuration">Api Gesamtkonfiguration</param>
    protected SerilogConfigurationReader(ISerilogConfigurationParser parser, IConfiguration configuration)
    {
        LogConf = parser.ParseConfig(configuration);
        if (LogConf.WriteTo != null)
        {
            // falls in LogConfig Rootlevel kein Path angegeben ist, haben wir einen
            // Autoconfigure Eintrag, falls definiert  (siehe appsettings.Debug.json)
            if (LogConf.WriteTo.All(x => x.Args?.path == null))
            {
                var breakAll = false;
                foreach (var writeTo in LogConf.WriteTo)
                {
                    // Configure kann es sich bequem machen, evtl. einen
                    // AutoConfigure Eintrag enthalten
                    if (writeTo.Args?.configure != null && writeTo.Args.configure.Any())
                    {
                        foreach (var configuration1 in writeTo.Args.configure)
                        {
                            // wir griffen den zuerst gefundenen File-Eintrag auf und speichern ihn an der Position
                            // der eigentlichen Args.path-Definition
                            if (configuration1.Args?.path != null)
                            {
                                writeTo.Args.path = configuration1.Args.path;
                                
                                // der gefundene Eintrag hatte auch noch eine Typdefintion für das Format,
                                // die wir gleich mit übernehmen!
                                writeTo.Args.formatter = configuration1.Args.formatter;
                                writeTo.Args.outputTemplate = configuration1.Args.formatter?.template;
                                breakAll = true;
                                break;
                            }
                        }
                    }

                    // Stops after the first path found across all sinks, not just within one sink.
                    if (breakAll) break;
                }
            }
        }

        // Sinks without a path are dropped, so every remaining WriteTo has Args with a path set.
        LogConf.WriteTo?.RemoveAll(x => x.Args?.path == null);
    }

    /// <summary>
    /// Liefert das LogDirectory (roh)     
    /// </summary>
    public string CurrentLogDirectory
    {
        get
        {
            // Null when no file sink is configured; environment variables such as %TEMP% in the
            // path are expanded.
            var logDir = Path.GetDirectoryName(LogFilePattern);
            return logDir != null ? Environment.ExpandEnvironmentVariables(logDir) : null;
        }
    }

    /// <summary>
    /// Liefert das LogLevel
    /// </summary>
    public string CurrentLogLevel => LogConf.MinimumLevel?.Default;

    /// <summary>
    /// Liefert die konkrete LogLevelConfiguration (Kann null sein)     
    /// </summary>
    protected WriteToArgs LogFileConfiguration
    {
        get
        {
            // The first sink with a non-empty path is used; the other sinks are ignored for
            // counting.
            var logFileConfiguration = LogConf.WriteTo?.FirstOrDefault(wt => wt.Args is { path.Length: > 0 });
            return logFileConfiguration?.Args;
        }
    }

    /// <summary>
    /// Die aktuelle Erweiterungsdefinition der Serilog-Logdateien     
    /// </summary>
    protected string CurrentLogFileExtension => Path.GetExtension(LogFilePattern) ?? string.Empty;

    /// <summary>
    /// Liefert das FilePattern der Logdateien     
    /// </summary>
    private string LogFilePattern => LogFileConfiguration?.path;

    private SerilogConfiguration LogConf { get; }
}

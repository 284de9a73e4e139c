using System.Text.RegularExpressions;

namespace norlaLio.Services.ServiceConsole.Serilog;

/// <summary>
/// Ermittelt aus dem outputTemplate der Dateisenke, wie ein LogLevel in der Logdatei geschrieben wird
/// </summary>
internal class SerilogLevelFormat
{
    /// <summary>
    /// The file sink's own template, used when the configuration sets none.
    /// </summary>
    private const string DefaultOutputTemplate = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}";

    private static readonly string[] FullNames = { "Verbose", "Debug", "Information", "Warning", "Error", "Fatal" };
    private static readonly string[] ThreeLetterNames = { "VRB", "DBG", "INF", "WRN", "ERR", "FTL" };
    private static readonly string[] FourLetterNames = { "VERB", "DBUG", "INFO", "WARN", "EROR", "FATL" };

    private readonly string _prefix = string.Empty;
    private readonly string _suffix = string.Empty;
    private readonly string _format = string.Empty;

    /// <summary>
    /// Konstruktor
    /// </summary>
    /// <param name="args">Args der Dateisenke</param>
    public SerilogLevelFormat(WriteToArgs args)
    {
        var template = string.IsNullOrEmpty(args?.outputTemplate) ? DefaultOutputTemplate : args.outputTemplate;
        // The literal character on each side of the token marks the level, e.g. "[INF]"; a
        // neighbouring token contributes nothing.
        var match = Regex.Match(template, @"(?<prefix>[^}])?\{Level(?::(?<format>[^}]*))?\}(?<suffix>[^{])?");
        if (match.Success)
        {
            _prefix = match.Groups["prefix"].Value;
            _suffix = match.Groups["suffix"].Value;
            _format = match.Groups["format"].Value;
        }
    }

    /// <summary>
    /// Liefert den Text, mit dem eine Zeile dieses LogLevels in der Datei markiert ist
    /// </summary>
    /// <param name="level">LogLevel</param>
    /// <returns>z.B. "[INF]"</returns>
    public string GetLogLevelAlias(SerilogLogLevel level)
    {
        var names = _format.Length > 1 && _format[1] == '3' ? ThreeLetterNames
            : _format.Length > 1 && _format[1] == '4' ? FourLetterNames
            : FullNames;
        var alias = names[(int)level];
        if (_format.StartsWith('u'))
        {
            alias = alias.ToUpperInvariant();
        }
        else if (_format.StartsWith('w'))
        {
            alias = alias.ToLowerInvariant();
        }
        return _prefix + alias + _suffix;
    }
}

/*
 * JSON binding shapes for a Serilog WriteTo entry. Args holds the path, the template and the
 * formatter. Configure nests further entries, whose Args the configuration reader copies into the
 * outer entry.
 */
namespace norlaLio.Services.ServiceConsole.Serilog;

/// <summary>
/// JSON-Klasse zum Schreiben der Variablen     
/// </summary>
internal class WriteTo
{
    public WriteToArgs Args { get; set; }
}

internal class Configure
{
    public string Name { get; set; }
    public WriteToArgs Args { get; set; }
}

internal class WriteToArgs
{
    public string path { get; set; }
    public string outputTemplate { get; set; }
    public Formatter formatter { get; set; }
    public Configure[] configure { get; set; }
}

public class Formatter
{
    public string type { get; set; }
    public string template { get; set; }
}

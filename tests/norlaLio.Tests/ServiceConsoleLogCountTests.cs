/*
 * Checks that SerilogAnalyzer reads the File sink's path and outputTemplate from an in-memory
 * Serilog section and counts lines by level in the log files that follow that path's naming. Each
 * test writes its files into its own temporary directory, so the analyzer sees only what the test
 * wrote.
 */
using Microsoft.Extensions.Configuration;
using norlaLio.Services.ServiceConsole.Serilog;

namespace norlaLio.Tests;

/// <summary>
/// The service console counts today's log lines by level, as the file sink's outputTemplate writes them.
/// </summary>
public class ServiceConsoleLogCountTests : IDisposable
{
    /// <summary>
    /// Each test class instance creates a fresh directory, so tests never share log files.
    /// </summary>
    private readonly string _logDirectory = Directory.CreateTempSubdirectory("norlaLioLogs").FullName;

    public void Dispose() => Directory.Delete(_logDirectory, true);

    /// <summary>
    /// Console comes first, so the File sink with the path and template sits at WriteTo index 1,
    /// not 0; a null outputTemplate is kept as a key with no value.
    /// </summary>
    private SerilogAnalyzer Analyzer(string? outputTemplate)
    {
        var settings = new Dictionary<string, string?>
        {
            ["Serilog:WriteTo:0:Name"] = "Console",
            ["Serilog:WriteTo:1:Name"] = "File",
            ["Serilog:WriteTo:1:Args:path"] = Path.Combine(_logDirectory, "log-.txt"),
            ["Serilog:WriteTo:1:Args:outputTemplate"] = outputTemplate,
        };
        return new SerilogAnalyzer(new SerilogConfigurationParser(), new ConfigurationBuilder().AddInMemoryCollection(settings).Build());
    }

    /// <summary>
    /// Each row pairs a template with the level markers it renders: null expects the bracketed
    /// default, w3 three lowercase letters, u4 four uppercase letters and plain {Level} the full
    /// name.
    /// </summary>
    [Theory]
    [InlineData(null, "[INF]", "[WRN]", "[ERR]", "[FTL]")]
    [InlineData("{Timestamp} {Level:w3}: {Message}", " inf:", " wrn:", " err:", " ftl:")]
    [InlineData("|{Level:u4}| {Message}", "|INFO|", "|WARN|", "|EROR|", "|FATL|")]
    [InlineData("{Timestamp} <{Level}> {Message}", "<Information>", "<Warning>", "<Error>", "<Fatal>")]
    public async Task CountsTodaysLinesByLevel(string? outputTemplate, string info, string warning, string error, string fatal)
    {
        // The indented stack-trace line carries no level marker, so it must not add to any level
        // count.
        await File.WriteAllLinesAsync(Path.Combine(_logDirectory, "log-1.txt"), new[]
        {
            $"10:00 {info} Sync gestarted", $"10:01 {warning} Achtung", $"10:02 {error} Fehler beim Laden", "   at Stacktrace.Zeile()",
            $"10:03 {error} noch ein Fehler",
        });
        await File.WriteAllLinesAsync(Path.Combine(_logDirectory, "log-2.txt"), new[] { $"11:00 {fatal} Dienst beendet" });
        // Its name doesn't follow the log-… pattern of the configured path, which is why only one
        // of the two fatal lines written is counted.
        await File.WriteAllLinesAsync(Path.Combine(_logDirectory, "other.log"), new[] { $"11:00 {fatal} zählt nicht" });

        var (lines, warnings, errors, fatals) = await Analyzer(outputTemplate).CountOccurencesAsync();

        Assert.Equal((5, 1, 2, 1), (lines, warnings, errors, fatals));
    }

    [Fact]
    public async Task NoLogFilesGiveMinusOne()
    {
        // With nothing written to the directory, all four counts come back as -1.
        Assert.Equal((-1, -1, -1, -1), await Analyzer(null).CountOccurencesAsync());
        // Without a Serilog section there is no log file to count either.
        Assert.Equal((-1, -1, -1, -1), await new SerilogAnalyzer(new SerilogConfigurationParser(), new ConfigurationBuilder().Build()).CountOccurencesAsync());
    }
}

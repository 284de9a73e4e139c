/*
 * Counts log entries by level in the Serilog files written today. The inherited configuration
 * reader supplies the file sink's path, from which the directory and extension are taken. The
 * public CountOccurencesAsync picks today's files and adds up the per-file counts returned by the
 * private overload. One SerilogLevelFormat, built from the file sink arguments, supplies the text
 * alias for each level. A missing file sink or no matching file yields (-1, -1, -1, -1), which is
 * distinct from a zero count.
 */
using norlaLio.Services.ServiceConsole.Serilog.Contracts;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace norlaLio.Services.ServiceConsole.Serilog;

/// <summary>
/// Hilfsklasse zum Auslesen der Loginformationen aus der Serilog.json     
/// </summary>
internal class SerilogAnalyzer : SerilogConfigurationReader
{
    public SerilogAnalyzer(ISerilogConfigurationParser parser, IConfiguration configuration) : base(parser,
        configuration)
    {
    }

    /// <summary>
    /// Zählt die Anzahl der einzelnen LogLevel in den Dateien aus der JSON     
    /// </summary>
    /// <returns>Tupel mit (Anzahl Zeilen, Anzahl Warnungen, Anzahl Fehler, Anzahl Fatals)</returns>
    public async Task<(int, int, int, int)> CountOccurencesAsync()
    {
        // LogFileConfiguration is null when no WriteTo entry kept a non-empty path, so there is no
        // file to analyse.
        if (LogFileConfiguration == null) return (-1, -1, -1, -1);

        var files = GetCurrentLogFiles();
        if (!files.Any()) return (-1, -1, -1, -1);

        // The format is built once and passed to every file, so all files are matched against the
        // same level aliases.
        var logLevelFormat = new SerilogLevelFormat(LogFileConfiguration);
        var warnings = 0;
        var errors = 0;
        var fatals = 0;
        var totalLines = 0;

        // Files are read one after another. The private overload returns the line count last, so
        // Item4 feeds totalLines, while the public result puts totalLines first.
        foreach (var file in files)
        {
            var counts = await CountOccurencesAsync(file, logLevelFormat);
            warnings += counts.Item1;
            errors += counts.Item2;
            fatals += counts.Item3;
            totalLines += counts.Item4;
        }

        return (totalLines, warnings, errors, fatals);
    }

    /// <summary>
    /// Holt die heutigen LogDateien     
    /// </summary>
    /// <returns>Array Heutiger LoGDateien</returns>
    private string[] GetCurrentLogFiles()
    {
        // A configured directory that does not exist yields an empty array, which the caller turns
        // into the -1 result.
        return !Directory.Exists(CurrentLogDirectory)
            ? Array.Empty<string>()
            : GetFilesWrittenToday(CurrentLogDirectory, CurrentLogFileExtension).Select(x => x.FullName.ToString())
                .ToArray();
    }

    /// <summary>
    /// Hilfsmethode liefert die heute geschriebenen Dateitypen aus dem angegebenen Verzeichnis     
    /// </summary>
    /// <param name="directory">Verzeichnis zum Durchsuchen</param>
    /// <param name="extension">Dateierweiterung</param>
    /// <returns>IEnumerable Fileinfo-Items</returns>
    private static IEnumerable<FileInfo> GetFilesWrittenToday(string directory, string extension)
    {
        // Uses the local date. A file qualifies if either its creation time or its last write time
        // falls on that date, and its extension equals the configured one exactly, including the
        // dot and letter case. For example, a pattern ending in ".log" skips "x.txt" and "x.LOG".
        DateTime today = DateTime.Now.Date;
        return new DirectoryInfo(directory).EnumerateFiles().Select(x =>
            {
                // Refresh reloads the file's timestamps from disk before the filter reads them.
                x.Refresh();
                return x;
            })
            .Where(x => (x.CreationTime.Date == today || x.LastWriteTime.Date == today) && x.Extension == extension)
            .ToArray();
    }

    /// <summary>
    /// Zählt die im Event-Log enthaltenen Fehler und Warnungen der Datei     
    /// </summary>
    /// <param name="logFilename">Serilog-Logdatei</param>
    /// <param name="logLevelFormat">Serilog-LogLevelFormat</param>
    /// <returns>Anzahl Warnungen, Anzahl Fehler, Anzahl Fatals, Anzahl Zeilen</returns>
    private static async Task<(int, int, int, int)> CountOccurencesAsync(string logFilename,
        SerilogLevelFormat logLevelFormat)
    {
        int verboses = 0, debugs = 0, infos = 0, warnings = 0, errors = 0, fatals = 0;

        var verbose = logLevelFormat.GetLogLevelAlias(SerilogLogLevel.Verbose);
        var debug = logLevelFormat.GetLogLevelAlias(SerilogLogLevel.Debug);
        var info = logLevelFormat.GetLogLevelAlias(SerilogLogLevel.Info);
        var warning = logLevelFormat.GetLogLevelAlias(SerilogLogLevel.Warning);
        var error = logLevelFormat.GetLogLevelAlias(SerilogLogLevel.Error);
        var fatal = logLevelFormat.GetLogLevelAlias(SerilogLogLevel.Fatal);

        // FileShare.ReadWrite lets the file be opened while another handle, such as the running
        // logger, still has it open for writing.
        var fs = new FileStream(logFilename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

        await using (fs.ConfigureAwait(false))
        {
            using var sr = new StreamReader(fs, Encoding.UTF8);
            while (!sr.EndOfStream)
            {
                var line = await sr.ReadLineAsync();
                // The first alias found wins, and a line with no alias is not counted. A line
                // containing both the info alias and the error alias counts only as info. A
                // stack-trace continuation line adds to nothing, so the returned line count is the
                // number of matched lines, not the number of physical lines.
                switch (line)
                {
                    case not null when line.Contains(verbose):
                        verboses++;
                        break;
                    case not null when line.Contains(debug):
                        debugs++;
                        break;
                    case not null when line.Contains(info):
                        infos++;
                        break;
                    case not null when line.Contains(warning):
                        warnings++;
                        break;
                    case not null when line.Contains(error):
                        errors++;
                        break;
                    case not null when line.Contains(fatal):
                        fatals++;
                        break;
                }
            }
        }

        // Verbose, debug and info counts only feed the total. The order (warnings, errors, fatals,
        // lines) is the one the public method unpacks.
        var lines = verboses + debugs + infos + warnings + errors + fatals;
        return (warnings, errors, fatals, lines);
    }
}

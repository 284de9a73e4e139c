using System.Diagnostics;
using System.Reflection;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using norlaLio.Services.ServiceUpdater.Job;

namespace norlaLio.Tests;

/// <summary>
/// The self-update job run once through the service's own registrations against the update server stand-in.
/// </summary>
public class ServiceUpdateJobTests : IDisposable
{
    private readonly GraphStandIn _server = new();
    private readonly string _name = "norlaLioTest" + Guid.NewGuid().ToString("N")[..8];
    private readonly JobLog _log = new();

    public void Dispose()
    {
        foreach (var folder in Folders.Where(Directory.Exists))
        {
            Directory.Delete(folder, true);
        }
        _server.Dispose();
    }

    /// <summary>
    /// The updater folder as the job names it ('\' is part of the name on Linux): below CommonApplicationData, or
    /// LocalApplicationData where that can't be written.
    /// </summary>
    private IEnumerable<string> Folders => new[] { Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolder.LocalApplicationData }
        .Select(folder => Path.Combine(Environment.GetFolderPath(folder), $"ALVEDOR Informationssysteme GmbH\\{_name}.Updater\\"));

    /// <summary>
    /// The service's Windows program file, whose version the job reads: the entry assembly's path with .exe (under
    /// dotnet test the test host's).
    /// </summary>
    private static string ProgramFile => Assembly.GetEntryAssembly()!.Location.Replace(".dll", ".exe");

    private async Task<string> RunJobAsync(params (string Key, string Value)[] settings)
    {
        using var db = new StandInDatabase(_server.Settings([("Service:Name", _name), .. settings]));
        db.Services.GetRequiredService<ILoggerFactory>().AddProvider(_log);
        // A Linux build has no program file: norlaLio.dll stands in for it, as in stubs/start.sh.
        var copied = !File.Exists(ProgramFile);
        if (copied)
        {
            File.Copy(typeof(Program).Assembly.Location, ProgramFile);
        }
        try
        {
            using var scope = db.Services.CreateScope();
            await ActivatorUtilities.GetServiceOrCreateInstance<AlvedorServiceUpateJob>(scope.ServiceProvider).Execute(null!);
        }
        finally
        {
            if (copied)
            {
                File.Delete(ProgramFile);
            }
        }
        return Folders.First(Directory.Exists);
    }

    [Fact]
    public async Task JobFetchesUnpacksConfiguresAndStartsTheUpdater()
    {
        var version = FileVersionInfo.GetVersionInfo(typeof(Program).Assembly.Location).FileVersion;

        // The stand-in answers 401 without a Basic header: the download needs it.
        var folder = await RunJobAsync();

        Assert.DoesNotContain(_log.Entries, e => e.Level >= LogLevel.Error);
        Assert.True(OperatingSystem.IsWindows() || File.GetUnixFileMode(Path.Combine(folder, "ALVEDOR.ServiceUpdater64.exe")).HasFlag(UnixFileMode.UserExecute));
        var json = File.ReadAllText(Path.Combine(folder, "UpdaterConfiguration.json"));
        var configuration = JsonNode.Parse(json)!;
        Assert.Equal((_name, ProgramFile, version, _server.Url, Environment.ProcessId),
            ((string?)configuration["ServiceName"], (string?)configuration["ServiceFileName"], (string?)configuration["ServiceVersion"],
                (string?)configuration["OnlineUpdateUrl"], (int)configuration["ProcessId"]!));
        // The updater stand-in records its start with the configuration it found.
        var record = Path.Combine(folder, "updater-started.txt");
        for (var i = 0; i < 100 && !(File.Exists(record) && File.ReadAllText(record).Contains(_name)); i++)
        {
            await Task.Delay(100);
        }
        Assert.Contains(json, File.ReadAllText(record));
    }

    [Fact]
    public async Task JobLogsItsErrorAndStartsNoUpdaterWhenTheServerHasNone()
    {
        var folder = await RunJobAsync(("Updater:UpdaterAsseblyName", "ALVEDOR.ServiceUpdaterFehlt"));

        var error = Assert.Single(_log.Entries, e => e.Level >= LogLevel.Error);
        Assert.Equal($"Updater konnte nicht von '{_server.Url}_ALVEDOR.ServiceUpdater/ALVEDOR.ServiceUpdaterFehlt.zip' heruntergeladen werden! Not Found",
            error.Message);
        // No zip, no UpdaterConfiguration.json, no updater's record.
        Assert.Empty(Directory.GetFiles(folder));
    }

    /// <summary>
    /// The job's log entries, added to the host's logging.
    /// </summary>
    private sealed class JobLog : ILoggerProvider, ILogger
    {
        public List<(LogLevel Level, string Message)> Entries { get; } = new();

        public ILogger CreateLogger(string categoryName) =>
            categoryName == typeof(AlvedorServiceUpateJob).FullName ? this : NullLogger.Instance;

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            lock (Entries)
            {
                Entries.Add((logLevel, formatter(state, exception)));
            }
        }

        public void Dispose()
        {
        }
    }
}

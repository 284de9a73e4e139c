/*
 * Records the running process's status in a ServiceLog row, keyed by service display name, machine
 * name and the joined IPv4 address string. A row is inserted if none matches that key; otherwise
 * the first match is overwritten. The heartbeat path sets HeartBeatIntervalMinutes and clears
 * Busy, while the busy and idle paths set Busy and clear the interval. Each call builds a new
 * SerilogAnalyzer, so the Serilog configuration is parsed again and today's log files are read
 * again. Exceptions inside the public methods are logged and not rethrown.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using norlaLio.Config.Contracts;
using norlaLio.Models.Context.Contracts;
using norlaLio.Models.Entities;
using norlaLio.Services.ServiceConsole.Contracts;
using norlaLio.Services.ServiceConsole.Serilog;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace norlaLio.Services.ServiceConsole;
/// <summary>
/// Hïlfskasse zum Schreiben der Serviceinformationen     
/// </summary>
/// <remarks>
/// Constructor für Hilfskasse     
/// </remarks>
/// <param name="logger">Framework Logger</param>
/// <param name="ctx">Datencontext</param>
/// <param name="serviceConfiguration">Serviceconfiguraion</param>
/// <param name="configuration">Gesamte Konfigurationsdaten</param>
internal class ServiceInfoWriteService(
    ILogger<ServiceInfoWriteService> logger,
    IGrunddatenContext ctx,
    IServiceConfiguration serviceConfiguration,
    IConfiguration configuration,
    IIxviLinConfiguration ixviLinConfiguration)
    : IServiceInfoWriteService
{
    private readonly ILogger<ServiceInfoWriteService> _logger = logger;
    private readonly IGrunddatenContext _ctx = ctx;
    private readonly IServiceConfiguration _serviceConfiguration = serviceConfiguration;
    private readonly IConfiguration _configuration = configuration;
    private readonly IIxviLinConfiguration _ixviLinConfiguration = ixviLinConfiguration;

    /// <summary>
    /// Schreibt die Serviceinformationen in die ixviLin.ServiceLog-Tabelle     
    /// </summary>
    /// <param name="heartBeatInterval">Heartbeat Intervall</param>
    /// <exception cref="InvalidOperationException">Kann Assemblynamen nicht ermitteln</exception>
    public async Task WriteMyInformationAsync(byte heartBeatInterval)
    {
        _logger.LogTrace("{Method}({heartBeatInterval})", nameof(WriteMyInformationAsync),
            heartBeatInterval);
        try
        {
            // GetEntryAssembly can return null, for example when the process was started from
            // unmanaged code. The exception thrown here lands in the catch below and is only
            // logged.
            var entryAssembly = Assembly.GetEntryAssembly() ??
                                throw new InvalidOperationException("Konnte Entry Assembly nicht aufloesen");
            // A fresh analyzer per call re-reads the configuration, so changes to the Serilog
            // section show up in the next write.
            var logAnalyzer = new SerilogAnalyzer(new SerilogConfigurationParser(), _configuration);
            var serviceName = _serviceConfiguration.DisplayName;
            var machine = Environment.MachineName;
            // The address string is part of the lookup key. If the set or order of IPv4 addresses
            // changes, no row matches and a new one is added instead of the old one being updated.
            var machineIpAdresses = GetLocalIpAddresses();

            // If several rows share the key, only the first one returned is updated.
            var entry = await _ctx.ServiceLog.Where(s => s.ServiceName == serviceName)
                .Where(s => s.Machine == machine).Where(s => s.MachineIpAdresses == machineIpAdresses)
                .FirstOrDefaultAsync();

            // The heartbeat overloads set HeartBeatIntervalMinutes and null Busy. The busy
            // overloads do the opposite.
            if (entry != null)
                await UpdateServiceLogAsync(entry, heartBeatInterval, entryAssembly, logAnalyzer);
            else
                await AddServiceLogAsync(heartBeatInterval, entryAssembly, serviceName, machine,
                    machineIpAdresses, logAnalyzer);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Konnte ServiceConsole-Daten nicht schreiben!");
        }
    }


    /// <summary>
    /// Schreibt die Serviceinformationen in die ixviLin.ServiceLog-Tabelle     
    /// </summary>
    /// <exception cref="InvalidOperationException">Kann Assemblynamen nicht ermitteln</exception>
    public async Task WriteBusyInformationAsync(bool busy = true)
    {
        // Mirrors WriteMyInformationAsync but routes to the overloads that record busy and leave
        // the heartbeat interval null. Passing false records idle.
        _logger.LogTrace("{Method}()", nameof(WriteBusyInformationAsync));
        try
        {
            var entryAssembly = Assembly.GetEntryAssembly() ??
                                throw new InvalidOperationException("Konnte Entry Assembly nicht aufloesen");
            var logAnalyzer = new SerilogAnalyzer(new SerilogConfigurationParser(), _configuration);
            var serviceName = _serviceConfiguration.DisplayName;
            var machine = Environment.MachineName;
            var machineIpAdresses = GetLocalIpAddresses();

            var entry = await _ctx.ServiceLog.Where(s => s.ServiceName == serviceName)
                .Where(s => s.Machine == machine).Where(s => s.MachineIpAdresses == machineIpAdresses)
                .FirstOrDefaultAsync();

            // Same key lookup as the heartbeat path, so both paths update one shared row per
            // service, machine and address set.
            if (entry != null)
                await UpdateServiceLogAsync(entry, entryAssembly, logAnalyzer, busy);
            else
                await AddServiceLogAsync(
                    entryAssembly, serviceName, machine,
                    machineIpAdresses, logAnalyzer, busy);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Konnte ServiceConsole-Daten nicht schreiben!");
        }
    }

    /// <summary>
    /// Schreibt die Serviceinformationen in die ixviLin.ServiceLog-Tabelle     
    /// </summary>
    /// <exception cref="InvalidOperationException">Kann Assemblynamen nicht ermitteln</exception>
    public async Task WriteIdleInformationAsync()
    {
        // wir rufen die schreibmethode mit busi=false auf !
        await WriteBusyInformationAsync(false);
    }

    /// <summary>
    /// Builds a complete new row for the heartbeat path. Busy is left null.
    /// </summary>
    private async Task AddServiceLogAsync(byte heartBeatInterval, Assembly entryAssembly, string serviceName,
        string machine, string machineIpAdresses, SerilogAnalyzer logAnalyzer)
    {
        _logger.LogTrace(
            "{Method}({heartBeatInterval}, {entryAssembly}, {serviceName}, {machine}, {machineIpAdresses}, {logAnalyzer})",
            nameof(AddServiceLogAsync), heartBeatInterval, entryAssembly, serviceName, machine,
            machineIpAdresses, logAnalyzer);
        ServiceLog serviceLog = new()
        {
            ServiceName = serviceName,
            Machine = machine,
            MachineIpAdresses = machineIpAdresses,
            AssemblyName = entryAssembly.GetName().Name,
            Directory = GetAssemblyDirectory(),
            Timestamp = DateTime.Now,
            ProcessId = Environment.ProcessId,
            OS = Environment.OSVersion.ToString(),
            UserName = Environment.UserName,
            AvailableDiskSpace = GetDiskSpace(),
            Version = FileVersionInfo.GetVersionInfo(entryAssembly.Location).FileVersion,
            MemoryUsage = GetMemoryUsage(),
            LogDirectory = logAnalyzer.CurrentLogDirectory,
            HeartBeatIntervalMinutes = heartBeatInterval,
            UpTimeSeconds = GetUptimeInSeconds(),
            InfoText = null,
            Busy = null,
            ExecutingMandant = _ixviLinConfiguration.Mandant,
            LogLevel = (logAnalyzer.CurrentLogLevel?.Length > 10)
                ? (logAnalyzer.CurrentLogLevel ?? "").Substring(0, 10)
                : logAnalyzer.CurrentLogLevel
        };
        // When no file sink is configured or no file was written today, all four columns receive
        // -1.
        var counts = await logAnalyzer.CountOccurencesAsync();
        serviceLog.LogLevelLines = counts.Item1;
        serviceLog.LogLevelWarnings = counts.Item2;
        serviceLog.LogLevelErrors = counts.Item3;
        serviceLog.LogLevelFatals = counts.Item4;

        // AddAsync only stages the row. SaveChangesAsync performs the insert.
        await _ctx.ServiceLog.AddAsync(serviceLog);
        await _ctx.SaveChangesAsync();
    }

    private async Task AddServiceLogAsync(Assembly entryAssembly, string serviceName, string machine,
        string machineIpAdresses, SerilogAnalyzer logAnalyzer, bool busy = true)
    {
        _logger.LogTrace(
            "{Method}({entryAssembly}, {serviceName}, {machine}, {machineIpAdresses}, {logAnalyzer}, {busy})",
            nameof(AddServiceLogAsync), entryAssembly, serviceName, machine, machineIpAdresses, logAnalyzer, busy);
        // Same fields as the heartbeat variant, except that HeartBeatIntervalMinutes is null and
        // Busy carries the caller's flag.
        ServiceLog serviceLog = new()
        {
            ServiceName = serviceName,
            Machine = machine,
            MachineIpAdresses = machineIpAdresses,
            AssemblyName = entryAssembly.GetName().Name,
            Directory = GetAssemblyDirectory(),
            Timestamp = DateTime.Now,
            ProcessId = Environment.ProcessId,
            OS = Environment.OSVersion.ToString(),
            UserName = Environment.UserName,
            AvailableDiskSpace = GetDiskSpace(),
            Version = FileVersionInfo.GetVersionInfo(entryAssembly.Location).FileVersion,
            MemoryUsage = GetMemoryUsage(),
            LogDirectory = logAnalyzer.CurrentLogDirectory,
            HeartBeatIntervalMinutes = null,
            UpTimeSeconds = GetUptimeInSeconds(),
            InfoText = null,
            Busy = busy,
            ExecutingMandant = _ixviLinConfiguration.Mandant,
            LogLevel = (logAnalyzer.CurrentLogLevel?.Length > 10)
                ? (logAnalyzer.CurrentLogLevel ?? "").Substring(0, 10)
                : logAnalyzer.CurrentLogLevel
        };
        var counts = await logAnalyzer.CountOccurencesAsync();
        serviceLog.LogLevelLines = counts.Item1;
        serviceLog.LogLevelWarnings = counts.Item2;
        serviceLog.LogLevelErrors = counts.Item3;
        serviceLog.LogLevelFatals = counts.Item4;

        await _ctx.ServiceLog.AddAsync(serviceLog);
        await _ctx.SaveChangesAsync();
    }

    /// <summary>
    /// Overwrites every status field of a row loaded by the query. This relies on the context
    /// tracking that entity, so that SaveChangesAsync writes the changes without an explicit
    /// Update.
    /// </summary>
    private async Task UpdateServiceLogAsync(ServiceLog serviceLog, byte heartBeatInterval, Assembly entryAssembly,
        SerilogAnalyzer logAnalyzer)
    {
        _logger.LogTrace("{Method}({serviceLog}, {heartBeatInterval}, {entryAssembly} {logAnalyzer})",
            nameof(UpdateServiceLogAsync), serviceLog, heartBeatInterval, entryAssembly, logAnalyzer);
        serviceLog.AssemblyName = entryAssembly.GetName().Name;
        serviceLog.Directory = GetAssemblyDirectory();
        serviceLog.Timestamp = DateTime.Now;
        serviceLog.ProcessId = Environment.ProcessId;
        serviceLog.OS = Environment.OSVersion.ToString();
        serviceLog.UserName = Environment.UserName;
        serviceLog.AvailableDiskSpace = GetDiskSpace();
        serviceLog.Version = FileVersionInfo.GetVersionInfo(entryAssembly.Location).FileVersion;
        serviceLog.MemoryUsage = GetMemoryUsage();
        serviceLog.LogDirectory = logAnalyzer.CurrentLogDirectory;
        serviceLog.HeartBeatIntervalMinutes = heartBeatInterval;
        serviceLog.UpTimeSeconds = GetUptimeInSeconds();
        serviceLog.InfoText = null;
        serviceLog.Busy = null;
        serviceLog.ExecutingMandant = _ixviLinConfiguration.Mandant;
        serviceLog.LogLevel = (logAnalyzer.CurrentLogLevel?.Length > 10)
            ? (logAnalyzer.CurrentLogLevel ?? "").Substring(0, 10)
            : logAnalyzer.CurrentLogLevel;
        var counts = await logAnalyzer.CountOccurencesAsync();
        serviceLog.LogLevelLines = counts.Item1;
        serviceLog.LogLevelWarnings = counts.Item2;
        serviceLog.LogLevelErrors = counts.Item3;
        serviceLog.LogLevelFatals = counts.Item4;
        await _ctx.SaveChangesAsync();
    }

    /// <summary>
    /// GetExecutingAssembly is the assembly containing this class. It can differ from the entry
    /// assembly used for the name and version.
    /// </summary>
    private string GetAssemblyDirectory()
    {
        var codeBase = Assembly.GetExecutingAssembly().Location;
        return Path.GetDirectoryName(codeBase);
    }

    /// <summary>
    /// Busy variant of the update. It clears the heartbeat interval and stores the caller's busy
    /// flag.
    /// </summary>
    private async Task UpdateServiceLogAsync(ServiceLog serviceLog, Assembly entryAssembly,
        SerilogAnalyzer logAnalyzer, bool busy = true)
    {
        _logger.LogTrace("{Method}({serviceLog}, {entryAssembly} {logAnalyzer}, {busy})",
            nameof(UpdateServiceLogAsync), serviceLog, entryAssembly, logAnalyzer, busy);
        serviceLog.AssemblyName = entryAssembly.GetName().Name;
        serviceLog.Directory = GetAssemblyDirectory();
        serviceLog.Timestamp = DateTime.Now;
        serviceLog.ProcessId = Environment.ProcessId;
        serviceLog.OS = Environment.OSVersion.ToString();
        serviceLog.UserName = Environment.UserName;
        serviceLog.AvailableDiskSpace = GetDiskSpace();
        serviceLog.Version = FileVersionInfo.GetVersionInfo(entryAssembly.Location).FileVersion;
        serviceLog.MemoryUsage = GetMemoryUsage();
        serviceLog.LogDirectory = logAnalyzer.CurrentLogDirectory;
        serviceLog.HeartBeatIntervalMinutes = null;
        serviceLog.UpTimeSeconds = GetUptimeInSeconds();
        serviceLog.InfoText = null;
        serviceLog.Busy = busy;
        serviceLog.ExecutingMandant = _ixviLinConfiguration.Mandant;
        serviceLog.LogLevel = (logAnalyzer.CurrentLogLevel?.Length > 10)
            ? (logAnalyzer.CurrentLogLevel ?? "").Substring(0, 10)
            : logAnalyzer.CurrentLogLevel;
        // Counts are taken last, after all other fields, so a -1 sentinel lands in the same
        // columns as a real count.
        var counts = await logAnalyzer.CountOccurencesAsync();
        serviceLog.LogLevelLines = counts.Item1;
        serviceLog.LogLevelWarnings = counts.Item2;
        serviceLog.LogLevelErrors = counts.Item3;
        serviceLog.LogLevelFatals = counts.Item4;
        await _ctx.SaveChangesAsync();
    }

    private static int GetUptimeInSeconds()
    {
        using var process = Process.GetCurrentProcess();
        // Both times are converted to UTC before subtracting. The cast truncates, so 90.7 seconds
        // is stored as 90.
        return (int)(DateTime.UtcNow - process.StartTime.ToUniversalTime()).TotalSeconds;
    }

    private static int GetDiskSpace()
    {
        // Picks the drive whose root matches the root of the current working directory.
        var drive = DriveInfo.GetDrives()
            .FirstOrDefault(dr => dr.RootDirectory.Name == Path.GetPathRoot(Environment.CurrentDirectory));

        // Free bytes divided three times by 1024 give whole GiB, so 53,687,091,200 bytes becomes
        // 50. The result is 0 if no drive matched.
        return drive == null ? 0 : (int)((drive.AvailableFreeSpace / 1024 / 1024) / 1024);
    }

    private static int GetMemoryUsage()
    {
        try
        {
            using var process = Process.GetCurrentProcess();
            // Private bytes divided twice by 1024 give whole MiB, so 157,286,400 bytes becomes
            // 150. Any failure returns 0.
            return (int)(process.PrivateMemorySize64 / 1024 / 1024);
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Joins the host's IPv4 addresses and skips IPv6. Each address gets "; " appended, and TrimEnd
    /// then strips trailing ';' and ' ' characters, so addresses A and B become "A; B". With no
    /// IPv4 address the result is an empty string.
    /// </summary>
    private static string GetLocalIpAddresses()
    {
        var host = Dns.GetHostEntry(Dns.GetHostName());
        var ip = "";
        foreach (var t in host.AddressList)
        {
            if (t.AddressFamily == AddressFamily.InterNetwork)
            {
                ip += t + "; ";
            }
        }

        // LetzteZeichenEntfernen
        return ip.TrimEnd("; ".ToCharArray());
    }
}

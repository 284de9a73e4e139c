/*
 * Record describing one running service instance: host, addresses, assembly, directories, OS,
 * user, version, resource figures, heartbeat interval and log counters.
 */
#nullable disable

namespace norlaLio.Models.Entities;

public class ServiceLog
{
    public string ServiceName { get; set; }
    public string Machine { get; set; }
    public string MachineIpAdresses { get; set; }
    public string AssemblyName { get; set; }
    public string Directory { get; set; }
    public DateTime Timestamp { get; set; }
    public int? ProcessId { get; set; }
    public string OS { get; set; }
    public string UserName { get; set; }
    public int? AvailableDiskSpace { get; set; }
    public string Version { get; set; }
    public int? MemoryUsage { get; set; }
    public string LogDirectory { get; set; }
    public string InfoText { get; set; }
    /// <summary>
    /// The byte type limits the interval to 0 through 255 minutes.
    /// </summary>
    public byte? HeartBeatIntervalMinutes { get; set; }
    public bool? Busy { get; set; }
    public string ExecutingMandant { get; set; }
    public string LogLevel { get; set; }
    /// <summary>
    /// The per-level counters are non-nullable, so they read 0 when nothing has been set.
    /// </summary>
    public int LogLevelLines { get; set; }
    public int LogLevelErrors { get; set; }
    public int LogLevelFatals { get; set; }
    public int LogLevelWarnings { get; set; }
    public int? UpTimeSeconds { get; set; }
}

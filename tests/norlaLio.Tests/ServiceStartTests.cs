/*
 * Runs the built service as a separate dotnet process, configured only through command-line
 * arguments that point it at a StandInDatabase folder. The test polls ServiceLog until the sync
 * job is idle, checks the switch it created in GrdFelde, then kills the process and reads its
 * single log file.
 */
using System.Diagnostics;

namespace norlaLio.Tests;

/// <summary>
/// The service's own Main, started as the program, on the stand-in database.
/// </summary>
public class ServiceStartTests
{
    [Fact]
    public async Task MainLogsSetsTheSwitchAndRunsTheSyncJob()
    {
        using var db = new StandInDatabase();
        var startInfo = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = db.Folder,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // ArgumentList passes each entry as its own argument, so paths containing spaces need no
        // quoting.
        foreach (var argument in new[]
        {
            Path.Combine(AppContext.BaseDirectory, "norlaLio.dll"), $"--IxviLin:Path={db.Folder}", "--IxviLin:SqliteStandIn=true",
            "--Updater:DisableUpdate=true", "--AzureIdentity:TenantId=test", "--AzureIdentity:ClientId=test",
            "--AzureIdentity:ClientSecret=test", "--AzureIdentity:GraphBaseUrl=http://127.0.0.1:9/v1.0",
        })
        {
            startInfo.ArgumentList.Add(argument);
        }
        using var service = Process.Start(startInfo)!;
        try
        {
            // The sync job runs at start: busy, the sync (Office 365 unreachable), then idle.
            var idle = Stopwatch.StartNew();
            // A missing row reads as null, which is not 0, so polling goes on; it stops when Busy
            // is 0, after 60 seconds or once the process has exited.
            while (db.Scalar<long?>("SELECT Busy FROM ServiceLog") != 0 && idle.Elapsed < TimeSpan.FromSeconds(60) && !service.HasExited)
            {
                await Task.Delay(250);
            }

            // A timeout or an early exit leaves the loop without Busy at 0 and fails here.
            Assert.Equal(0L, db.Scalar<long?>("SELECT Busy FROM ServiceLog"));
            Assert.Equal("1", db.Scalar<string>("SELECT GrdInhalt FROM GrdFelde WHERE GrdNummer = 'Office365SyncTermine'"));
        }
        finally
        {
            // Killing the whole process tree in finally keeps the service from outliving a failed
            // assertion.
            service.Kill(true);
            await service.WaitForExitAsync();
        }
        // Single fails the test unless exactly one matching log file was written.
        var log = await File.ReadAllTextAsync(Directory.GetFiles(Path.Combine(db.Folder, "logs"), "norlaLio_log-*.txt").Single());
        Assert.Contains("Erzeuge Grunddatenschalter", log);
        Assert.Contains("2 lokale Änderungen bei BK", log);
        Assert.Contains("Sync abgeschlossen", log);
    }
}

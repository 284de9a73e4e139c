/*
 * Runs service jobs against a StandInDatabase, each test with its own instance. A test resolves
 * services from db.Services in a scope, runs one job, and checks the stored rows with SQL through
 * db.Scalar and db.Execute. The jobs covered are connection-string lookup, the Grunddaten switch,
 * loading sync users, resetting delta links, writing the ServiceLog row, the migration check, and
 * deleting a user's appointments.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using norlaLio.ixvilin.Contracts;
using norlaLio.Migration;
using norlaLio.Models.Context;
using norlaLio.Models.Context.Contracts;
using norlaLio.Services.Contracts;
using norlaLio.Services.ServiceConsole.Contracts;
using ralleMex.Models;

namespace norlaLio.Tests;

/// <summary>
/// The service's jobs that need only the database, and the tool's database calls, on the stand-in database
/// through the service's own registrations.
/// </summary>
public class DatabaseJobTests
{
    [Fact]
    public async Task ConnectionStringsComeFromBnContrlIniAndBnSettingsXml()
    {
        // Disposing the database at the end of the test removes its folder and data.
        using var db = new StandInDatabase();
        // Section and key in other case: the user database is read through the INI stand-in.
        File.WriteAllText(Path.Combine(db.Folder, "bnContrl.ini"), "[sqlconnect]\nalvedoruser=x|INIHOST|ixvilin|y|ini|geheim\n");
        using var scope = db.Services.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<ISqlConnectionStringService>();

        // The INI fields give server INIHOST, database ixvilin and login ini for the user
        // database.
        Assert.Equal("Server=INIHOST;Database=ixvilin;User Id=ini;Password=geheim;Language=German;TrustServerCertificate=False;Encrypt=true;",
            service.GetConnnectionstring<UserContext>(""));
        // The appointment database is still read from the settings the database set up, not from
        // the INI file.
        Assert.Equal("Server=localhost;Database=ixvilin;User Id=user;Password=pw;Language=German;TrustServerCertificate=False;Encrypt=true;",
            service.GetConnnectionstring<TerminContext>(""));
        // The user context opens through the INI-based string and sees the two logBenutzer rows
        // that are seeded.
        Assert.Equal(2, await scope.ServiceProvider.GetRequiredService<IUserContext>().LogBenutzers.CountAsync());
    }

    [Fact]
    public async Task GrunddatenSwitchIsWrittenOnceAndSetBackToOne()
    {
        using var db = new StandInDatabase();
        // group_concat joins all matching rows, so a second row for the switch would show up in
        // the result.
        const string Switch = "SELECT group_concat(GrdInhalt || '|' || Typ || '|' || Mandant) FROM GrdFelde WHERE GrdNummer = 'Office365SyncTermine'";

        // The first call writes the switch with GrdInhalt 1 and Typ 10.
        await Program.TrySetGrunddatenschalterAsync(db.Services, NullLogger.Instance);
        Assert.Equal("1|10|", db.Scalar<string>(Switch));

        db.Execute("UPDATE GrdFelde SET GrdInhalt = '0' WHERE GrdNummer = 'Office365SyncTermine'");
        // After the value is set to 0, a second call sets it back to 1 without adding a row.
        await Program.TrySetGrunddatenschalterAsync(db.Services, NullLogger.Instance);
        Assert.Equal("1|10|", db.Scalar<string>(Switch));
    }

    [Fact]
    public async Task SyncUsersHaveUseSync5AndOwnAddressAndPersNrFromPersonal()
    {
        using var db = new StandInDatabase();
        // Adds users with useSync 4, with an empty address, and two with the same address in
        // different case.
        db.Execute("""
            INSERT INTO logBenutzer (id, Anmeldekuerzel, useSync, syncEmailAdresse) VALUES
                (3, 'CD', 4, 'carl.dorn@example.com'), (4, 'EF', 5, ''),
                (5, 'GH', 5, 'zentrale@example.com'), (6, 'IJ', 5, 'ZENTRALE@example.com')
            """);
        using var scope = db.Services.CreateScope();

        var users = await scope.ServiceProvider.GetRequiredService<ISyncUserService>().LoadTerminSyncUsersAsync();

        // Only AB and BK are loaded; none of the four added users is. AB's PersNr "1" comes from
        // the Personal data, while BK's is "BK".
        Assert.Equal(new[] { ("AB", "1", "anna.berger@example.com"), ("BK", "BK", "bernd.koch@example.com") },
            users.OrderBy(u => u.BenutzerKuerzel).Select(u => (u.BenutzerKuerzel, u.MontStrgPersPersNrEntry, u.eMailAddress)));
    }

    [Fact]
    public async Task InvalidDeltalinkIsResetAndSavedValidOneKept()
    {
        using var db = new StandInDatabase();
        const string Valid = "https://graph.microsoft.com/v1.0/users/bk/calendarView/delta?$deltatoken=2";
        // @p0 is bound to Valid; AB gets a link to a local host instead of the Graph endpoint.
        db.Execute("""
            UPDATE logBenutzer SET ExchangeSyncState = 'http://127.0.0.1:5000/users/ab/calendarView/delta?$deltatoken=1' WHERE Anmeldekuerzel = 'AB';
            UPDATE logBenutzer SET ExchangeSyncState = @p0 WHERE Anmeldekuerzel = 'BK';
            """, Valid);
        // The users are loaded after the update, so they carry the stored links.
        var ab = await db.SyncUserAsync("AB");
        var bk = await db.SyncUserAsync("BK");
        using var scope = db.Services.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<IDeltalinkService>();

        // The reset returns true only when it cleared a link: AB's becomes NULL and BK's stays
        // unchanged.
        Assert.True(await service.ResetInvalidDeltalinksAsync(ab));
        Assert.False(await service.ResetInvalidDeltalinksAsync(bk));
        Assert.Null(db.Scalar<string>("SELECT ExchangeSyncState FROM logBenutzer WHERE Anmeldekuerzel = 'AB'"));
        Assert.Equal(Valid, db.Scalar<string>("SELECT ExchangeSyncState FROM logBenutzer WHERE Anmeldekuerzel = 'BK'"));
    }

    [Fact]
    public async Task ServiceLogRowIsWrittenBusyIdleAndAsHeartbeatWithTodaysLogCounts()
    {
        var logs = Directory.CreateTempSubdirectory("norlaLioLogs").FullName;
        try
        {
            // Four lines: one [WRN], two [ERR] and no fatal, giving the counts 4, 1, 2 and 0 in
            // the row.
            File.WriteAllLines(Path.Combine(logs, "log-1.txt"), new[]
            {
                "10:00 [INF] Sync gestartet", "10:01 [WRN] Achtung", "10:02 [ERR] Fehler", "10:03 [ERR] noch ein Fehler",
            });
            // The file sink path points into the log folder, so the service reads today's counts
            // from there and stores the folder as LogDirectory.
            using var db = new StandInDatabase(new Dictionary<string, string?>
            {
                ["Service:DisplayName"] = "norlaLio Test",
                // Written as LogLevel cut to 10 characters.
                ["Serilog:MinimumLevel:Default"] = "Information",
                ["Serilog:WriteTo:0:Name"] = "File",
                ["Serilog:WriteTo:0:Args:path"] = Path.Combine(logs, "log-.txt"),
                ["Serilog:WriteTo:0:Args:outputTemplate"] = "{Timestamp:HH:mm} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
            });
            // ifnull shows NULL as '-', and rows are joined with spaces, so the checks also prove
            // that only one ServiceLog row exists.
            string? Row() => db.Scalar<string>("""
                SELECT group_concat(ServiceName || '|' || ifnull(Busy, '-') || '|' || ifnull(HeartBeatIntervalMinutes, '-') || '|' || LogLevel
                    || '|' || LogLevelLines || '|' || LogLevelWarnings || '|' || LogLevelErrors || '|' || LogLevelFatals || '|' || (LogDirectory = @p0), ' ')
                FROM ServiceLog
                """, logs);

            using (var scope = db.Services.CreateScope())
            {
                var service = scope.ServiceProvider.GetRequiredService<IServiceInfoWriteService>();
                await service.WriteBusyInformationAsync();
                // The busy flag is 1 and the heartbeat is empty; LogLevel "Information" is stored
                // cut to "Informatio".
                Assert.Equal("norlaLio Test|1|-|Informatio|4|1|2|0|1", Row());
                await service.WriteIdleInformationAsync();
                // The idle write sets Busy to 0 on the same row.
                Assert.Equal("norlaLio Test|0|-|Informatio|4|1|2|0|1", Row());
            }
            using (var scope = db.Services.CreateScope())
            {
                // In a new scope the heartbeat write stores the interval 5 and leaves Busy NULL,
                // still in one row.
                await scope.ServiceProvider.GetRequiredService<IServiceInfoWriteService>().WriteMyInformationAsync(5);
                Assert.Equal("norlaLio Test|-|5|Informatio|4|1|2|0|1", Row());
            }
        }
        finally
        {
            // Runs even when an assertion fails, so the log folder is always removed.
            Directory.Delete(logs, true);
        }
    }

    [Fact]
    public async Task MigrationIsNeededOnlyWhileTheTableIsMissing()
    {
        using var db = new StandInDatabase();
        // The cast needs db.Services to be a concrete ServiceProvider.
        using var migration = new MigrationService((ServiceProvider)db.Services);

        Assert.False(await migration.IsMigrationNeccessary());
        // Only the start of the generated SQL is checked; the table is recreated below with a
        // statement written in the test.
        Assert.StartsWith("CREATE TABLE [dbo].[office365SyncTermine]", await migration.GetMigrationSqlAsync());
        await migration.DropTableAsync();
        // With the table dropped, the check reports a migration as needed.
        Assert.True(await migration.IsMigrationNeccessary());
        await migration.ExecuteMigrationAsync("""
            CREATE TABLE "office365SyncTermine" ("Id" INTEGER PRIMARY KEY, "AlvedorTerminId" INTEGER NULL, "Benutzer" TEXT NULL,
                "RemoteEventId" TEXT NULL, "ICalUId" TEXT NULL, "SyncDate" TEXT NULL, "Deleted" INTEGER NULL, "OnLineMeeting" INTEGER NULL,
                "RemoteManagedMeeting" INTEGER NULL, "EventHash" INTEGER NULL);
            """);
        Assert.False(await migration.IsMigrationNeccessary());
    }

    [Fact]
    public async Task ToolDeletesAllAppointmentsOfAUserButKeepsSharedOnes()
    {
        using var db = new StandInDatabase();
        var user = await db.SyncUserAsync("AB");
        using var scope = db.Services.CreateScope();
        var ctx = scope.ServiceProvider.GetRequiredService<ITerminContext>();

        // The calls of the tool's "delete all appointments in ixvilin" (Office365SyncserviceTool.button3_Click).
        await ctx.MontStrgPers.Where(x => x.PersNr == user.MontStrgPersPersNrEntry).ExecuteDeleteAsync();
        // ExecuteDeleteAsync runs directly in the database and leaves tracked entities as they
        // were, so the tracker is cleared before the next query.
        ctx.ClearChangeTracker();
        // Deletes only appointments left with no MontStrgPers row; appointments still linked to
        // another person remain.
        await ctx.MontStrgTermines.Where(x => !x.MontStrgPers!.Any()).ExecuteDeleteAsync();

        // Appointments 1 and 3 remain, both still linked to BK.
        Assert.Equal("1,3", db.Scalar<string>("SELECT group_concat(TerminID) FROM (SELECT TerminID FROM MontStrgTermine ORDER BY TerminID)"));
        Assert.Equal("1:BK,3:BK", db.Scalar<string>("SELECT group_concat(fkTerminID || ':' || PersNr) FROM (SELECT * FROM MontStrgPers ORDER BY ID)"));
    }
}

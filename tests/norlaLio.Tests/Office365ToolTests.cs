using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using norlaLio.Services.Contracts;
using norlaLio.Services.Dto;
using norlaLio.Services.Enum;
using norlaLio.Services.Office365;
using static norlaLio.Tests.GraphStandIn;

namespace norlaLio.Tests;

/// <summary>
/// The admin tool's Office 365 calls (test run, Termine tab, event migration) through the service's own
/// registrations, on the stand-in database and a Graph stand-in of each test's own.
/// </summary>
public class Office365ToolTests : IDisposable
{
    /// <summary>
    /// This property shares the property-set Guid of AlvedorTerminIdProperty but is a String named
    /// AlvedorTerminIdMigration. Reading an event with it shows whether the migration marked that
    /// event.
    /// </summary>
    private const string MigrationProperty = "String {b52b0aa8-daf4-4bf2-82fe-d07a099151d3} Name AlvedorTerminIdMigration";

    private readonly GraphStandIn _graph = new();
    private readonly StandInDatabase _db;
    /// <summary>
    /// Services resolved through Get within one test come from this single scope, so scoped
    /// services are the same instances across calls.
    /// </summary>
    private readonly IServiceScope _scope;

    public Office365ToolTests()
    {
        // No extra settings are passed, so unlike the sync tests the service keeps its default
        // page sizes.
        _db = new StandInDatabase(_graph.Settings());
        _scope = _db.Services.CreateScope();
    }

    public void Dispose()
    {
        _scope.Dispose();
        _db.Dispose();
        _graph.Dispose();
    }

    private static readonly DateTime Tomorrow = DateTime.Today.AddDays(1);

    private T Get<T>() where T : notnull => _scope.ServiceProvider.GetRequiredService<T>();

    /// <summary>
    /// This JSON is passed as the extra body to CreateAsync, so the event is created already
    /// carrying an AlvedorTerminId, as if the service had written it.
    /// </summary>
    private static JsonObject WithAlvedorTerminId(string value) => new()
    {
        ["singleValueExtendedProperties"] = new JsonArray(new JsonObject { ["id"] = AlvedorTerminIdProperty, ["value"] = value })
    };

    /// <summary>
    /// The old sync service's event of appointment 4 in AB's calendar, with its AlvedorTerminId; the old service's
    /// row (syncTermine) names its id and iCalUId.
    /// </summary>
    private async Task<JsonObject> OldServiceEventAsync()
    {
        var old = await _graph.CreateAsync(Anna, "Rückruf Angebot", Tomorrow.AddHours(13), Tomorrow.AddHours(13.5), WithAlvedorTerminId("4"));
        // The naming is crossed: SyncItemId takes the event id and SyncTerminId takes the iCalUId.
        // Row 1 of syncTermine belongs to appointment 4 of AB, as the asserts on it show.
        _db.Execute("UPDATE syncTermine SET SyncItemId = @p0, SyncTerminId = @p1 WHERE Id = 1", (string)old["id"]!, (string)old["iCalUId"]!);
        return old;
    }

    [Fact]
    public async Task TestRunChecksOldServiceEventsAndCreatesReadsAndDeletesATestEvent()
    {
        var ab = await _db.SyncUserAsync("AB");
        var old = await OldServiceEventAsync();
        var plain = await _graph.CreateAsync(Anna, "Privat", Tomorrow.AddHours(18), Tomorrow.AddHours(19));
        var deprecated = Get<ILocalDeprecatedAppointmentService>();

        // Only the old service's row counts. The plain event has no row in syncTermine.
        Assert.Equal(1, await deprecated.CountAppointmentsAsync(ab));
        var latest = Assert.Single(await deprecated.LoadLatestAppointmentsAsync(ab, 10));
        Assert.Equal((4, (string?)old["id"], (string?)old["iCalUId"]), (latest.AlvedorTerminId, latest.RemoteEventId, latest.RemoteIcalUId));
        using var graphClient = await Get<IMicrosoftGraphConnector>().ConnectAsync();
        var property = Get<IAlvedorTerminSingleValueExtendedPropertyService>();
        // The property is looked up by iCalUId, and the result reads (found, id). The old event
        // gives (true, 4). An event without the property gives (true, null). An unknown iCalUId
        // gives (false, null).
        Assert.Equal((true, (int?)4), await property.LoadAlvedorTerminIdAsync(ab.eMailAddress, latest.RemoteIcalUId!, graphClient));
        Assert.Equal((true, (int?)null), await property.LoadAlvedorTerminIdAsync(ab.eMailAddress, (string)plain["iCalUId"]!, graphClient));
        Assert.Equal((false, (int?)null), await property.LoadAlvedorTerminIdAsync(ab.eMailAddress, "unbekannt", graphClient));

        var adapter = Get<IOffice365SyncUpAdapter>();
        var created = await adapter.CreateAppointmentAsync(ab, new DtoLocalAppointment
        {
            Beginn = DateTime.Now,
            Ende = DateTime.Now.AddHours(1),
            Betreff = "Testtermin für Alvedor Terminsynchronisation",
            ChangeType = LocalAppointmentChangeType.NormalerTermin,
            Zusatzinfo = "Testtermin für Alvedor Terminsynchronisation - dieser Termin sollte wieder gelöscht werden.",
        }, graphClient);
        // GetEventAsync is reached through Office365SyncBaseAdapter rather than the interface, so
        // this cast needs the registered adapter to be of that type.
        var loaded = await ((Office365SyncBaseAdapter)adapter).GetEventAsync(ab, created.Id, graphClient);
        Assert.Equal((created.Id, "Testtermin für Alvedor Terminsynchronisation"), (loaded!.Id, loaded.Subject));
        // DeleteEventsAsync takes ids escaped by EventIdConverter. The test expects it to return
        // an empty list for this one id.
        Assert.Empty(await adapter.DeleteEventsAsync(ab, new List<string> { EventIdConverter.GetEscapedEventId(loaded.Id)! }, graphClient));
        // The test event is gone, and the two seeded events remain in the order they were created.
        Assert.Equal(new[] { "Rückruf Angebot", "Privat" }, (await _graph.EventsAsync(Anna)).Select(e => (string)e["subject"]!));
    }

    [Fact]
    public async Task AllRemoteEventsSinceAYearAgoComeWithTheirAlvedorTerminId()
    {
        var ab = await _db.SyncUserAsync("AB");
        // This event lies two years back, before the one-year limit used below, so it must not
        // appear in the result.
        await _graph.CreateAsync(Anna, "Vor zwei Jahren", DateTime.Today.AddYears(-2), DateTime.Today.AddYears(-2).AddHours(1));
        // 100 events fill the first page (Graph sends $top=100); the two with an AlvedorTerminId are on the next.
        for (var i = 0; i < 100; i++)
        {
            // Each of the 100 events starts one minute after the last, so together they fill
            // exactly one page of 100.
            await _graph.CreateAsync(Anna, $"Privat {i}", Tomorrow.AddMinutes(i), Tomorrow.AddMinutes(i + 1));
        }
        await _graph.CreateAsync(Anna, "Rückruf Angebot", Tomorrow.AddHours(13), Tomorrow.AddHours(13.5), WithAlvedorTerminId("4"));
        await _graph.CreateAsync(Anna, "Urlaub", Tomorrow.AddDays(6), Tomorrow.AddDays(7), WithAlvedorTerminId("5"));

        var events = await Get<IOffice365MigrationHelper>().GetAllRemoteEventsExtendedAsync(ab, DateTimeOffset.Now.AddYears(-1));

        // 102 events come back in creation order. The 100 private ones have no id, and the two on
        // the second page have 4 and 5.
        Assert.Equal(Enumerable.Range(0, 100).Select(i => ($"Privat {i}", (int?)null)).Append(("Rückruf Angebot", 4)).Append(("Urlaub", 5)),
            events.Select(e => (e.Subject!, e.AlvedorTerminId)));
    }

    [Fact]
    public async Task DeleteAllRemoteEventsOfAUserKeepsTeamsMeetings()
    {
        var ab = await _db.SyncUserAsync("AB");
        await _graph.CreateAsync(Anna, "Rückruf Angebot", Tomorrow.AddHours(13), Tomorrow.AddHours(13.5), WithAlvedorTerminId("4"));
        await _graph.CreateAsync(Anna, "Privat", Tomorrow.AddHours(18), Tomorrow.AddHours(19));
        await _graph.CreateAsync(Anna, "Vor zwei Jahren", DateTime.Today.AddYears(-2), DateTime.Today.AddYears(-2).AddHours(1));
        await _graph.CreateAsync(Anna, "Teams-Besprechung", Tomorrow.AddHours(10), Tomorrow.AddHours(11), new JsonObject { ["isOnlineMeeting"] = true });
        await _graph.CreateAsync(Bernd, "Wartung Heizung", Tomorrow.AddHours(8), Tomorrow.AddHours(12));

        // Only AB's mailbox is cleared. With keepTeams set, the online meeting stays, and the
        // two-year-old event is deleted along with the rest.
        await Get<IOffice365MigrationHelper>().DeleteAllRemoteEventsAsync(ab, keepTeams: true);

        Assert.Equal(new[] { "Teams-Besprechung" }, (await _graph.EventsAsync(Anna)).Select(e => (string)e["subject"]!));
        // Bernd's calendar is untouched by a deletion for AB.
        Assert.Single(await _graph.EventsAsync(Bernd));
    }

    [Fact]
    public async Task MigrationTakesOverTheOldServiceEventsOnceUntilItIsAllowedAgain()
    {
        var ab = await _db.SyncUserAsync("AB");
        var old = await OldServiceEventAsync();
        var own = await _graph.CreateAsync(Anna, "Zahnarzt", Tomorrow.AddHours(16), Tomorrow.AddHours(17));
        var teams = await _graph.CreateAsync(Anna, "Teams-Besprechung", Tomorrow.AddHours(10), Tomorrow.AddHours(11), new JsonObject { ["isOnlineMeeting"] = true });
        var helper = Get<IOffice365MigrationHelper>();
        // The migration looks back one month, so all the seeded events, which lie tomorrow, are
        // covered.
        var since = DateTime.Today.AddMonths(-1);
        // GrdInhalt rows for AB's migration state are joined with commas, so a second row would
        // show up as an extra value.
        string? State() => _db.Scalar<string>("SELECT group_concat(GrdInhalt) FROM GrdFelde WHERE GrdNummer = 'OFFICE365EVENTMIGRATIONSTATE' AND Benutzer = 'AB'");

        await helper.MigrateAppointmentsAsync(since, ab);

        // The old service's event is taken over, synced at the least date so that the service sends it again; the
        // events made in Office 365 are marked so that the service takes them as changed.
        Assert.Equal($"4:1:{old["id"]}:{old["iCalUId"]}:1753-01-01 00:00:00",
            _db.Scalar<string>("SELECT group_concat(AlvedorTerminId || ':' || Benutzer || ':' || RemoteEventId || ':' || ICalUId || ':' || SyncDate, ' ') FROM office365SyncTermine"));
        // Every event is read with the migration property. The taken-over old event lacks it,
        // while the private event and the Teams meeting both got it.
        Assert.Equal(new[] { false, true, true }, await Task.WhenAll(new[] { old, own, teams }.Select(async e =>
            (await _graph.EventAsync(Anna, (string)e["id"]!, MigrationProperty))!.ContainsKey("singleValueExtendedProperties"))));
        Assert.Equal("MigrationDone", State());

        // With the state at MigrationDone, a second run throws instead of migrating again.
        await Assert.ThrowsAsync<InvalidOperationException>(() => helper.MigrateAppointmentsAsync(since, ab));
        // After the reset the state reads NotStarted, and a new run is allowed and ends in
        // MigrationDone again.
        await helper.ResetMigrationState(ab);
        Assert.Equal("NotStarted", State());
        await helper.MigrateAppointmentsAsync(since, ab);
        Assert.Equal("MigrationDone", State());

        // Taken over, the old service's appointment no longer asks for a migration (the tool's test run).
        Assert.Equal(0, await Get<ILocalDeprecatedAppointmentService>().CountAppointmentsAsync(ab));
    }

    [Fact]
    public async Task MigrationLinksAnOldServiceEventByItsRepeatedSyncRows()
    {
        var ab = await _db.SyncUserAsync("AB");
        // The old service's event without the property, and its sync row twice, as the old service's history keeps it.
        var old = await _graph.CreateAsync(Anna, "Rückruf Angebot", Tomorrow.AddHours(13), Tomorrow.AddHours(13.5));
        // The INSERT copies row 1 after its update, so both rows name the same event id and
        // iCalUId.
        _db.Execute("""
            UPDATE syncTermine SET SyncItemId = @p0, SyncTerminId = @p1 WHERE Id = 1;
            INSERT INTO syncTermine (AlvedorTerminId, Benutzer, SyncTerminId, SyncItemId, SyncDate, Role, Deleted)
                SELECT AlvedorTerminId, Benutzer, SyncTerminId, SyncItemId, SyncDate, Role, Deleted FROM syncTermine WHERE Id = 1;
            """, (string)old["id"]!, (string)old["iCalUId"]!);

        // The event carries no AlvedorTerminId property, so the link can come only from the
        // syncTermine rows.
        await Get<IOffice365MigrationHelper>().MigrateAppointmentsAsync(DateTime.Today.AddMonths(-1), ab);

        // Taken over, not deleted in Office 365 as an event of no appointment.
        Assert.Equal($"4:{old["id"]}", _db.Scalar<string>("SELECT group_concat(AlvedorTerminId || ':' || RemoteEventId, ' ') FROM office365SyncTermine"));
        // The event still exists in AB's calendar after the migration.
        Assert.NotNull(await _graph.EventAsync(Anna, (string)old["id"]!));
    }
}

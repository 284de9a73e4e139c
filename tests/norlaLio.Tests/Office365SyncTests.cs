using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using norlaLio.Services.Contracts;
using norlaLio.Services.Dto;
using static norlaLio.Tests.GraphStandIn;

namespace norlaLio.Tests;

/// <summary>
/// The sync with Office 365 through the service's own registrations, on the stand-in database and a Graph stand-in
/// of each test's own.
/// </summary>
public class Office365SyncTests : IDisposable
{
    private readonly GraphStandIn _graph = new();
    private readonly StandInDatabase _db;

    // Delta pages of 2 events, so that the service follows next links.
    public Office365SyncTests() => _db = new StandInDatabase(_graph.Settings(("Sync:PageSize", "2")));

    public void Dispose()
    {
        _db.Dispose();
        _graph.Dispose();
    }

    private static readonly DateTime Tomorrow = DateTime.Today.AddDays(1);

    /// <summary>
    /// The local half of SyncService's round for one user (SyncLocalChangesAsync).
    /// </summary>
    private async Task UpAsync(DtoTerminSyncUser user)
    {
        using var scope = _db.Services.CreateScope();
        var local = scope.ServiceProvider.GetRequiredService<ILocalAppointmentService>();
        var (events, ignored) = await scope.ServiceProvider.GetRequiredService<IOffice365SyncUpAdapter>()
            .SyncLocalChangesUpAsync(user, await local.LoadChangesAsync(user));
        await local.SaveSyncedEventsAsync(user, events, ignored);
    }

    /// <summary>
    /// A run of the sync job: SyncService's round for all users, each keeping its delta link from run to run.
    /// </summary>
    private async Task SyncAsync()
    {
        using var scope = _db.Services.CreateScope();
        await scope.ServiceProvider.GetRequiredService<ISyncService>().Sync();
    }

    /// <summary>
    /// The remote half of SyncService's round for one user (SyncRemoteChangesAsync), without the other user's round.
    /// </summary>
    private async Task DownAsync(DtoTerminSyncUser user)
    {
        using var scope = _db.Services.CreateScope();
        var services = scope.ServiceProvider;
        var up = services.GetRequiredService<IOffice365SyncUpAdapter>();
        var changes = await services.GetRequiredService<IOffice365SyncDownAdapter>().GetRemoteChangesAsync(user);
        var (toRestore, created) = await services.GetRequiredService<ILocalAppointmentUpdateService>().UpdateEventsAsync(user, changes);
        if (toRestore.Count > 0)
        {
            var (events, ignored) = await up.SyncLocalChangesUpAsync(user, toRestore);
            await services.GetRequiredService<ILocalAppointmentService>().SaveSyncedEventsAsync(user, events, ignored);
        }
        if (created.Count > 0)
        {
            await up.SaveAlvedorTerminIdAsync(user, created);
        }
    }

    /// <summary>
    /// The mailbox's events by their AlvedorTerminId.
    /// </summary>
    private async Task<Dictionary<string, JsonObject>> RemoteAsync(string mailbox) =>
        (await _graph.EventsAsync(mailbox)).Where(e => AlvedorTerminId(e) != null).ToDictionary(e => AlvedorTerminId(e)!);

    /// <summary>
    /// Per sync row in AlvedorTerminId order: AlvedorTerminId:Benutzer:Deleted:OnLineMeeting:RemoteManagedMeeting.
    /// </summary>
    private string? SyncRows(string benutzer) => _db.Scalar<string>("""
        SELECT group_concat(AlvedorTerminId || ':' || Benutzer || ':' || ifnull(Deleted, '-') || ':' || ifnull(OnLineMeeting, '-') || ':'
            || ifnull(RemoteManagedMeeting, '-'), ' ')
        FROM (SELECT * FROM office365SyncTermine WHERE Benutzer = @p0 ORDER BY AlvedorTerminId)
        """, benutzer);

    private static string Local(DateTime time) => time.ToString("yyyy-MM-dd HH:mm:ss");

    [Fact]
    public async Task SyncRunTakesTheSeedUpAndARemoteEventDown()
    {
        var remote = await _graph.CreateAsync(Anna, "Kundentermin", Tomorrow.AddHours(15), Tomorrow.AddHours(16));

        await SyncAsync();

        var anna = await _graph.EventsAsync(Anna);
        var bernd = await _graph.EventsAsync(Bernd);
        Assert.Equal(new (string, string?)[] { ("Heizung Inbetriebnahme", "1"), ("Teambesprechung", "2"), ("Rückruf Angebot", "4"), ("Urlaub", "5"), ("Kundentermin", "6") },
            anna.Select(e => ((string)e["subject"]!, AlvedorTerminId(e))).OrderBy(e => e.Item2));
        Assert.Equal(new (string, string?)[] { ("Heizung Inbetriebnahme", "1"), ("Wartung Heizung", "3") },
            bernd.Select(e => ((string)e["subject"]!, AlvedorTerminId(e))).OrderBy(e => e.Item2));
        var shared = anna.Single(e => AlvedorTerminId(e) == "1");
        Assert.Equal((Tomorrow.AddHours(9).ToString("yyyy-MM-ddTHH:mm:ss.fffffff"), 15, "Lindenweg 5, 80331 München"),
            ((string)shared["start"]!["dateTime"]!, (int)shared["reminderMinutesBeforeStart"]!, (string)shared["location"]!["displayName"]!));
        var body = (string)shared["body"]!["content"]!;
        Assert.All(new[] { "Bitte Werkzeugkoffer mitnehmen", "Vorgangsnummer: P-1001", "Name: Schmidt Petra", "Kontakt2: E-Mail: petra.schmidt@example.com",
            "Herr Jonas Schmidt", "Mobil: 0170 5550102", "Sonstige Terminteilnehmer:", "BK: Bernd Koch" }, line => Assert.Contains(line, body));

        // One sync row per event; the remote event came down as appointment 6 of AB.
        var rows = _db.Scalar<string>("SELECT group_concat(AlvedorTerminId || ':' || Benutzer || ':' || RemoteEventId, ' ') FROM office365SyncTermine");
        Assert.Equal(anna.Select(e => $"{AlvedorTerminId(e)}:1:{e["id"]}").Concat(bernd.Select(e => $"{AlvedorTerminId(e)}:BK:{e["id"]}")).Order(),
            rows!.Split(' ').Order());
        Assert.Equal($"Kundentermin|{Local(Tomorrow.AddHours(15))}|{Local(Tomorrow.AddHours(16))}|1:1",
            _db.Scalar<string>("SELECT Kurzbezeichnung || '|' || TerminVon || '|' || TerminBis || '|' || PersNr || ':' || PersArt FROM MontStrgTermine JOIN MontStrgPers ON fkTerminID = TerminID WHERE TerminID = 6"));
        Assert.Equal("6", AlvedorTerminId(anna.Single(e => (string?)e["id"] == (string?)remote["id"])));
        Assert.Contains("deltatoken", _db.Scalar<string>("SELECT ExchangeSyncState FROM logBenutzer WHERE Anmeldekuerzel = 'AB'"));
    }

    [Fact]
    public async Task LocalChangesGoUpUpdatedAndDeleted()
    {
        var ab = await _db.SyncUserAsync("AB");
        await UpAsync(ab);
        var before = await RemoteAsync(Anna);
        // Synced an hour ago; 4 moved since, AB removed from 2.
        _db.Execute("""
            UPDATE office365SyncTermine SET SyncDate = datetime('now', 'localtime', '-1 hour');
            UPDATE MontStrgTermine SET Kurzbezeichnung = 'Rückruf Angebot neu', TerminVon = @p0, TerminBis = @p1, Editdate = datetime('now', 'localtime') WHERE TerminID = 4;
            DELETE FROM MontStrgPers WHERE fkTerminID = 2;
            """, Tomorrow.AddHours(16), Tomorrow.AddHours(17));

        await UpAsync(ab);

        var after = await RemoteAsync(Anna);
        Assert.Equal(new[] { "1", "4", "5" }, after.Keys.Order());
        Assert.Equal((before["4"]["id"]!.ToString(), "Rückruf Angebot neu", Tomorrow.AddHours(16).ToString("yyyy-MM-ddTHH:mm:ss.fffffff")),
            ((string)after["4"]["id"]!, (string)after["4"]["subject"]!, (string)after["4"]["start"]!["dateTime"]!));
        Assert.Null(await _graph.EventAsync(Anna, (string)before["2"]["id"]!));
        Assert.Equal("1:1:-:-:0 2:1:1:-:0 4:1:-:-:0 5:1:-:-:0", SyncRows("1"));
        Assert.Equal(2, _db.Scalar<int>("SELECT count(*) FROM office365SyncTermine WHERE SyncDate > datetime('now', 'localtime', '-1 minute')"));
    }

    [Fact]
    public async Task UpdatesOfMeetingsManagedInOffice365AreRefusedAndFlagged()
    {
        var ab = await _db.SyncUserAsync("AB");
        await UpAsync(ab);
        var remote = await RemoteAsync(Anna);
        // 1 became a Teams meeting, 4 and 5 got a guest; 5 needs approval, so it is written all the same.
        await _graph.PatchAsync(Anna, (string)remote["1"]["id"]!, new JsonObject { ["isOnlineMeeting"] = true });
        foreach (var terminId in new[] { "4", "5" })
        {
            await _graph.PatchAsync(Anna, (string)remote[terminId]["id"]!, new JsonObject
            {
                ["attendees"] = new JsonArray(new JsonObject { ["emailAddress"] = new JsonObject { ["address"] = "petra.schmidt@example.com" } })
            });
        }
        _db.Execute("""
            UPDATE office365SyncTermine SET SyncDate = datetime('now', 'localtime', '-1 hour');
            UPDATE MontStrgTermine SET Kurzbezeichnung = Kurzbezeichnung || ' neu', Editdate = datetime('now', 'localtime') WHERE TerminID IN (1, 4, 5);
            """);

        await UpAsync(ab);

        Assert.Equal(new[] { ("1", "Heizung Inbetriebnahme"), ("2", "Teambesprechung"), ("4", "Rückruf Angebot"), ("5", "Urlaub neu") },
            (await RemoteAsync(Anna)).Select(e => (e.Key, (string)e.Value["subject"]!)).Order());
        Assert.Equal("1:1:-:1:0 2:1:-:-:0 4:1:-:0:1 5:1:-:-:1", SyncRows("1"));
        // Flagged with the time of the refusal, they are not sent again until they change again.
        using var scope = _db.Services.CreateScope();
        Assert.Empty(await scope.ServiceProvider.GetRequiredService<ILocalAppointmentService>().LoadChangesAsync(ab));
    }

    [Fact]
    public async Task RemoteChangesComeDownAndReservedOnesAreRestored()
    {
        // The first run brings the users' own new events down: nothing to do, the delta links are kept.
        await SyncAsync();
        var remote = await RemoteAsync(Anna);
        var created = await _graph.CreateAsync(Anna, "Kundentermin", Tomorrow.AddHours(15), Tomorrow.AddHours(16));
        // A change comes as such only more than 5 seconds after the event's creation (Office365SyncDownAdapter), so
        // the new event comes as a change of an event not known here.
        await Task.Delay(TimeSpan.FromSeconds(6));
        await _graph.PatchAsync(Anna, (string)created["id"]!,
            new JsonObject { ["body"] = new JsonObject { ["contentType"] = "text", ["content"] = "Zählerstand ablesen" } });
        await _graph.PatchAsync(Anna, (string)remote["4"]["id"]!, new JsonObject
        {
            ["subject"] = "Rückruf Angebot verschoben",
            ["start"] = new JsonObject { ["dateTime"] = Tomorrow.AddHours(14).ToString("s"), ["timeZone"] = TimeZoneInfo.Local.Id },
            ["end"] = new JsonObject { ["dateTime"] = Tomorrow.AddHours(14.5).ToString("s"), ["timeZone"] = TimeZoneInfo.Local.Id },
        });
        await _graph.DeleteAsync(Anna, (string)remote["2"]["id"]!);
        await _graph.DeleteAsync(Anna, (string)remote["1"]["id"]!);
        await _graph.PatchAsync(Anna, (string)remote["5"]["id"]!, new JsonObject { ["subject"] = "Urlaub verlängert" });

        await SyncAsync();

        string? Termin(int id) => _db.Scalar<string>("""
            SELECT Kurzbezeichnung || '|' || TerminVon || '|' || ifnull(Beschreibung, '') || '|'
                || ifnull((SELECT group_concat(PersNr || ':' || PersArt) FROM MontStrgPers WHERE fkTerminID = TerminID), '')
            FROM MontStrgTermine WHERE TerminID = @p0
            """, id);
        // Created: appointment 6 with AB as participant, its AlvedorTerminId written back.
        Assert.Equal($"Kundentermin|{Local(Tomorrow.AddHours(15))}|Zählerstand ablesen|1:1", Termin(6));
        Assert.Equal("6", AlvedorTerminId(await _graph.EventAsync(Anna, (string)created["id"]!)));
        // Updated; deleted: 2 with its only participant, AB left shared 1, which stays with BK.
        Assert.Equal($"Rückruf Angebot verschoben|{Local(Tomorrow.AddHours(14))}||1:1", Termin(4));
        Assert.Null(Termin(2));
        Assert.Equal("BK:0", _db.Scalar<string>("SELECT group_concat(PersNr || ':' || PersArt) FROM MontStrgPers WHERE fkTerminID = 1"));
        Assert.Equal("1:1:1:-:0 2:1:1:-:0 4:1:-:-:0 5:1:-:-:0 6:1:-:-:0", SyncRows("1"));
        // Holidays need approval: the change is undone in Office 365, with the reason in the body.
        Assert.StartsWith("Urlaub|", Termin(5));
        var restored = await _graph.EventAsync(Anna, (string)remote["5"]["id"]!);
        Assert.Equal("Urlaub", (string?)restored!["subject"]);
        Assert.Contains("genehmigungspflichtig", (string?)restored["body"]!["content"]);
    }

    [Fact]
    public async Task DeltaLinkRefusedByGraphIsDroppedSoTheNextRunStartsAfresh()
    {
        // A link under the stand-in's address that names no window: Graph answers 400.
        _db.Execute("UPDATE logBenutzer SET ExchangeSyncState = @p0 WHERE Anmeldekuerzel = 'AB'", $"{_graph.Url}v1.0/users/{Anna}/calendarView/delta()?$deltatoken=1");
        var created = await _graph.CreateAsync(Anna, "Kundentermin", Tomorrow.AddHours(15), Tomorrow.AddHours(16));

        await SyncAsync();
        await SyncAsync();

        Assert.Equal("6", AlvedorTerminId(await _graph.EventAsync(Anna, (string)created["id"]!)));
    }

    [Fact]
    public async Task DeletedSeriesAppointmentIsRestoredInOffice365()
    {
        _db.Execute("UPDATE MontStrgTermine SET IDSerie = 7, ausSerieEntfernt = 0 WHERE TerminID = 2");
        await SyncAsync();
        var deleted = (await RemoteAsync(Anna))["2"];
        await _graph.DeleteAsync(Anna, (string)deleted["id"]!);

        await SyncAsync();

        // Series are changed in the main system only: AB stays on 2, and 2 is in AB's calendar again, saying why.
        Assert.Equal(1, _db.Scalar<int>("SELECT count(*) FROM MontStrgPers WHERE fkTerminID = 2 AND PersNr = '1'"));
        var restored = (await RemoteAsync(Anna)).GetValueOrDefault("2");
        Assert.Equal("Teambesprechung", (string?)restored?["subject"]);
        Assert.Contains("Serientermine können nur im Hauptsystem angepasst werden", (string?)restored!["body"]!["content"]);
        // The newest sync row names the event (LoadChangesAsync takes that one).
        Assert.Equal((string?)restored["id"], _db.Scalar<string>("SELECT RemoteEventId FROM office365SyncTermine WHERE AlvedorTerminId = 2 ORDER BY SyncDate DESC LIMIT 1"));
    }

    [Fact]
    public async Task AcceptedInvitationToAnotherUsersAppointmentJoinsIt()
    {
        var bk = await _db.SyncUserAsync("BK");
        JsonObject Invitation(string response) => new()
        {
            ["isOrganizer"] = false,
            ["organizer"] = new JsonObject { ["emailAddress"] = new JsonObject { ["address"] = Anna } },
            ["attendees"] = new JsonArray(new JsonObject { ["emailAddress"] = new JsonObject { ["address"] = Anna } },
                new JsonObject { ["emailAddress"] = new JsonObject { ["address"] = Bernd } }),
            ["responseStatus"] = new JsonObject { ["response"] = response },
        };
        var accepted = await _graph.CreateAsync(Bernd, "Rückruf Angebot", Tomorrow.AddHours(13), Tomorrow.AddHours(13.5), Invitation("accepted"));
        var open = await _graph.CreateAsync(Bernd, "Angebot besprechen", Tomorrow.AddHours(10), Tomorrow.AddHours(11), Invitation("notResponded"));
        // AB's sync row of 4 for the same meeting: all copies of a meeting have one iCalUId.
        _db.Execute("INSERT INTO office365SyncTermine (AlvedorTerminId, Benutzer, RemoteEventId, ICalUId, SyncDate, Deleted) VALUES (4, '1', 'R4', @p0, datetime('now', 'localtime', '-1 day'), 0)",
            (string)accepted["iCalUId"]!);

        await DownAsync(bk);

        Assert.Equal(5, _db.Scalar<int>("SELECT count(*) FROM MontStrgTermine"));
        Assert.Equal("1:1,BK:0", _db.Scalar<string>("SELECT group_concat(PersNr || ':' || PersArt) FROM (SELECT * FROM MontStrgPers WHERE fkTerminID = 4 ORDER BY ID)"));
        Assert.Equal($"4:BK:{accepted["id"]}:1", _db.Scalar<string>("SELECT AlvedorTerminId || ':' || Benutzer || ':' || RemoteEventId || ':' || RemoteManagedMeeting FROM office365SyncTermine WHERE Benutzer = 'BK'"));
        Assert.Equal("4", AlvedorTerminId(await _graph.EventAsync(Bernd, (string)accepted["id"]!)));
        Assert.Null(AlvedorTerminId(await _graph.EventAsync(Bernd, (string)open["id"]!)));
    }
}

/*
 * Each test gets a new instance of this class under xUnit, so each test runs on its own
 * StandInDatabase, disposed with the instance. The helpers look up the sync user by short name and
 * then call ILocalAppointmentService from a fresh DI scope that ends once the call is done. Tests
 * set up state with SQL on the seeded appointments 1 to 5 and office365SyncTermine. They then
 * check the returned DTOs, or the sync table flattened into one string by SyncRows.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Graph.Models;
using norlaLio.Services;
using norlaLio.Services.Contracts;
using norlaLio.Services.Dto;
using norlaLio.Services.Enum;

namespace norlaLio.Tests;

/// <summary>
/// The local side of the sync on the stand-in database: the changes of a user that go to Office 365, and the
/// sync rows written for the events sent.
/// </summary>
public class LocalAppointmentServiceTests : IDisposable
{
    private readonly StandInDatabase _db = new();

    public void Dispose() => _db.Dispose();

    /// <summary>
    /// The user is read before the scope is created, and the service is used only while its scope
    /// lives.
    /// </summary>
    private async Task<IList<DtoLocalAppointment>> LoadChangesAsync(string benutzerKuerzel)
    {
        var user = await _db.SyncUserAsync(benutzerKuerzel);
        using var scope = _db.Services.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<ILocalAppointmentService>().LoadChangesAsync(user);
    }

    /// <summary>
    /// The events are always saved for AB, so the rows of every test that uses this helper are
    /// written under AB's user.
    /// </summary>
    private async Task SaveSyncedEventsAsync(IList<DtoExtendetGraphEvent> syncedEvents, IList<DtoLocalSyncedAppointment> ignoredItems)
    {
        var user = await _db.SyncUserAsync("AB");
        using var scope = _db.Services.CreateScope();
        await scope.ServiceProvider.GetRequiredService<ILocalAppointmentService>().SaveSyncedEventsAsync(user, syncedEvents, ignoredItems);
    }

    /// <summary>
    /// Per row in Id order: AlvedorTerminId:RemoteEventId:Deleted:EventHash:OnLineMeeting:RemoteManagedMeeting:written now.
    /// </summary>
    private string? SyncRows() => _db.Scalar<string>("""
        SELECT group_concat(AlvedorTerminId || ':' || RemoteEventId || ':' || ifnull(Deleted, '-') || ':' || ifnull(EventHash, '-') || ':'
            || ifnull(OnLineMeeting, '-') || ':' || ifnull(RemoteManagedMeeting, '-') || ':' || (SyncDate > datetime('now', 'localtime', '-1 hour')), ' ')
        FROM (SELECT * FROM office365SyncTermine ORDER BY Id)
        """);

    [Fact]
    public async Task LoadChangesFindsCreatedEditedAndRemovedAppointmentsWithTheirData()
    {
        // 4 synced yesterday and edited since; 5 synced, then the user was removed as participant.
        _db.Execute("""
            INSERT INTO office365SyncTermine (AlvedorTerminId, Benutzer, RemoteEventId, ICalUId, SyncDate, Deleted) VALUES
                (4, '1', 'R4', 'I4', datetime('now', 'localtime', '-1 day'), 0), (5, '1', 'R5', 'I5', datetime('now', 'localtime', '-1 day'), 0);
            UPDATE MontStrgTermine SET Editdate = datetime('now', 'localtime'), Edituser = 'BK' WHERE TerminID = 4;
            DELETE FROM MontStrgPers WHERE fkTerminID = 5;
            """);

        // Appointments 1 and 2 have no sync row, so they come as Created. 4 was edited after its
        // row's SyncDate of a day ago, so it comes as Updated. 5 still has a live row but no
        // longer has AB as a participant, so it comes as Deleted.
        var changes = await LoadChangesAsync("AB");

        Assert.Equal(
            new[] { (1, LocalAppointmentChangeType.Created), (2, LocalAppointmentChangeType.Created), (4, LocalAppointmentChangeType.Updated), (5, LocalAppointmentChangeType.Deleted) },
            changes.Select(c => (c.TerminId, c.ChangeType)));
        Assert.All(changes, c => Assert.Equal("AB", c.User.BenutzerKuerzel));
        // Only the appointments that already have a sync row come as DtoLocalSyncedAppointment,
        // and they carry that row's RemoteEventId.
        Assert.Equal(new[] { "R4", "R5" }, changes.OfType<DtoLocalSyncedAppointment>().Select(c => c.RemoteId));
        // changes[2] is appointment 4, and EditUser holds the Edituser column set above.
        Assert.Equal("BK", changes[2].EditUser);

        var shared = changes[0];
        Assert.Equal(("Heizung Inbetriebnahme", 15), (shared.Betreff, shared.ReminderMinutesBeforeStart));
        Assert.Equal(("Schmidt", "80331", "München", "089 5550101", "petra.schmidt@example.com"),
            (shared.Adresse.Name, shared.Adresse.Postleitzahl, shared.Adresse.Ort, shared.Adresse.Kontakt1?.Kontaktwert, shared.Adresse.Kontakt2?.Kontaktwert));
        Assert.Equal(("Herr", "Jonas", "Schmidt", "0170 5550102"),
            (shared.Ansprechpartner.Anrede, shared.Ansprechpartner.Vorname, shared.Ansprechpartner.Nachname, shared.Ansprechpartner.Kontakte.Single().Kontaktwert));
        // AB is left out of the participants of shared appointment 1, so only BK is listed.
        Assert.Equal(new[] { ("BK", "Bernd Koch") }, shared.AppointmentParticipants.Select(p => (p.BenutzerKuerzel, p.Name)));
        // Internal appointment without address: the company address of GLOBAL_FIRMA.
        Assert.Equal(("FIRMA", "Muster Haustechnik GmbH"), (changes[1].Adresskuerzel, changes[1].Adresse.Name));
    }

    [Fact]
    public async Task LoadChangesLeavesOutOtherWindowUnchangedAndAlreadyDeleted()
    {
        // 2 starts before the sync window; 4 synced after its creation and not edited since; the user left 3,
        // whose sync row is already marked deleted.
        _db.Execute("""
            UPDATE MontStrgTermine SET TerminVon = datetime('now', 'localtime', '-2 months'), TerminBis = datetime('now', 'localtime', '-2 months', '+1 hour') WHERE TerminID = 2;
            INSERT INTO office365SyncTermine (AlvedorTerminId, Benutzer, RemoteEventId, ICalUId, SyncDate, Deleted) VALUES
                (4, '1', 'R4', 'I4', datetime('now', 'localtime'), 0), (3, '1', 'R3', 'I3', datetime('now', 'localtime', '-1 day'), 1);
            """);

        var changes = await LoadChangesAsync("AB");

        // 1 and 5 come as Created. 2 lies two months back, before the sync window. 4's row was
        // written now, so it is not older than its edit. 3's row is already Deleted = 1, so it
        // does not come again.
        Assert.Equal(new[] { 1, 5 }, changes.Select(c => c.TerminId));
    }

    [Fact]
    public async Task ParticipantsAreTheOtherUsersOnEveryAppointment()
    {
        // AB (PersNr 1 through Personal) joins BK's maintenance 3, so AB is on both of BK's appointments.
        _db.Execute("INSERT INTO MontStrgPers (fkTerminID, PersNr, PersArt) VALUES (3, '1', 1)");

        // BK's appointments are loaded first, and both loads run on the same database after the
        // insert.
        var ofBk = await LoadChangesAsync("BK");
        var ofAb = await LoadChangesAsync("AB");

        // BK's own appointments are 1 and 3. After the insert, AB is the other participant on
        // both.
        Assert.Equal(new[] { 1, 3 }, ofBk.Select(c => c.TerminId));
        Assert.All(ofBk, c => Assert.Equal(new[] { ("AB", "Anna Berger") }, c.AppointmentParticipants.Select(p => (p.BenutzerKuerzel, p.Name))));
        // AB alone on 2, 4 and 5: no participants, and AB never as its own participant.
        Assert.All(ofAb.Where(c => c.TerminId is 2 or 4 or 5), c => Assert.True(c.AppointmentParticipants.IsNullOrEmpty()));
        // On 1 and 3, AB's participants are the other users, here only BK.
        Assert.All(ofAb.Where(c => c.TerminId is 1 or 3), c => Assert.Equal(new[] { "BK" }, c.AppointmentParticipants.Select(p => p.BenutzerKuerzel)));
    }

    [Fact]
    public async Task SaveSyncedEventsAddsUpdatesMarksDeletedAndFlagsIgnored()
    {
        // Ids are fixed so that SyncRows lists the existing rows in this order and any new row
        // after them. The old SyncDate makes the last field 0 unless the row is written again.
        _db.Execute("""
            INSERT INTO office365SyncTermine (Id, AlvedorTerminId, Benutzer, RemoteEventId, ICalUId, SyncDate, Deleted, EventHash) VALUES
                (1, 4, '1', 'R4', 'I4', '2000-01-01 00:00:00', 0, 0), (2, 5, '1', 'R5', 'I5', '2000-01-01 00:00:00', 0, 0),
                (3, 2, '1', 'R2', 'I2', '2000-01-01 00:00:00', 0, 0);
            """);
        var created = new DtoExtendetGraphEvent(new Event { Id = "R1", ICalUId = "I1", Subject = "Heizung Inbetriebnahme" }, 1);
        var updated = new DtoExtendetGraphEvent(new Event { Id = "R4", ICalUId = "I4", Subject = "Rückruf Angebot" }, 4);

        // The three events are a new one for 1, an update of 4, and an event for 5 built from the
        // id alone. The ignored item is appointment 2, flagged online and remote-managed.
        await SaveSyncedEventsAsync(new[] { created, updated, new DtoExtendetGraphEvent(5) },
            new[] { new DtoLocalSyncedAppointment { TerminId = 2, IsOnlineMeeting = true, IsRemoteManaged = true } });

        // Row 1 (4) keeps R4 and takes the updated event's hash. Row 2 (5) becomes Deleted 1 and
        // its hash is cleared. Row 3 (2) is only flagged: its hash stays 0, and OnLineMeeting and
        // RemoteManagedMeeting become 1. Appointment 1 gets a new row with Deleted null.
        Assert.Equal($"4:R4:0:{updated.GetPayloadHashCode()}:-:0:1 5:R5:1:-:-:0:1 2:R2:0:0:1:1:1 1:R1:-:{created.GetPayloadHashCode()}:-:0:1", SyncRows());
    }

    [Fact]
    public async Task SaveSyncedSharedMeetingDropsDuplicatesAndUpdatesTheOtherUsersLiveRows()
    {
        // AB's row twice; BK's live row of the same meeting and an old deleted one.
        _db.Execute("""
            INSERT INTO office365SyncTermine (Id, AlvedorTerminId, Benutzer, RemoteEventId, ICalUId, SyncDate, Deleted) VALUES
                (1, 1, '1', 'R1', 'I1', '2000-01-01 00:00:00', 0), (2, 1, '1', 'R1', 'I1', '2000-01-01 00:00:00', 0),
                (3, 1, 'BK', 'RB1', 'I1', '2000-01-01 00:00:00', 0), (4, 1, 'BK', 'RB0', 'I1', '2000-01-01 00:00:00', 1);
            """);
        // The attendee's address is BK's mailbox, which ties the event to BK's rows of the same
        // iCalUId.
        var meeting = new DtoExtendetGraphEvent(new Event
        {
            Id = "R1", ICalUId = "I1", Subject = "Heizung Inbetriebnahme",
            Attendees = new() { new Attendee { EmailAddress = new EmailAddress { Address = "bernd.koch@example.com" } } }
        }, 1);

        await SaveSyncedEventsAsync(new[] { meeting }, Array.Empty<DtoLocalSyncedAppointment>());

        var hash = meeting.GetPayloadHashCode();
        // AB's duplicate row 2 is gone. BK's live row RB1 takes the same hash, and with the
        // attendee both rows are written with RemoteManagedMeeting 1. BK's deleted row RB0 is left
        // as it was, so its SyncDate of 2000 gives 0.
        Assert.Equal($"1:R1:0:{hash}:-:1:1 1:RB1:0:{hash}:-:1:1 1:RB0:1:-:-:-:0", SyncRows());
    }
}

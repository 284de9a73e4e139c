/*
 * Checks both directions of the appointment mapping. AppointmentPayloadHelper.GetRequestBody turns
 * a local appointment into a Graph Event: subject, text body, location, reminder, all-day times
 * and extended properties. MapFromRemoteEvent on DtoExtendetGraphEvent turns a remote event into a
 * MontStrgTermine entity, either new or an existing one passed in. A further test checks the
 * equality rule of DtoLocalSyncedAppointment. Every time is built from today's local date, so the
 * expected values follow the clock and time zone of the machine running the tests.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Graph.Models;
using norlaLio.Config;
using norlaLio.Models.Enum;
using norlaLio.Services;
using norlaLio.Services.Dto;
using norlaLio.Services.Helper;
using norlaLio.Services.Office365;
using ChangeType = norlaLio.Services.Enum.ChangeType;

namespace norlaLio.Tests;

/// <summary>
/// The event sent to Office 365 for a local appointment, and a remote event read back into MontStrgTermine.
/// </summary>
public class AppointmentMappingTests
{
    /// <summary>
    /// The sync user handed to MapFromRemoteEvent; its BenutzerKuerzel "AB" comes back as Edituser,
    /// and the last test gives it as an attendee address in other case.
    /// </summary>
    private static readonly DtoTerminSyncUser User = new() { eMailAddress = "anna.berger@example.com", BenutzerKuerzel = "AB" };

    /// <summary>
    /// Builds a new helper on each call, with the extended-property service reading the given
    /// settings, so no state is shared between tests.
    /// </summary>
    private static AppointmentPayloadHelper PayloadHelper(AlvedorTerminIdGuidSettings settings) =>
        new(NullLogger<AppointmentPayloadHelper>.Instance,
            new AlvedorTerminSingleValueExtendedPropertyService(settings, NullLogger<AlvedorTerminSingleValueExtendedPropertyService>.Instance));

    [Fact]
    public void RequestBodyCarriesBodyLocationReminderIconAndAlvedorTerminId()
    {
        // A timed appointment three days ahead at 10:00 local, one hour long, so IsAllDay must
        // come out false.
        var beginn = DateTime.Now.Date.AddDays(3).AddHours(10);
        // Zusatzinfo carries leading and trailing blanks, Kontakt2 has the value "-1" and the
        // second participant has no fields; the expected body shows none of these three.
        var appointment = new DtoLocalAppointment
        {
            TerminId = 4711,
            Beginn = beginn,
            Ende = beginn.AddHours(1),
            Betreff = "Wartung Heizung",
            Zusatzinfo = "  Schlüssel beim Nachbarn  ",
            TerminTyp = TerminTyp.Urlaub,
            Adresskuerzel = "MUELLER",
            Vorgangsnummer = "V-1",
            IsReminderSet = true,
            ReminderMinutesBeforeStart = 15,
            Adresse = new DtoAdresse
            {
                Name = "Müller", Vorname = "Hans", Strasse = "Hauptstr. 1", Postleitzahl = "12345", Ort = "Musterstadt",
                Kontakt1 = new DtoKontakt { Kontaktbezeichnung = "Telefon", Kontaktwert = "0123 456" },
                Kontakt2 = new DtoKontakt { Kontaktbezeichnung = "Fax", Kontaktwert = "-1" }
            },
            Ansprechpartner = new DtoAnsprechpartner
            {
                Anrede = "Frau", Vorname = "Eva", Nachname = "Müller",
                Kontakte = { new DtoKontakt { Kontaktbezeichnung = "Mobil", Kontaktwert = "0170 1" } }
            },
            AppointmentParticipants = new() { new DtoAlvedorUser { BenutzerKuerzel = "BK", Name = "Bernd Koch" }, new DtoAlvedorUser() }
        };
        // With Guid and Name set, the TerminId property id is built from them as "Integer {Guid}
        // Name TerminId".
        var settings = new AlvedorTerminIdGuidSettings { Guid = "00000000-0000-0000-0000-000000000001", Name = "TerminId" };

        // The second argument is false here and true in the synced test below, where the request
        // body then carries the RemoteId as its Id.
        var body = PayloadHelper(settings).GetRequestBody(appointment, false);

        Assert.Equal("Wartung Heizung", body.Subject);
        // The trimmed Zusatzinfo comes first, then the separator line and the extra lines;
        // Kontakt2 and the empty participant get no line, and the final empty element makes the
        // content end with a newline.
        Assert.Equal(
            string.Join(Environment.NewLine, "Schlüssel beim Nachbarn", "----- ALVEDOR Zusatzinfos: -----", "Vorgangsnummer: V-1",
                "Adresskürzel: MUELLER", "Name: Müller Hans", "Adresse: Hauptstr. 1, 12345 Musterstadt", "Kontakt1: Telefon: 0123 456",
                "Ansprechpartner:", "Frau Eva Müller", "Mobil: 0170 1", "Sonstige Terminteilnehmer:", "BK: Bernd Koch", ""),
            body.Body!.Content);
        // The location is the same street, postcode and town text as the "Adresse:" line of the
        // body.
        Assert.Equal("Hauptstr. 1, 12345 Musterstadt", body.Location!.DisplayName);
        Assert.True(body.IsReminderOn);
        Assert.Equal(15, body.ReminderMinutesBeforeStart);
        Assert.False(body.IsAllDay);
        // TerminTyp.Urlaub is sent as the value "2" of this fixed property.
        Assert.Contains(body.SingleValueExtendedProperties!, p => p.Id == "Integer {11000e07-b51b-40d6-af21-caa85edab1d0} Id 0x27" && p.Value == "2");
        // The TerminId 4711 is sent as the string "4711" under the id taken from the settings.
        Assert.Contains(body.SingleValueExtendedProperties!, p => p.Id == "Integer {00000000-0000-0000-0000-000000000001} Name TerminId" && p.Value == "4711");
    }

    [Fact]
    public void AllDayOnlineMeetingWithoutSettingsUsesDefaultPropertyAndNoLocation()
    {
        // Midnight two days ago; Ende is 23:59 of the same day, which the request body turns into
        // an all-day event.
        var day = DateTime.Now.Date.AddDays(-2);
        // The appointment has a street, a participant and a reminder, yet the assertions below
        // expect no location, no participant section and no reminder for this all-day online
        // meeting.
        var appointment = new DtoLocalSyncedAppointment
        {
            TerminId = 7, Beginn = day, Ende = day.AddDays(1).AddMinutes(-1), RemoteId = "abc", IsOnlineMeeting = true,
            IsReminderSet = true, ReminderMinutesBeforeStart = 10, IsPrivate = true,
            Adresse = new DtoAdresse { Strasse = "Weg 2" },
            AppointmentParticipants = new() { new DtoAlvedorUser { BenutzerKuerzel = "BK" } }
        };

        // Empty settings fall back to the property id "{b52b0aa8-daf4-4bf2-82fe-d07a099151d3} Name
        // AlvedorTerminId".
        var body = PayloadHelper(new AlvedorTerminIdGuidSettings()).GetRequestBody(appointment, true);

        Assert.Equal("abc", body.Id);
        Assert.True(body.IsAllDay);
        // Start stays at midnight, in the "O" round-trip format.
        Assert.Equal(day.ToString("O"), body.Start!.DateTime);
        // The Ende of 23:59 is sent as the following midnight, e.g. a day ending 23:59 on the 10th
        // gives an End of 00:00 on the 11th.
        Assert.Equal(day.AddDays(1).ToString("O"), body.End!.DateTime);
        Assert.False(body.IsReminderOn);
        // IsPrivate maps to Sensitivity.Private.
        Assert.Equal(Sensitivity.Private, body.Sensitivity);
        Assert.Null(body.Location);
        Assert.DoesNotContain("Sonstige Terminteilnehmer", body.Body!.Content);
        Assert.Contains(body.SingleValueExtendedProperties!, p => p.Id == "Integer {b52b0aa8-daf4-4bf2-82fe-d07a099151d3} Name AlvedorTerminId" && p.Value == "7");
    }

    [Fact]
    public void RemoteEventReadBackKeepsOnlyUserTextAndSetsReminder()
    {
        // Start and end are sent in UTC with seven fraction digits; the mapped times must equal
        // the local values, so the mapping converts them back to local time.
        var start = DateTime.Now.Date.AddDays(5).AddHours(9);
        var remote = new DtoExtendetGraphEvent(new Event
        {
            Subject = " Kundentermin ",
            Start = new DateTimeTimeZone { DateTime = start.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffffff"), TimeZone = "UTC" },
            End = new DateTimeTimeZone { DateTime = start.AddHours(2).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffffff"), TimeZone = "UTC" },
            Body = new ItemBody { ContentType = BodyType.Html, Content = "<html><head><style>p{}</style></head><body><p>Bitte klingeln</p><p>----- ALVEDOR Zusatzinfos: -----</p><p>Adresse: x</p></body></html>" },
            IsReminderOn = true,
            ReminderMinutesBeforeStart = 30,
            Sensitivity = Sensitivity.Private
        }) { ChangeType = ChangeType.Updated };

        // Without an existing entity the mapping creates a new one.
        var entity = remote.MapFromRemoteEvent(User);

        Assert.Equal("Kundentermin", entity.Kurzbezeichnung);
        Assert.Equal(start, entity.TerminVon);
        Assert.Equal(start.AddHours(2), entity.TerminBis);
        // The HTML is reduced to its text; the style content and everything from the ALVEDOR
        // separator onward are left out.
        Assert.Equal("Bitte klingeln", entity.Beschreibung);
        Assert.True(entity.Private);
        Assert.True(entity.Wv);
        // A 30-minute reminder gives Wvdatum as start minus 30 minutes, e.g. 09:00 becomes 08:30.
        Assert.Equal(start.AddMinutes(-30), entity.Wvdatum);
        Assert.Equal("AB", entity.Edituser);
        Assert.Equal((short)2, entity.Anlagenart);
    }

    [Fact]
    public void RemoteEventWithEmptyHtmlBodyGetsNoDescription()
    {
        var start = DateTime.Now.Date.AddDays(5).AddHours(9);
        var remote = new DtoExtendetGraphEvent(new Event
        {
            Subject = "Kundentermin",
            Start = new DateTimeTimeZone { DateTime = start.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffffff"), TimeZone = "UTC" },
            End = new DateTimeTimeZone { DateTime = start.AddHours(1).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffffff"), TimeZone = "UTC" },
            Body = new ItemBody { ContentType = BodyType.Html, Content = "<html><head></head><body></body></html>" }
        }) { ChangeType = ChangeType.Updated };

        // An HTML body without text gives an empty string, not null.
        Assert.Equal("", remote.MapFromRemoteEvent(User).Beschreibung);
    }

    [Fact]
    public void SyncedAppointmentsWhoseRemoteIdsEscapeAlikeAreOneInAHashSet()
    {
        // The two RemoteIds differ only in '/' against '-' and '+' against '_'.
        var raw = new DtoLocalSyncedAppointment { TerminId = 4, RemoteIcalUid = "I4", RemoteId = "AAMk/AG+4" };
        var escaped = new DtoLocalSyncedAppointment { TerminId = 4, RemoteIcalUid = "I4", RemoteId = "AAMk-AG_4" };

        Assert.Equal(raw, escaped);
        // Equal objects must also hash alike, otherwise the set would keep both.
        Assert.Single(new HashSet<DtoLocalSyncedAppointment> { raw, escaped });
    }

    [Fact]
    public void RemoteMeetingWithOtherAttendeesGetsHintAndNoReminder()
    {
        // An all-day remote event from midnight to the next midnight is read back with TerminBis
        // at 23:59, the reverse of the outgoing conversion.
        var start = DateTime.Now.Date.AddDays(5);
        var remote = new DtoExtendetGraphEvent(new Event
        {
            Start = new DateTimeTimeZone { DateTime = start.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffffff"), TimeZone = "UTC" },
            End = new DateTimeTimeZone { DateTime = start.AddDays(1).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffffff"), TimeZone = "UTC" },
            IsAllDay = true,
            IsReminderOn = true,
            ReminderMinutesBeforeStart = 15,
            Sensitivity = Sensitivity.Private,
            Attendees = new() { new Attendee { EmailAddress = new EmailAddress { Address = "ANNA.BERGER@example.com" } }, new Attendee { EmailAddress = new EmailAddress { Address = "kunde@example.org" } } },
            Body = new ItemBody { ContentType = BodyType.Text, Content = "Agenda" }
        });
        // An existing entity is passed in and must be updated in place, not replaced.
        var existing = new ralleMex.Models.MontStrgTermine { Private = false, Anlagenart = 1 };

        var entity = remote.MapFromRemoteEvent(User, existing);

        Assert.Same(existing, entity);
        Assert.Equal(start, entity.TerminVon);
        Assert.Equal(start.AddDays(1).AddMinutes(-1), entity.TerminBis);
        // The remote event is private and has a reminder, but with a second, outside attendee the
        // entity gets Private false and no reminder.
        Assert.False(entity.Private);
        Assert.False(entity.Wv);
        // Without a reminder, Wvdatum is set to the default date constant.
        Assert.Equal(Constants.MontStrgTermineDefaultDate, entity.Wvdatum);
        // The hint starts with a newline and comes before the remote body text.
        Assert.StartsWith(Environment.NewLine + "Achtung! Dieser Termin ist ein Online verwalteter Termin.", entity.Beschreibung);
        Assert.EndsWith("Agenda", entity.Beschreibung);
    }
}

/*
 * Keeps the per-user sync records in Office365SyncTermine in step with remote calendar events, and
 * supplies AutoMapper maps and post-load enrichment for local appointment DTOs.
 * AddSyncedEventAsync marks, deduplicates, creates or updates the current user's records; for
 * online meetings or events with other attendees it then calls HandleOtherMeetingEntriesAsync to
 * copy the same state onto other users' records. No method here calls SaveChanges, so added,
 * removed and changed rows wait in Ctx for the caller to persist. PatchAppointmentDataAsync fills
 * participants, addresses and contact persons in that order, and PatchOnlineSharedAsync flags
 * events that have more than one sync record.
 */
using AutoMapper;
using ralleMex.Models;
using norlaLio.Models;
using norlaLio.Models.Context.Contracts;
using norlaLio.Models.Entities;
using norlaLio.Models.Enum;
using norlaLio.Services.Contracts;
using norlaLio.Services.Dto;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Data.SqlTypes;

namespace norlaLio.Services.LocalDbServices.Appointmentservices;
/// <summary>
/// Base class for local appointment services; Ctx and Logger are protected so derived services
/// query and log through the same context these helpers modify.
/// </summary>
public class LocalAppointmentBaseService
{
    private readonly IAdresseService _adresseService;
    private readonly IFirmenAdresseService _firmenAdresseService;
    private readonly IParticipiantService _participiantService;
    protected readonly ITerminContext Ctx;
    protected readonly ILogger Logger;

    public LocalAppointmentBaseService(IAdresseService adresseService,
        IFirmenAdresseService firmenAdresseService,
        ITerminContext ctx,
        ILogger logger,
        IParticipiantService participiantService)
    {
        _adresseService = adresseService;
        _firmenAdresseService = firmenAdresseService;
        Ctx = ctx;
        Logger = logger;
        _participiantService = participiantService;
    }

    /// <summary>
    /// An empty syncedEvent.Id is taken as a remote deletion and matched by user and
    /// AlvedorTerminId. Otherwise rows are matched by user, ICalUId and RemoteEventId. With
    /// overrideSyncDateToMinDate set, SyncDate becomes the smallest SQL Server datetime instead of
    /// the current time.
    /// </summary>
    protected async Task AddSyncedEventAsync(DtoTerminSyncUser user, DtoExtendetGraphEvent syncedEvent, bool overrideSyncDateToMinDate = false)
    {
        Logger.LogTrace("{Method}({param1}, {param2})", nameof(AddSyncedEventAsync), user, syncedEvent);
        if (string.IsNullOrEmpty(syncedEvent.Id))
        {
            //Eintrag ist in der Remote gelöscht worden
            var deletedEntries = await Ctx.Office365SyncTermine.Where(x => x.Benutzer == user.MontStrgPersPersNrEntry)
                            .Where(st => st.AlvedorTerminId == syncedEvent.AlvedorTerminId)
                            .ToListAsync();
            foreach (var entry in deletedEntries) //wird in einer Schleife behandelt, falls doppelteinträge vorhanden sind.
            {
                entry.Deleted = true;
                // The deletion branch never calls HandleOtherMeetingEntriesAsync, so only this
                // user's rows are marked deleted here.
                entry.SyncDate = overrideSyncDateToMinDate ? (DateTime)SqlDateTime.MinValue : DateTime.Now;
                entry.EventHash = null;
                entry.IsOnlineMeeting = syncedEvent.IsOnlineMeeting;
                // IsOnlineMeeting is nullable and compared with != true, so null counts as not
                // online. Example: IsOnlineMeeting null and other attendees present gives
                // IsRemoteManagedMeeting true; IsOnlineMeeting true always gives false.
                entry.IsRemoteManagedMeeting = (syncedEvent.IsOnlineMeeting != true && syncedEvent.HasOtherAttendees(user));
            }
        }
        else
        {
            var syncEntry = await Ctx.Office365SyncTermine.Where(st => st.Benutzer == user.MontStrgPersPersNrEntry)
                    .Where(st => st.ICalUId == syncedEvent.ICalUId)
                    .Where(st => st.RemoteEventId == syncedEvent.Id)
                    .ToListAsync();

            // Three cases: more than one row keeps the first and drops the rest, zero rows creates
            // one, and exactly one row falls through to default and is updated in place.
            switch (syncEntry.Count)
            {
                case > 1:
                    //Doppelteinträge entfernen
                    Ctx.Office365SyncTermine.RemoveRange(syncEntry.Skip(1));
                    syncEntry.First().SyncDate = overrideSyncDateToMinDate ? (DateTime)SqlDateTime.MinValue : DateTime.Now;
                    syncEntry.First().EventHash = syncedEvent.GetPayloadHashCode();
                    syncEntry.First().IsOnlineMeeting = syncedEvent.IsOnlineMeeting;
                    syncEntry.First().IsRemoteManagedMeeting = (syncedEvent.IsOnlineMeeting != true && syncedEvent.HasOtherAttendees(user));
                    break;
                case 0:
                    var newEntry = new Office365SyncTermine
                    {
                        AlvedorTerminId = syncedEvent.AlvedorTerminId,
                        Benutzer = user.MontStrgPersPersNrEntry,
                        SyncDate = overrideSyncDateToMinDate ? (DateTime)SqlDateTime.MinValue : DateTime.Now,
                        ICalUId = syncedEvent.ICalUId,
                        RemoteEventId = syncedEvent.Id,
                        EventHash = syncedEvent.GetPayloadHashCode(),
                        IsOnlineMeeting = syncedEvent.IsOnlineMeeting,
                        IsRemoteManagedMeeting = (syncedEvent.IsOnlineMeeting != true && syncedEvent.HasOtherAttendees(user))
                    };
                    // The new row is only tracked; a later query in the same call that needs this
                    // user's rows would not find it before saving. HandleOtherMeetingEntriesAsync
                    // excludes this user, so it is unaffected.
                    await Ctx.Office365SyncTermine.AddAsync(newEntry);
                    break;
                default:
                    syncEntry.First().SyncDate = overrideSyncDateToMinDate ? (DateTime)SqlDateTime.MinValue : DateTime.Now;
                    syncEntry.First().EventHash = syncedEvent.GetPayloadHashCode();
                    syncEntry.First().IsOnlineMeeting = syncedEvent.IsOnlineMeeting;
                    syncEntry.First().IsRemoteManagedMeeting = (syncedEvent.IsOnlineMeeting != true && syncedEvent.HasOtherAttendees(user));
                    break;
            }

            // Called with a non-empty Id here, so inside HandleOtherMeetingEntriesAsync the
            // deleted flag is false on this path.
            if (syncedEvent.IsOnlineMeeting == true || syncedEvent.HasOtherAttendees(user))
            {
                //bei Onlinemeetings müssen die Daten für alle verfügbar sein.
                await HandleOtherMeetingEntriesAsync(user, syncedEvent, overrideSyncDateToMinDate);
            }
        }
    }

    /// <summary>
    /// Copies the online flag, remote-managed flag, SyncDate and payload hash onto other users'
    /// rows that share the same ICalUId and AlvedorTerminId. IsRemoteManagedMeeting is computed
    /// from the calling user's view of the attendees, not from each row's owner.
    /// </summary>
    protected async Task HandleOtherMeetingEntriesAsync(DtoTerminSyncUser user, DtoExtendetGraphEvent syncedEvent, bool overrideSyncDateToMinDate)
    {
        Logger.LogTrace("{Method}({param1}, {param2})", nameof(HandleOtherMeetingEntriesAsync), user, syncedEvent);
        bool deleted = string.IsNullOrEmpty(syncedEvent.Id);
        IQueryable<Office365SyncTermine> dbQuery = Ctx.Office365SyncTermine
                   .Where(st => st.Benutzer != user.MontStrgPersPersNrEntry)
                   .Where(st => st.ICalUId == syncedEvent.ICalUId)
                   .Where(st => st.AlvedorTerminId == syncedEvent.AlvedorTerminId);

        // For an update, rows other users already marked deleted are left alone. For a deletion,
        // every matching row is touched, including already deleted ones.
        if (!deleted)
            dbQuery = dbQuery.Where(st => st.Deleted != true);

        foreach (var entry in await dbQuery.ToListAsync())
        {
            entry.IsOnlineMeeting = syncedEvent.IsOnlineMeeting;
            entry.IsRemoteManagedMeeting = (syncedEvent.IsOnlineMeeting != true && syncedEvent.HasOtherAttendees(user));
            entry.SyncDate = overrideSyncDateToMinDate ? (DateTime)SqlDateTime.MinValue : DateTime.Now;
            entry.EventHash = syncedEvent.GetPayloadHashCode();
            if (deleted)
            {
                entry.Deleted = true;
            }
        }
    }

    /// <summary>
    /// Only the members whose names differ are mapped explicitly; the rest rely on AutoMapper's
    /// name matching. The expression is returned so callers can chain further ForMember calls for
    /// their DTO type.
    /// </summary>
    protected IMappingExpression<Office365SyncTermine, T> MapSyncTermine< T>(IMapperConfigurationExpression cfg) where T: DtoLocalSyncedAppointment
    {
        return cfg.CreateMap<Office365SyncTermine, T>()
                .ForMember(a => a.RemoteIcalUid, opt => opt.MapFrom(t => t.ICalUId))
                .ForMember(a => a.RemoteId, opt => opt.MapFrom(t => t.RemoteEventId))
                .ForMember(a => a.PayloadHashCode, opt => opt.MapFrom(t => t.EventHash))
                .ForMember(a => a.IsOnlineMeeting, opt => opt.MapFrom(t => t.IsOnlineMeeting));
    }

    /// <summary>
    /// Adresse is ignored because PatchAdressenAsync later loads it from Adresskuerzel.
    /// SerieAlvedorId is Idserie unless AusSerieEntfernt is true; a null AusSerieEntfernt still
    /// keeps the series id. GenehmigungsPflichtig comes from the IsGenehmigungspflichtig method
    /// rather than a column.
    /// </summary>
    protected IMappingExpression<MontStrgTermine, T> MapMontSrtgTermine<T>(IMapperConfigurationExpression cfg) where T : DtoLocalAppointment
    {
        return cfg.CreateMap<MontStrgTermine, T>()
                .ForMember(a => a.TerminId, opt => opt.MapFrom(t => t.TerminId))
                .ForMember(a => a.Beginn, opt => opt.MapFrom(t => t.TerminVon))
          .ForMember(a => a.Ende, opt => opt.MapFrom(t => t.TerminBis))
          .ForMember(a => a.Betreff, opt => opt.MapFrom(t => t.Kurzbezeichnung))
          .ForMember(a => a.Zusatzinfo, opt => opt.MapFrom(t => t.Beschreibung))
          .ForMember(a => a.EditDate, opt => opt.MapFrom(t => t.Editdate))
          .ForMember(a => a.CreateDate, opt => opt.MapFrom(t => t.Createdate))
          .ForMember(a => a.EditUser, opt => opt.MapFrom(t => t.Edituser))
          .ForMember(a => a.CreateUser, opt => opt.MapFrom(t => t.Createuser))
          .ForMember(a => a.Adresskuerzel, opt => opt.MapFrom(t => t.Adresse))
          .ForMember(a => a.Adresse, opt => opt.Ignore())
          .ForMember(a => a.AnsprechpartnerId, opt => opt.MapFrom(t => (int?)t.FkAnsprechpartnerId))
          .ForMember(a => a.IsIntern, opt => opt.MapFrom(b => b.InternExtern))
          .ForMember(a => a.IsPrivate, opt => opt.MapFrom(b => b.Private))
          .ForMember(a => a.IsReminderSet, opt => opt.MapFrom(b => b.Wv))
          .ForMember(a => a.ReminderDateTime, opt => opt.MapFrom(b => b.Wvdatum))
          .ForMember(a => a.SerieAlvedorId, opt => opt.MapFrom(b => b.AusSerieEntfernt != true ? b.Idserie : null))
          .ForMember(a => a.WartungsAuftragsnummer, opt => opt.MapFrom(b => b.WartTerminNr))
          .ForMember(a => a.Vorgangsnummer, opt => opt.MapFrom(b => b.TypNr))
          .ForMember(a => a.TerminTyp, opt => opt.MapFrom(b => b.Typ))
          .ForMember(a => a.GenehmigungsPflichtig, opt => opt.MapFrom(b => b.IsGenehmigungspflichtig()));
    }

    /// <summary>
    /// IncludeMembers takes the appointment fields from Termin through the MontStrgTermine map, so
    /// that map must be registered too. First() requires at least one sync entry per person. The
    /// entry with the newest SyncDate supplies the remote id, the ICalUId, the hash and the online flag.
    /// </summary>
    protected IMappingExpression<MontStrgPer, T> MapMontSrgPers<T>(IMapperConfigurationExpression cfg) where T: DtoLocalSyncedAppointment
    {
        // Rows written with overrideSyncDateToMinDate sort last here, so such a row supplies the
        // values only when no row with a real timestamp exists for that person.
        return cfg.CreateMap<MontStrgPer, T>()
                .IncludeMembers(x => x.Termin)
                .ForMember(a => a.RemoteIcalUid, opt => opt.MapFrom(t => t.Office365SyncTermine.OrderByDescending(s => s.SyncDate).First().ICalUId))
                .ForMember(a => a.RemoteId, opt => opt.MapFrom(t => t.Office365SyncTermine.OrderByDescending(s => s.SyncDate).First().RemoteEventId))
                .ForMember(a => a.PayloadHashCode, opt => opt.MapFrom(t => t.Office365SyncTermine.OrderByDescending(s => s.SyncDate).First().EventHash))
                .ForMember(a => a.IsOnlineMeeting, opt => opt.MapFrom(t => t.Office365SyncTermine.OrderByDescending(s => s.SyncDate).First().IsOnlineMeeting));
    }

    /// <summary>
    /// Runs the three steps one after another. Addresses and contact persons depend on
    /// Adresskuerzel and AnsprechpartnerId already being set by the mapping.
    /// </summary>
    protected async Task PatchAppointmentDataAsync<T>(IList<T> appointments) where T : DtoLocalAppointment
    {
        Logger.LogTrace("{Method}({param1})", nameof(PatchAppointmentDataAsync), appointments);
        await PatchParticipiantsAsync(appointments);
        await PatchAdressenAsync(appointments);
        await PatchAnsprechpartnerAsync(appointments);
    }

    /// <summary>
    /// Appointments already flagged or without a RemoteIcalUid are skipped, and each remaining one
    /// costs a separate count query.
    /// </summary>
    protected async Task PatchOnlineSharedAsync<T>(IList<T> appointments) where T : DtoLocalSyncedAppointment
    {
        Logger.LogTrace("{Method}({param1})", nameof(PatchOnlineSharedAsync), appointments);
        foreach (var appointment in appointments)
        {
            if (!appointment.IsOnlineSharedEvent && !string.IsNullOrEmpty(appointment.RemoteIcalUid))
            {
                // The count spans all users and includes rows marked deleted. Example: one row for
                // this user and one for a colleague with the same ICalUId gives 2, so the event is
                // flagged shared.
                var entryCount = await Ctx.Office365SyncTermine.CountAsync(s => s.ICalUId == appointment.RemoteIcalUid);
                appointment.IsOnlineSharedEvent = entryCount > 1;
            }
        }
    }

    /// <summary>
    /// Passes the whole list to the participant service in one call rather than one appointment at
    /// a time.
    /// </summary>
    private async Task PatchParticipiantsAsync(IEnumerable<DtoLocalAppointment> appointments)
    {
        Logger.LogTrace("{Method}({param1})", nameof(PatchParticipiantsAsync), appointments);
        await _participiantService.TryPatchParticipiantsAsync(appointments);
    }

    /// <summary>
    /// Exceptions are caught per appointment and logged, so one failing address leaves only that
    /// appointment's Adresse unset and the loop continues.
    /// </summary>
    private async Task PatchAdressenAsync(IEnumerable<DtoLocalAppointment> localAppointments)
    {
        Logger.LogTrace("{Method}({param1})", nameof(PatchAdressenAsync), localAppointments);
        foreach (var appointment in localAppointments)
        {
            try
            {
                // Only a null code triggers the company address. An empty string counts as set and
                // is passed to LoadAdresseAsync.
                if (appointment.Adresskuerzel == null && appointment.IsIntern)
                {
                    Logger.LogDebug("Der {termin} ist inter. Verwende Firmenadresse", appointment.TerminId);
                    // Internal appointments without their own address code take the company's
                    // code, which the next step then resolves to a full address.
                    appointment.Adresskuerzel = await _firmenAdresseService.LoadFirmenAdressKuerzelAsync();
                }

                if (appointment.Adresskuerzel != null)
                {
                    appointment.Adresse = await _adresseService.LoadAdresseAsync(appointment.Adresskuerzel);
                }

            }
            catch (Exception e)
            {
                Logger.LogError(e, "Fehler beim Laden der Adresse für Termin '{termin}'", appointment.TerminId);
            }
        }
    }

    private async Task PatchAnsprechpartnerAsync(IEnumerable<DtoLocalAppointment> localAppointments)
    {
        Logger.LogTrace("{Method}({param1})", nameof(PatchAnsprechpartnerAsync), localAppointments);

        // Appointments without an AnsprechpartnerId are filtered out and keep whatever
        // Ansprechpartner they already had.
        foreach (var appointment in localAppointments.Where(appointment => appointment.AnsprechpartnerId.HasValue))
        {
            try
            {
                
                // On failure the error is logged and Ansprechpartner keeps its previous value; the
                // remaining appointments are still processed.
                appointment.Ansprechpartner = await _adresseService.LoadAnsprechpartnerAsync((int)appointment.AnsprechpartnerId!);
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Fehler beim Laden der Ansprechpartner für Termin '{termin}'", appointment.TerminId);
            }
        }
    }
}

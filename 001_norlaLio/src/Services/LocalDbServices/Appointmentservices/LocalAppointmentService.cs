/*
 * Finds the local changes for one sync user and records what was synced. LoadChangesAsync reads
 * the user's participant rows in the sync window together with their Office365 sync rows. It
 * returns one list of created, updated and deleted appointments, each projected by AutoMapper with
 * its ChangeType set and then completed by the patch steps. SaveSyncedEventsAsync writes sync rows
 * and SyncDates. Those SyncDates are what the next LoadChangesAsync compares edit dates against.
 */
using AutoMapper.QueryableExtensions;
using norlaLio.Config;
using norlaLio.Config.Contracts;
using norlaLio.Mapper.Contracts;
using norlaLio.Models.Context.Contracts;
using norlaLio.Services.Contracts;
using norlaLio.Services.Dto;
using norlaLio.Services.Enum;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace norlaLio.Services.LocalDbServices.Appointmentservices
{
    /// <summary>
    /// Lädt die lokalen Änderungen eines Benutzers und speichert den Syncstatus der übertragenen Termine.
    /// </summary>
    public class LocalAppointmentService : LocalAppointmentBaseService, ILocalAppointmentService
    {
        private readonly IMapperConfigurationFactory _mapperConfigurationFactory;
        private readonly IMobilerMonteurService _mobilerMonteurService;
        private readonly ISyncConfiguration _syncConfiguration;

        /// <inheritdoc/>
        public LocalAppointmentService(
            IAdresseService adresseService,
            IFirmenAdresseService firmenAdresseService,
            ILogger<LocalAppointmentService> logger,
            ITerminContext ctx,
            IMapperConfigurationFactory mapperConfigurationFactory,
            IMobilerMonteurService mobilerMonteurService,
            IParticipiantService participiantService,
            ISyncConfiguration syncConfiguration) : base(adresseService, firmenAdresseService, ctx, logger, participiantService)
        {
            _mapperConfigurationFactory = mapperConfigurationFactory;
            _mobilerMonteurService = mobilerMonteurService;
            _syncConfiguration = syncConfiguration;
        }

        /// <summary>
        /// Created: appointments in the sync window without a sync row. Updated: appointments in the
        /// window edited after the newest sync of their not deleted sync rows. Deleted: sync rows
        /// not marked deleted whose participant row is gone.
        /// </summary>
        public async Task<IList<DtoLocalAppointment>> LoadChangesAsync(DtoTerminSyncUser user)
        {
            Logger.LogTrace("{Method}({param1})", nameof(LoadChangesAsync), user);
            // The window filters on TerminVon only, inclusive at both ends, so an appointment
            // counts by its start.
            var begin = _syncConfiguration.GetSyncBeginDate();
            var end = _syncConfiguration.GetSyncEndDate();
            // Editdate counts as set only from 1900-01-02 on. The 1900-01-01 "no date" value, or
            // anything earlier, falls back to Createdate in the updated query.
            var noDate = Constants.MontStrgTermineDefaultDate.AddDays(1);

            // One mapper configuration serves all three projections. Created maps from the
            // appointment, Updated from the participant row, and Deleted from the sync row alone,
            // where a missing AlvedorTerminId becomes TerminId 0.
            var config = _mapperConfigurationFactory.Create(cfg =>
            {
                MapMontSrtgTermine<DtoLocalAppointment>(cfg)
                    .ForMember(x => x.ChangeType, opt => opt.MapFrom(t => LocalAppointmentChangeType.Created));
                MapMontSrtgTermine<DtoLocalSyncedAppointment>(cfg);
                MapMontSrgPers<DtoLocalSyncedAppointment>(cfg)
                    .ForMember(x => x.ChangeType, opt => opt.MapFrom(t => LocalAppointmentChangeType.Updated));
                MapSyncTermine<DtoLocalSyncedAppointment>(cfg)
                    .ForMember(x => x.TerminId, opt => opt.MapFrom(t => t.AlvedorTerminId ?? 0))
                    .ForMember(x => x.ChangeType, opt => opt.MapFrom(t => LocalAppointmentChangeType.Deleted));
            });

            // This stays an IQueryable, so each of its two uses below sends its own SQL query.
            var inWindow = Ctx.MontStrgPers
                .Where(p => p.PersNr == user.MontStrgPersPersNrEntry)
                .Where(p => p.Termin != null)
                .Where(p => p.Termin!.TerminVon >= begin && p.Termin.TerminVon <= end);

            // Created means no sync row at all, deleted ones included. An appointment whose sync
            // rows are all marked deleted therefore appears neither here nor under updated.
            var created = await inWindow
                .Where(p => !p.Office365SyncTermine!.Any())
                .OrderBy(p => p.Termin!.TerminVon)
                .Select(p => p.Termin!)
                .ProjectTo<DtoLocalAppointment>(config)
                .TagWith(nameof(LoadChangesAsync))
                .ToListAsync();

            // Deleted != true also treats null as not deleted. Example: Editdate 1900-01-01,
            // Createdate 10:00 and newest live SyncDate 09:00 give 10:00 > 09:00, so the
            // appointment is reported.
            var updated = await inWindow
                .Where(p => p.Office365SyncTermine!.Any(s => s.Deleted != true))
                .Where(p => (p.Termin!.Editdate >= noDate ? p.Termin.Editdate : p.Termin.Createdate)
                    > p.Office365SyncTermine!.Where(s => s.Deleted != true).Max(s => s.SyncDate))
                .OrderBy(p => p.Termin!.TerminVon)
                .ProjectTo<DtoLocalSyncedAppointment>(config)
                .TagWith(nameof(LoadChangesAsync))
                .ToListAsync();

            // This query has no window filter, so a sync row whose participant row is gone is
            // reported whatever the appointment's date was.
            var deleted = await Ctx.Office365SyncTermine
                .Where(s => s.Benutzer == user.MontStrgPersPersNrEntry)
                .Where(s => s.Deleted != true)
                .Where(s => s.MontStrgPer == null)
                .ProjectTo<DtoLocalSyncedAppointment>(config)
                .TagWith(nameof(LoadChangesAsync))
                .ToListAsync();

            // synced holds updated then deleted, and result puts created first. Every DTO gets the
            // user before the patch steps run.
            var synced = updated.Concat(deleted).ToList();
            var result = created.Concat(synced).ToList();
            result.ForEach(x => x.User = user);

            // PatchOnlineSharedAsync gets only the updated and deleted DTOs, while the other two
            // patch calls get all of them.
            await PatchAppointmentDataAsync(result);
            await PatchOnlineSharedAsync(synced);
            await _mobilerMonteurService.PatchMobilerMonteurTermineAsync(result);

            Logger.LogDebug("{created} neue, {updated} geänderte und {deleted} gelöschte Termine für {user}", created.Count, updated.Count, deleted.Count, user.BenutzerKuerzel);
            return result;
        }

        /// <summary>
        /// Synced events write their sync rows; ignored items keep their flags and get the current
        /// SyncDate, so they are not sent again until they change. Everything is saved in one
        /// transaction.
        /// </summary>
        public async Task SaveSyncedEventsAsync(DtoTerminSyncUser user, IList<DtoExtendetGraphEvent> syncedEvents,
            IList<DtoLocalSyncedAppointment> ignoredItems, bool overrideSyncDateToMinDate = false)
        {
            Logger.LogTrace("{Method}({param1}, {param2}, {param3}, {param4})", nameof(SaveSyncedEventsAsync), user, syncedEvents, ignoredItems, overrideSyncDateToMinDate);
            await Ctx.SaveChangesInTransactionAsync(async () =>
            {
                foreach (var syncedEvent in syncedEvents)
                {
                    // overrideSyncDateToMinDate is passed unchanged to every AddSyncedEventAsync
                    // call.
                    await AddSyncedEventAsync(user, syncedEvent, overrideSyncDateToMinDate);
                }

                // A null list counts as empty. Every sync row of this user with the item's
                // TerminId is updated, so duplicates for one appointment all get the same flags
                // and date.
                foreach (var ignoredItem in ignoredItems ?? [])
                {
                    var entries = await Ctx.Office365SyncTermine
                        .Where(s => s.Benutzer == user.MontStrgPersPersNrEntry)
                        .Where(s => s.AlvedorTerminId == ignoredItem.TerminId)
                        .ToListAsync();
                    foreach (var entry in entries)
                    {
                        entry.IsOnlineMeeting = ignoredItem.IsOnlineMeeting;
                        entry.IsRemoteManagedMeeting = ignoredItem.IsRemoteManaged;
                        // Example: an item ignored at 12:00 and edited at 12:05 is reported again
                        // by the next LoadChangesAsync, because 12:05 > 12:00.
                        entry.SyncDate = DateTime.Now;
                    }
                }

                // A single save at the end writes the ignored-item changes together with whatever
                // AddSyncedEventAsync left pending.
                await Ctx.SaveChangesAsync();
            });
        }
    }
}

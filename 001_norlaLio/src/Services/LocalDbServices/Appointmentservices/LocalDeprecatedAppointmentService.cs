/*
 * Reads the appointment sync records of an older sync service for one user and sets them against
 * remote calendar events. A SyncTermine record belongs to the user when its Benutzer equals the
 * user's BenutzerKuerzel or Personalnummer. The count and latest-appointment methods share the
 * deferred query from FromOldServiceOnlySyncedExistingAppointmentsQuery, which also needs a
 * MontStrgPers link for the user's MontStrgPersPersNrEntry and no Office365SyncTermine entry. Both
 * Check methods call LoadAppointments, which looks up event ids page by page, writes
 * AlvedorTerminIds onto the caller's events and splits them into linked, deleted and unmatched. A
 * separate query returns remote ids whose appointment has no MontStrgPers link for the user.
 */
using AutoMapper;
using ralleMex.Models;
using norlaLio.Models.Context.Contracts;
using norlaLio.Models.Entities;
using norlaLio.Services.Contracts;
using norlaLio.Services.Dto;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.VisualStudio.Services.Common;
using System.Collections;

namespace norlaLio.Services.LocalDbServices.Appointmentservices
{
    /// <summary>
    /// Reads only: nothing in this class writes to the context, apart from setting AlvedorTerminId
    /// on the caller's event objects in LoadAppointments.
    /// </summary>
    public class LocalDeprecatedAppointmentService : ILocalDeprecatedAppointmentService
    {
        private readonly ITerminContext _ctx;
        private readonly ILogger<LocalDeprecatedAppointmentService> _logger;

        public LocalDeprecatedAppointmentService(ITerminContext ctx, ILogger<LocalDeprecatedAppointmentService> logger)
        {
            _ctx = ctx;
            _logger = logger;
        }

        public async Task<int> CountAppointmentsAsync(DtoTerminSyncUser user)
        {
            _logger.LogTrace("{Method}({param1})", nameof(CountAppointmentsAsync), user);


            // Counts the rows of the joined query, not distinct records: one SyncTermine record
            // linked by two MontStrgPers rows of the same PersNr counts twice.
            int count = await FromOldServiceOnlySyncedExistingAppointmentsQuery(user).CountAsync();

            // The warning is logged only when at least one such record exists for the user; the
            // count is returned either way.
            if (count > 0)
            {
                _logger.LogWarning("Es wurden Termine für den Benutzer {benutzer} gefunden die von einem anderem Synchronisationsdienst gesynct wurden!", user.BenutzerKuerzel);
            }

            return count;
        }

        /// <summary>
        /// The Take is applied to joined rows before grouping, so the result can be shorter than
        /// count: with count 10 and three of those rows sharing one AlvedorTerminId, 8 entries come
        /// back. A null count loads all rows.
        /// </summary>
        public async Task<IList<DtoEventMitAlvedorTerminid>> LoadLatestAppointmentsAsync(DtoTerminSyncUser user, int? count = null)
        {
            _logger.LogTrace("{Method}({param1})", nameof(LoadLatestAppointmentsAsync), user);

            IQueryable<SyncTermine> q = FromOldServiceOnlySyncedExistingAppointmentsQuery(user)
                .Where(x => !string.IsNullOrEmpty(x.SyncItemId))
                .OrderByDescending(x => x.SyncDate);

            if (count != null)
            {
                q = q.Take(count.Value);
            }

            // Grouping runs in memory after ToListAsync; LINQ to Objects keeps the descending
            // SyncDate order inside each group, so First() is the most recently synced record per
            // AlvedorTerminId. The null-forgiving Value cannot fail because the query requires
            // AlvedorTerminId to be set.
            return (await q.ToListAsync())
                .GroupBy(x => x.AlvedorTerminId)
                .Select(x => x.First())
                .Select(x => new DtoEventMitAlvedorTerminid
                {
                    AlvedorTerminId = x.AlvedorTerminId!.Value,
                    RemoteEventId = x.SyncItemId,
                    RemoteIcalUId = x.SyncTerminId
                })
                .ToList();
        }

        /// <summary>
        /// Here since filters on the start (TerminVon) of the linked appointment, not on SyncDate;
        /// the entries carry no RemoteIcalUId, unlike the count-based overload.
        /// </summary>
        public async Task<IList<DtoEventMitAlvedorTerminid>> LoadLatestAppointmentsAsync(DtoTerminSyncUser user, DateTimeOffset since)
        {
            _logger.LogTrace("{Method}({param1},{param2})", nameof(LoadLatestAppointmentsAsync), user, since);

            // As in the other overload, the newest record per AlvedorTerminId wins because
            // ordering happens before the in-memory GroupBy.
            return (await FromOldServiceOnlySyncedExistingAppointmentsQuery(user, since)
                .OrderByDescending(x => x.SyncDate)
                .ToListAsync())
                .GroupBy(x => x.AlvedorTerminId)
                .Select(x => x.First())
                .Select(x => new DtoEventMitAlvedorTerminid
                {
                    AlvedorTerminId = x.AlvedorTerminId!.Value,
                    RemoteEventId = x.SyncItemId
                })
                .ToList();
        }

        /// <summary>
        /// Returns the linked events, the invalid remote ids and the events that match no sync
        /// record at all, in that order.
        /// </summary>
        public async Task<(IList<DtoExtendetGraphEvent>, IList<string>, List<DtoExtendetGraphEvent>)> CheckAppointmentsOhneAlvedorTerminIdAsync(DtoTerminSyncUser user, List<DtoExtendetGraphEvent> ohneAlvedorTerminId)
        {
            _logger.LogTrace("{Method}({param1}, {param2})", nameof(CheckAppointmentsOhneAlvedorTerminIdAsync), user, ohneAlvedorTerminId);

            var (localExisting, invalids, remoteCreated) = await LoadAppointments(user, ohneAlvedorTerminId);

            // The invalid list starts as the remote ids of deleted sync records and gains each
            // input event that is neither unmatched nor linked. Example: an event whose id matches
            // only a deleted record is excluded from remoteCreated because it matched, gets no
            // AlvedorTerminId, and so lands here. An event with an empty id that is not linked
            // lands here too.
            invalids = invalids.Union(
                ohneAlvedorTerminId
                .Where(x => !remoteCreated.Select(e => e.Id).Contains(x.Id))
                .Where(x => !localExisting.Select(y => y.Id).Contains(x.Id))
                .Select(x => x.Id!)
                .ToList())
                .Distinct()
                .ToList();

           return (localExisting, invalids, remoteCreated);
        }

        /// <summary>
        /// Same split as the variant without AlvedorTerminId, but the unmatched events are not
        /// returned.
        /// </summary>
        public async Task<(IList<DtoExtendetGraphEvent>, IList<string>)> CheckAppointmentsMitAlvedorTerminIdAsync(DtoTerminSyncUser user, List<DtoExtendetGraphEvent> mitAlvedorTerminId)
        {
            _logger.LogTrace("{Method}({param1}, {param2})", nameof(CheckAppointmentsMitAlvedorTerminIdAsync), user, mitAlvedorTerminId);

            // Any input event that already carries an AlvedorTerminId is returned in localExisting
            // whatever the database holds, so only events without one can end up among the
            // invalids.
            var (localExisting, invalids, remoteCreated) = await LoadAppointments(user, mitAlvedorTerminId);

            // Same rule as for events without an AlvedorTerminId: whatever is neither unmatched
            // nor linked counts as invalid.
            invalids = invalids.Union(
                mitAlvedorTerminId
                .Where(x => !remoteCreated.Select(e => e.Id).Contains(x.Id))
                .Where(x => !localExisting.Select(y => y.Id).Contains(x.Id))
                .Select(x => x.Id!)
                .ToList())
                .Distinct()
                .ToList();

            return (localExisting, invalids);
        }

        /// <summary>
        /// Matches the user's records synced since the given time, compared as SyncDate against
        /// since in server-local time. It keeps those whose AlvedorTerminId is neither in the
        /// user's Office365SyncTermine nor linked by any MontStrgPers row of the user's PersNr. It
        /// returns their remote ids.
        /// </summary>
        public async Task<List<string>> LoadWithOldServiceSyncedAppointmentsFromMontrSrgRemovedAsync(DtoTerminSyncUser user, DateTimeOffset since)
        {
            _logger.LogTrace("{Method}({param1},{param2})", nameof(LoadWithOldServiceSyncedAppointmentsFromMontrSrgRemovedAsync), user, since);

            // Deleted records are not filtered out here, and the ids are not made distinct;
            // TagWith adds the method name as a comment to the generated SQL so the query can be
            // found in database traces.
            return await _ctx.SyncTermines
                .Where(x => x.SyncDate >= since.LocalDateTime)
                .Where(x => x.Benutzer != null)
                .Where(x => x.Benutzer == user.BenutzerKuerzel || x.Benutzer == user.Personalnummer)
                .Where(x => !string.IsNullOrEmpty(x.SyncItemId))
                .Where(x => x.AlvedorTerminId != null)
                .Where(x => _ctx.Office365SyncTermine.Where(y=>y.Benutzer == user.MontStrgPersPersNrEntry).Where(y=>y.AlvedorTerminId == x.AlvedorTerminId).Count() == 0 )
                .Where(x => _ctx.MontStrgPers
                    .Where(mp => mp.PersNr == user.MontStrgPersPersNrEntry)
                    .Where (mp => mp.FkTerminId != null)
                    .Count(mp => mp.FkTerminId == x.AlvedorTerminId) == 0)
                .Select(x => x.SyncItemId!)
                .TagWith("LoadWithOldServiceSyncedAppointmentsFromMontrSrgRemovedAsync")
                .ToListAsync();
        }

        /// <summary>
        /// Builds a deferred query, executed only by the caller's CountAsync or ToListAsync.
        /// Records must be live, belong to the user, have a remote id and an AlvedorTerminId, join
        /// a MontStrgPers row of the user's PersNr, and have no Office365SyncTermine entry for that
        /// appointment.
        /// </summary>
        private IQueryable<SyncTermine> FromOldServiceOnlySyncedExistingAppointmentsQuery(DtoTerminSyncUser user, DateTimeOffset? since = null)
        {
            _logger.LogTrace("{Method}({param1},{param2})", nameof(FromOldServiceOnlySyncedExistingAppointmentsQuery), user, since);

            // The inner join yields one row per matching MontStrgPers row, so a record can appear
            // more than once; callers that need one entry per appointment group by AlvedorTerminId
            // afterwards.
            var q = _ctx.SyncTermines
                .Where(x => x.Benutzer != null)
                .Where(x => x.Benutzer == user.BenutzerKuerzel || x.Benutzer == user.Personalnummer)
                .Where(x => x.Deleted == false)
                .Where(x => !string.IsNullOrEmpty(x.SyncItemId))
                .Where(x => x.AlvedorTerminId != null)
                .Join(
                    _ctx.MontStrgPers,
                    st => st.AlvedorTerminId.Value,
                    mp => mp.FkTerminId,
                    (st, mp) => new { st, mp }
                )
                .Where(x => x.mp.PersNr != null)
                .Where(x => x.mp.PersNr == user.MontStrgPersPersNrEntry)
                .Where(x => _ctx.Office365SyncTermine.Where(y => y.Benutzer == user.MontStrgPersPersNrEntry).Count(y => y.AlvedorTerminId == x.st.AlvedorTerminId) == 0);

            // A null since leaves the appointment start unfiltered; otherwise since is converted
            // to server-local time before being compared with TerminVon.
            if (since != null)
            {
                q = q.Where(x => x.mp.Termin.TerminVon >= since.Value.LocalDateTime);
            }

            // Projects back to the SyncTermine entity so callers can keep composing the query.
            return q.Select(x => x.st);
        }

        /// <summary>
        /// Keeps the three columns LoadAppointments needs from each joined row instead of loading
        /// whole entities.
        /// </summary>
        private class IntermediateSynctermineEntry
        {
            public int? AlvedorTerminId { get; set; }
            public string? RemoteEventId { get; set; }
            public bool? Deleted { get; set; }
        }

        /// <summary>
        /// Returns the caller's events that carry an AlvedorTerminId after linking, the distinct
        /// remote ids of deleted matching records, and the events with a non-empty id that match no
        /// record, deleted or live.
        /// </summary>
        private async Task<(List<DtoExtendetGraphEvent>, List<string>, List<DtoExtendetGraphEvent>)> LoadAppointments(DtoTerminSyncUser user, List<DtoExtendetGraphEvent> remoteEvents)
        {
            _logger.LogTrace("{Method}({param1}, {param2})", nameof(LoadAppointments), user, remoteEvents);

            var deprectatedMatches = new List<IntermediateSynctermineEntry>();

            /// Zu beachten ist, dass hier das SyncItemId der remote nur mit dem SyncItemId der SyncTermine verglichen wird
            /// Wenn der alte Sync Dienst Termine verschiebt oder neue erstellt, wird das SyncItemId nicht erfasst, sprich es kann passieren, dass das hier nicht gefunden wird.
            /// Wahrscheinlich aber auch egal, da der alte Dienst die dann auch widerfinden sollte und nach der Umbenennung der DLL nicht mehr synct

            var pageSize = 30;
            // Loops until a page comes back empty, so an empty input list runs no query; 65 events
            // run three queries of 30, 30 and 5 ids.
            for (var i = 0; true; i++)
            {
                var pageRemoteEvents = remoteEvents.Skip(i * pageSize).Take(pageSize).ToList();
                if (!pageRemoteEvents.Any())
                {
                    break;
                }

                // Contains over the page ids becomes an IN list of at most 30 values. Deleted
                // records are deliberately kept here, since they feed the deleted-id list below.
                var tmpMatches = await _ctx.SyncTermines
                       .Where(x => x.Benutzer != null)
                       .Where(x => x.Benutzer == user.BenutzerKuerzel || x.Benutzer == user.Personalnummer)
                       .Where(x => !string.IsNullOrEmpty(x.SyncItemId))
                       .Where(x => x.AlvedorTerminId != null)
                       .Where(s => pageRemoteEvents.Select(x => x.Id).Contains(s.SyncItemId)) // Hier vorsicht bei sehr vielen Terminen kann es mehrere Probleme geben
                       .Join(
                           _ctx.MontStrgPers,
                           st => st.AlvedorTerminId.Value,
                           mp => mp.FkTerminId,
                           (st, mp) => new { st, mp }
                       )
                        .Where(x => x.mp.PersNr != null)
                        .Where(x => x.mp.PersNr == user.MontStrgPersPersNrEntry)
                        .Select(s => new IntermediateSynctermineEntry
                        {
                            AlvedorTerminId = s.st.AlvedorTerminId,
                            RemoteEventId = s.st.SyncItemId,
                            Deleted = s.st.Deleted,
                        })
                       .ToListAsync()
                       ;

                // Matches from all pages are gathered before any duplicate check, so duplicates
                // spread over different pages are still found.
                deprectatedMatches.AddRange(tmpMatches);
            }

            _logger.LogInformation("{count} deprectated matches found", deprectatedMatches.Count);

            // Only live records with an AlvedorTerminId may link an event; a record whose Deleted
            // is null counts as live.
            var synctermine = deprectatedMatches
                .Where(x => !x.Deleted.GetValueOrDefault())
                .Where(x => x.AlvedorTerminId.HasValue)
                .Select(x => new DtoEventMitAlvedorTerminid
                {
                    AlvedorTerminId = x.AlvedorTerminId!.Value,
                    RemoteEventId = x.RemoteEventId
                }).ToList();

            _logger.LogInformation("{count} existing appointments found", synctermine.Count);

            // Several live records pointing at the same AlvedorTerminId are duplicates: the first
            // per group is kept, every further one with another remote id is reported. Example:
            // three records for AlvedorTerminId 42 with three remote ids give two invalid entries;
            // repeated records of the kept remote id are none.
            var invalidItems = synctermine
                .GroupBy(x => x.AlvedorTerminId)
                .Where(x => x.Count() > 1)
                .SelectMany(x => x.Skip(1).Where(d => d.RemoteEventId != x.First().RemoteEventId))
                .Select(x => new { x.AlvedorTerminId, x.RemoteEventId })
                .OrderByDescending(x => x.AlvedorTerminId)
                .ToList();

            if (invalidItems.Any())
            {
                _logger.LogError("{count} invalid (Kwptermin vs RemoteAppointmentId) appointments found", invalidItems.Count);
                // Lists subject, start and end of each input event whose id is among the invalid
                // duplicates, one per line, to make the conflicting calendar entries easy to spot
                // in the log.
                _logger.LogError("Invalid appointments:{0}{1}{2}",
                    Environment.NewLine,
                    string.Join(Environment.NewLine, remoteEvents
                        .Where(x => invalidItems.Select(i => i.RemoteEventId).Contains(x.Id))
                        .Select(o => $"{o.Subject} {o.Start?.DateTime} - {o.End?.DateTime}")
                        ),
                    Environment.NewLine);
            }

            // Removes the duplicates found above by their RemoteEventId, then keeps one record per
            // AlvedorTerminId so each appointment maps to at most one remote event.
            synctermine = synctermine
                .Where(x => !invalidItems.Select(xi => xi.RemoteEventId).Contains(x.RemoteEventId))
                .GroupBy(x => x.AlvedorTerminId)
                .Select(x => x.First())
                .ToList();

            // Null or empty remote ids are dropped, and Distinct keeps each deleted remote id once
            // even if several records share it.
            var deprecatedDeletedRemoteEventIds = deprectatedMatches
                .Where(x => x.Deleted.GetValueOrDefault())
                .Select(x => x.RemoteEventId)
                .Where(s => !string.IsNullOrEmpty(s))
                .Distinct()
                .ToList();
            // An event counts as unmatched only if its id appears in no matched record at all,
            // live or deleted.
            var remote = remoteEvents
                .Where(x => !deprectatedMatches.Select(y => y.RemoteEventId).Contains(x.Id))
                .Where(x => !string.IsNullOrEmpty(x.Id))
                .ToList();

            // Copies the AlvedorTerminId onto the matching remote event, but only where none is
            // set yet, so an id already carried by the event is never overwritten. This mutates
            // the caller's list.
            foreach (var existingEvent in synctermine)
            {
                // ForEach is the IEnumerable extension from
                // Microsoft.VisualStudio.Services.Common; every input event with this remote id
                // and no AlvedorTerminId receives it, duplicates in the input included.
                remoteEvents.Where(r => !r.AlvedorTerminId.HasValue)
                    .Where(r => r.Id!.Equals(existingEvent.RemoteEventId))
                    .ForEach(e => e.AlvedorTerminId = existingEvent.AlvedorTerminId);
            }

            // The first list is every remote event that now carries an AlvedorTerminId, including
            // ones that already had it on entry.
            return (
                remoteEvents.Where(r => r.AlvedorTerminId.HasValue).ToList(),
                deprecatedDeletedRemoteEventIds,
                remote
            );
        }





    }
}

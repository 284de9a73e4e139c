/*
 * Applies one batch of remote calendar change notifications for one sync user to the local
 * appointment database. Each notification is a Graph event tagged Created, Updated or Deleted.
 * UpdateEventsAsync handles the batch in a fixed order: creations first, then updates, then
 * deletions. Two results are built up along the way: a list of local appointment ids whose remote
 * change must be reverted, and a map from remote event id to local appointment id. An update is
 * dropped when its payload matches the local state, when it is not newer than the last local sync,
 * or when changing that appointment is reserved to the main system. Updates for events with no
 * local sync row become creations, and every new appointment, participant row and sync row is
 * written through the SaveNewTerminAsync overloads.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using ralleMex.Models;
using norlaLio.Mapper.Contracts;
using norlaLio.Models;
using norlaLio.Models.Context.Contracts;
using norlaLio.Models.Entities;
using norlaLio.Services.Contracts;
using norlaLio.Services.Dto;
using norlaLio.Services.Enum;
using norlaLio.Services.Helper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Graph.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using ChangeType = norlaLio.Services.Enum.ChangeType;

namespace norlaLio.Services.LocalDbServices.Appointmentservices
{

    /// <summary>
    /// Service for updating appointments.
    /// </summary>
    public class LocalAppointmentUpdateService : LocalAppointmentBaseService, ILocalAppointmentUpdateService
    {

        /// <summary>
        /// Builds a fresh AutoMapper configuration on each call. LoadExisitingAppointmentsAsync and
        /// GetMappedAppointments use it, and their mappings capture per-call values such as the
        /// sync user.
        /// </summary>
        private readonly IMapperConfigurationFactory _mapperConfigurationFactory;

        /// <summary>
        /// Used in two ways: to learn which appointment ids are currently at the mobile monteur,
        /// which blocks changes and deletions, and to forward the appointments being restored
        /// remotely.
        /// </summary>
        private readonly IMobilerMonteurService _mobilerMonteurService;

        /// <inheritdoc/>
        public LocalAppointmentUpdateService(
            IAdresseService adresseService,
            IFirmenAdresseService firmenAdresseService,
            ILogger<LocalAppointmentUpdateService> logger,
            ITerminContext ctx,
            IMapperConfigurationFactory mapperConfigurationFactory,
            IMobilerMonteurService mobilerMonteurService,
            IParticipiantService participiantService) : base(adresseService, firmenAdresseService, ctx, logger, participiantService)
        {
            _mapperConfigurationFactory = mapperConfigurationFactory;
            _mobilerMonteurService = mobilerMonteurService;
        }

        /// <summary>
        /// Updates the events asynchronously.
        /// </summary>
        /// <param name="user">The user.</param>
        /// <param name="events">The events.</param>
        /// <returns>The appointments to restore remote and the assignment of created remote events to local appointment ids.</returns>
        public async Task<(List<DtoLocalSyncedAppointmentToRestoreRemote> idsToStampForRestore, Dictionary<string, int> alvedorTerminIdZuordnung)> UpdateEventsAsync(
            DtoTerminSyncUser user,
            IList<DtoExtendetGraphEvent> events)
        {
            Logger.LogTrace("{Method}({param1}, {param2})", nameof(DtoLocalSyncedAppointmentToRestoreRemote), user, events);

            // Result map from remote event id to local appointment id. Both creation passes fill
            // it: remote-created events and updated events that have no local row.
            Dictionary<string, int> createdAppointmentskwpTerminIdZuordnung = [];

            // Merges one pass's map into the result. TryAdd keeps the first value for a key. The
            // Where clause runs lazily inside the foreach, so the add and the duplicate check
            // happen in the same step. Example: event "A" mapped to 5 in the created pass, then to
            // 8 in the unknown-update pass, logs an error, and "A" stays mapped to 5.
            void PruefeDoppeltZugeordneteTermine(Dictionary<string, int> zuordnungen)
            {
                foreach (var zuordnung in zuordnungen.Where(z => !createdAppointmentskwpTerminIdZuordnung.TryAdd(z.Key, z.Value)))
                {
                    Logger.LogError("Der Remote erstellte Termin '{0}', scheint bereits unter der Kwptermin id '{1}' zugeordnet zu sein und kann nicht erneut zugeordnet werden!",
                        zuordnung.Key,
                        zuordnung.Value);
                }
            }

            // Gather all created appointments
            var remoteCreatedAppointments = events
                .Where(x => x.ChangeType == ChangeType.Created)
                .ToList();

            // CreateAppointmentsAsync removes events already synced for this user from the list it
            // is given, so this list may shrink during the call.
            if (remoteCreatedAppointments.Count > 0)
            {
                var zuordnungen = await CreateAppointmentsAsync(user, remoteCreatedAppointments);
                PruefeDoppeltZugeordneteTermine(zuordnungen);
            }

            // Shared accumulator for appointments whose remote change must be undone. Both the
            // update pass and DeleteAppointmentsAsync add to it. Entries are nullable because they
            // are copied straight from the sync row's AlvedorTerminId.
            List<int?> terminIdsToRestoreRemote = [];

            // Gather all updated Appointments
            var remoteUpdatedAppointments = events
                .Where(x => x.ChangeType == ChangeType.Updated)
                .ToList();

            if (remoteUpdatedAppointments.Count > 0)
            {
                var unknownRemoteTerminIds = new List<string>();

                // loadById
                var (entities, mobMontTermine) = await LoadMatchingTermineAsync(
                    [.. remoteUpdatedAppointments.Select(x => x.Id)]);

                // Maps the loaded rows to DTOs that carry RemoteId and the stored PayloadHashCode,
                // so the payload comparison below can match them to remote events.
                var mappedAppointments = GetMappedAppointments(entities);

                // remote Triggerte Appointments die in der lokalen db nicht vorhanden sind.
                unknownRemoteTerminIds
                    .AddRange(
                        [.. remoteUpdatedAppointments.Select(x => x.Id)
                        .Except([.. entities.Select(x => x.Office365SyncTermine.RemoteEventId)])]);

                // Captured before the two filter loops shrink remoteUpdatedAppointments. Because
                // of that, these creations happen even though no loaded row would have removed
                // them anyway.
                List<DtoExtendetGraphEvent> appointmentsToCreate = [.. remoteUpdatedAppointments.Where(x => unknownRemoteTerminIds.Contains(x.Id))];


                // First filter pass. It iterates the loaded rows, not the notification list, so
                // RemoveAll on remoteUpdatedAppointments inside the loop cannot invalidate the
                // enumerator.
                var modellApmptmentsEnumerator = entities.GetEnumerator();

                while (modellApmptmentsEnumerator.MoveNext())
                {
                    var target = modellApmptmentsEnumerator.Current;

                    // Try to find the remote event
                    var remoteEvent = remoteUpdatedAppointments.FirstOrDefault(x => x.Id == target.Office365SyncTermine.RemoteEventId);

                    if (remoteEvent != null)
                    {
                        // Rows are not filtered by user, so several rows can share a remote id. In
                        // that case the first mapped DTO with that RemoteId is compared.
                        var localAppointment = mappedAppointments.FirstOrDefault(x => x.RemoteId == remoteEvent.Id);

                        if (localAppointment != null)
                        {
                            Logger.LogDebug("Prüfe Payload-Änderung von '{id}'", localAppointment.TerminId);

                            // An unchanged payload removes the notification before the timestamp
                            // check runs.
                            if (AppointmentExtensions.EqualsRemoteEventPayload(localAppointment, remoteEvent, Logger))
                            {
                                Logger.LogInformation("Daten des Termins '{id}' '{betreff}' sind synchron, überspringe.",
                                    localAppointment.TerminId,
                                    localAppointment.Betreff);

                                // RemoveAll drops every notification with this id, so repeated
                                // notifications for the same event in one batch disappear
                                // together.
                                remoteUpdatedAppointments.RemoveAll(x => x.Id == target.Office365SyncTermine.RemoteEventId);
                                continue;
                            }
                        }

                        // Reached when the payload differs or no mapped DTO was found. The
                        // notification is still dropped if its remote modification time is not
                        // newer than the stored sync date.
                        RemoveRedundantFiredChange(target, remoteEvent, remoteUpdatedAppointments);
                    }
                }

                // Changes reserved to the main system are restored remote
                modellApmptmentsEnumerator = entities.GetEnumerator();

                // Second pass over the same rows. It only considers events still pending after the
                // first pass, so an unchanged or stale notification is never queued for restore.
                // Pending events whose appointment is reserved go to the restore list and leave
                // the work list, so UpdateAppointmentsAsync never writes them.
                while (modellApmptmentsEnumerator.MoveNext())
                {
                    var target = modellApmptmentsEnumerator.Current;

                    if (remoteUpdatedAppointments.FirstOrDefault(x => x.Id == target.Office365SyncTermine.RemoteEventId) != null &&
                        IsAppointmentModificationIllegal(target, mobMontTermine, "Änderungen"))
                    {
                        // The local id, not the remote id, is queued. The restore DTOs are loaded
                        // by local id at the end of this method.
                        terminIdsToRestoreRemote.Add(target.Office365SyncTermine.AlvedorTerminId);
                        remoteUpdatedAppointments.RemoveAll(x => x.Id == target.Office365SyncTermine.RemoteEventId);
                    }
                }

                // update db
                await UpdateAppointmentsAsync(user, remoteUpdatedAppointments, entities);

                // Create missing
                if (appointmentsToCreate.Count > 0)
                {
                    // Updated events with no local sync row are created only after the updates
                    // have been saved. Their map entries go through the same duplicate check as
                    // the created pass.
                    var zuordnungen = await CreateAppointmentsAsync(user, appointmentsToCreate);
                    PruefeDoppeltZugeordneteTermine(zuordnungen);
                }
            }

            // Gather all deleted appointments
            var remoteDeletedAppointmentIds = events
                .Where(x => x.ChangeType == ChangeType.Deleted)
                .Select(a => a.Id)
                .ToList();

            // Deletion uses the shared restore list as well, so a deletion that is not allowed is
            // reverted remotely just like a reserved update.
            if (remoteDeletedAppointmentIds.Count > 0)
            {
                await DeleteAppointmentsAsync(user, remoteDeletedAppointmentIds, terminIdsToRestoreRemote);
            }

            // RestoreRemoteChanges
            List<DtoLocalSyncedAppointmentToRestoreRemote> appointmentsToRestoreRemote = [];
            // With no queued ids, no query runs and the empty list is returned. Otherwise the
            // appointments are loaded for this user with ChangeType set to Exisiting.
            if (terminIdsToRestoreRemote.Count > 0)
            {
                appointmentsToRestoreRemote = await LoadExisitingAppointmentsAsync<DtoLocalSyncedAppointmentToRestoreRemote>(user, terminIdsToRestoreRemote);

            }

            // Forward appointmens to mobile monteur server
            await _mobilerMonteurService.PatchMobilerMonteurTermineAsync(appointmentsToRestoreRemote);

            // The restore list was also handed to the mobile monteur service just above, even when
            // empty. The caller gets that list and the merged remote-to-local id map.
            return (appointmentsToRestoreRemote, createdAppointmentskwpTerminIdZuordnung);
        }

        /// <inheritdoc/>
        public async Task<List<T>> LoadExisitingAppointmentsAsync<T>(DtoTerminSyncUser user, List<int?> alvedorTerminIds)
             where T : DtoLocalSyncedAppointment
        {
            Logger.LogTrace("{Method}<{T}>({param1}, {param2})", nameof(LoadExisitingAppointmentsAsync), typeof(T), user, alvedorTerminIds);
            // The mapping captures the user through the closure and fills User from it, so the
            // configuration is rebuilt on each call. Every projected DTO gets ChangeType
            // Exisiting.
            var config = _mapperConfigurationFactory.Create(cfg =>
            {
                MapMontSrtgTermine<T>(cfg);
                MapMontSrgPers<T>(cfg)
                .ForMember(x => x.ChangeType,
                        opt => opt.MapFrom(t => LocalAppointmentChangeType.Exisiting))

                .ForMember(a => a.User,
                        opt => opt.MapFrom(t => user));

            });

            var queryableLastChanges = Ctx.MontStrgPers.AsQueryable();
            // Selects this user's participant rows that have an appointment and at least one sync
            // row, whose appointment id is among the requested ids. Null entries in the list are
            // dropped. Example: ids [5, null, 9] match the rows of appointments 5 and 9, ordered
            // by appointment start.
            queryableLastChanges = queryableLastChanges
                .Where(p => p.PersNr == user.MontStrgPersPersNrEntry)
                .Where(t => t.Termin != null)
                .Where(t => alvedorTerminIds.Where(x => x != null).Contains(t.FkTerminId))

                .Where(p => p.Office365SyncTermine.Count > 0)
                .OrderBy(x => x.Termin.TerminVon);
            // ProjectTo turns the mapping into the SQL select, so only the mapped columns are
            // read. TagWith adds the method name as a comment to the generated SQL.
            var result = await queryableLastChanges
                .ProjectTo<T>(config)
                .TagWith(nameof(LoadExisitingAppointmentsAsync))
                .ToListAsync();
            await PatchAppointmentDataAsync(result);


            return result;
        }

        /// <summary>
        /// Creates the remote created appointments in the db or adds the user to an already shared appointment.
        /// </summary>
        /// <param name="user">The user.</param>
        /// <param name="remoteCreatedAppointments">The remote created appointments.</param>
        /// <returns>The assignment of remote event ids to local appointment ids.</returns>
        private async Task<Dictionary<string, int>> CreateAppointmentsAsync(
            DtoTerminSyncUser user,
            List<DtoExtendetGraphEvent> remoteCreatedAppointments)
        {
            Logger.LogTrace("{Method}({param1}, {param2})", nameof(CreateAppointmentsAsync), user, remoteCreatedAppointments);

            // Two lookups run before filtering. The first finds remote ids already synced for this
            // user. The second finds local appointments that some sync row already links to the
            // same iCal uid, so another user's copy of the meeting can be shared.
            var exisitingAppointments = await LoadExisitingTerminIdsAsync(user, [.. remoteCreatedAppointments.Select(x => x.Id)]);
            var existingSharedAppointments = await LoadExisitingSharedTerminIdsAsync([.. remoteCreatedAppointments.Select(x => x.ICalUId)]);

            // Skip appointments which are already synced for this user
            remoteCreatedAppointments.RemoveAll(x => x.Id != null && exisitingAppointments.Contains(x.Id));

            // An empty list only produces this log entry. The loop below then does nothing and an
            // empty map is returned.
            if (remoteCreatedAppointments.Count < 1)
            {
                Logger.LogInformation("Alle remote erstellten Termine sind bereits für user {user} synchronisiert.", user.BenutzerKuerzel);
            }

            Dictionary<string, int> alvedorTerminIdZuordnung = [];

            // Callers pass only values they have already checked with HasValue. A remote id that
            // appears twice in the batch logs an error, and the first mapping stays.
            void AddZuordnung(DtoExtendetGraphEvent remoteAppointment, [DisallowNull] int? alvedorTerminId)
            {
                if (!alvedorTerminIdZuordnung.TryAdd(remoteAppointment.Id, alvedorTerminId.Value))
                {
                    Logger.LogError($"Fehler beim Bestimmen der Terminzuordnung für Termin '{alvedorTerminId.Value}'. Der Key '{remoteAppointment.Id}' exisitiert bereits");
                }
            }

            foreach (var remoteAppointment in remoteCreatedAppointments)
            {
                Logger.LogDebug("{user}, '{id}', '{subject}' IsOrganizer:'{IsOrganizer}', response:'{response}'",
                    user.BenutzerKuerzel,
                    remoteAppointment.Id,
                    remoteAppointment.Subject,
                    remoteAppointment.IsOrganizer,
                    remoteAppointment.ResponseStatus?.Response);

                // Organizers are always synced. A non-organizer without a ResponseStatus is also
                // synced, because neither branch below runs for them.
                if (remoteAppointment.IsOrganizer.GetValueOrDefault())
                {
                    Logger.LogDebug("{user} ist Organizer '{id}' von '{subject}' ResponseStatus wird ignoriert.",
                        user.BenutzerKuerzel,
                        remoteAppointment.Id,
                        remoteAppointment.Subject);
                }
                else if (remoteAppointment.ResponseStatus is { } responseStatus)
                {
                    // With an unknown organizer and a None response, the event is still synced.
                    // Otherwise anything but Accepted or Organizer is skipped. Example:
                    // IsOrganizer false with Response None, or any TentativelyAccepted or Declined
                    // response, reaches the continue and gets no map entry.
                    if (!remoteAppointment.IsOrganizer.HasValue && responseStatus.Response == ResponseType.None)
                    {
                        Logger.LogDebug("Organizer unbekannt für {user} von Termin '{subject}' ResponseStatus=None. Synchronisiere Termin '{id}'.",
                            user.BenutzerKuerzel,
                            remoteAppointment.Subject,
                            remoteAppointment.Id);
                    }
                    else if (responseStatus.Response != ResponseType.Accepted &&
                        responseStatus.Response != ResponseType.Organizer)
                    {
                        Logger.LogInformation("{user} hat den Termin '{id}' '{subject}' noch nicht zugesagt.",
                            user.BenutzerKuerzel,
                            remoteAppointment.Id,
                            remoteAppointment.Subject);
                        continue;
                    }
                    else
                    {
                        Logger.LogDebug("{user} hat den Termin '{id}' '{subject}' zugesagt.",
                            user.BenutzerKuerzel,
                            remoteAppointment.Id,
                            remoteAppointment.Subject);
                    }
                }

                // FirstOrDefault on a list of value tuples never returns null. With no match it
                // yields the default tuple (null, null), so AlvedorTerminId is null and a new
                // local appointment is created instead of the code throwing.
                var existingAlvedorTerminId = existingSharedAppointments
                    .FirstOrDefault(x => remoteAppointment.ICalUId == x.ICalUId)
                    .AlvedorTerminId;

                // The iCal uid is already linked to a local appointment. The user joins that
                // appointment as a participant and the map points at the existing id, so no
                // duplicate appointment is created.
                if (existingAlvedorTerminId.HasValue)
                {
                    Logger.LogDebug("Remotetermin '{id}' '{subject}' ist bereits mit einem anderem User unter AlvedorTermin '{alvedorTerminId}' verknüpft.",
                        remoteAppointment.Id,
                        remoteAppointment.Subject,
                        existingAlvedorTerminId.Value);

                    await AddUserToTerminAsync(user, existingAlvedorTerminId.Value, remoteAppointment);
                    AddZuordnung(remoteAppointment, existingAlvedorTerminId.Value);
                }
                else
                {
                    // Passing null as the target makes the mapping build a new appointment. The
                    // update path instead passes the loaded entity.
                    var montstrgTermin = AppointmentExtensions.MapFromRemoteEvent(remoteAppointment, user, null);
                    var alvedorTerminId = await SaveNewTerminAsync(user, montstrgTermin, remoteAppointment);

                    // A null id after saving adds no map entry, and nothing beyond the earlier
                    // logs records it.
                    if (alvedorTerminId.HasValue)
                    {
                        Logger.LogInformation("Neuer AlvedorTermin '{0}' angelegt.", alvedorTerminId);
                        AddZuordnung(remoteAppointment, alvedorTerminId);
                    }
                }
            }

            return alvedorTerminIdZuordnung;
        }

        /// <summary>
        /// Loads the local appointment ids of appointments already shared by other users.
        /// </summary>
        /// <param name="calUids">The iCal uids of the remote appointments.</param>
        /// <returns>A list of local appointment ids and their iCal uids.</returns>
        private async Task<List<(int? AlvedorTerminId, string ICalUId)>> LoadExisitingSharedTerminIdsAsync(List<string> calUids)
        {
            Logger.LogTrace("{Method}({param1})", nameof(CreateAppointmentsAsync), calUids);

            // Finds sync rows for the given iCal uids that have a local id, a participant row and
            // an appointment, for any user. Tuple literals cannot appear in expression trees, so
            // an anonymous type is projected in SQL and turned into value tuples after
            // ToListAsync.
            var sharedAppointments = await Ctx.Office365SyncTermine
                .Where(s => s.ICalUId != null && calUids.Contains(s.ICalUId))
                .Where(s => s.AlvedorTerminId != null)
                .Where(s => s.MontStrgPer != null)
                .Where(s => s.MontStrgPer != null && s.MontStrgPer.Termin != null)
                .Select(s => new { s.AlvedorTerminId, s.ICalUId })
                .TagWith(nameof(LoadExisitingSharedTerminIdsAsync))
                .ToListAsync();

            return [.. sharedAppointments.Select(s => (s.AlvedorTerminId, s.ICalUId))];
        }

        /// <summary>
        /// Updates the appointments asynchronously.
        /// </summary>
        /// <param name="user">The user.</param>
        /// <param name="remoteUpdatedAppointments">The shortlist.</param>
        /// <param name="entities"></param>
        private async Task UpdateAppointmentsAsync(
           DtoTerminSyncUser user,
           List<DtoExtendetGraphEvent> remoteUpdatedAppointments,
           List<Office365SyncTermineOnMontStrgPersOnMontStrgTermine> entities)
        {
            Logger.LogTrace("{Method}({param1}, {param2}, {param3})",
                nameof(UpdateAppointmentsAsync), user, remoteUpdatedAppointments, entities);

            // Each event is handled on its own. A failure is logged by the catch, and the loop
            // moves on to the next event.
            foreach (var remoteAppointment in remoteUpdatedAppointments)
            {
                // Starts at 0 so the error log has a value when the exception comes before the
                // lookup. After the lookup it holds the row's id, which may be null.
                int? alvedorTerminId = 0;

                try
                {
                    // Map all fields to the entitily
                    // first try to map then save to the event hash gets replaced on an update and we cant check the hash
                    var first = entities.FirstOrDefault(x => x.Office365SyncTermine.RemoteEventId == remoteAppointment.Id);
                    // No row means the event id is unknown locally. Those events are created
                    // separately by UpdateEventsAsync.
                    if (first == null)
                    {
                        continue;
                    }

                    alvedorTerminId = first.Office365SyncTermine.AlvedorTerminId;

                    // A row without a local id cannot be updated, so only an error is logged.
                    if (alvedorTerminId == null)
                    {
                        Logger.LogError("AlvedorTerminId von '{Subject}' ist null", remoteAppointment.Subject);
                        continue;
                    }

                    var montstrgTermine = first.MontStrgTermine;
                    if (montstrgTermine != null)
                    {
                        Logger.LogInformation("Update Termin in Db: {user} '{id}' '{subject}'",
                            user.BenutzerKuerzel,
                            alvedorTerminId,
                            remoteAppointment.Subject);

                        // The existing tracked entity is passed in and the result reassigned, so
                        // the changes land on the row that SaveChangesInTransactionAsync writes.
                        montstrgTermine = AppointmentExtensions.MapFromRemoteEvent(remoteAppointment, user, montstrgTermine);

                        // Update AlvedorTerminId after mapping
                        remoteAppointment.AlvedorTerminId = montstrgTermine.TerminId;

                        // The sync row is refreshed through the base class with false as the last
                        // argument. Only after that are all changes saved in one transaction call
                        // per event.
                        await AddSyncedEventAsync(user, remoteAppointment, false);
                        await Ctx.SaveChangesInTransactionAsync();
                    }
                    else
                    {
                        // A sync row whose participant or appointment is missing is not recreated
                        // here; only a warning is logged.
                        Logger.LogWarning("Der zu updatende Termin konnte in der Db nicht gefunden werden: {user} '{id}' '{subject}'",
                            user.BenutzerKuerzel,
                            alvedorTerminId,
                            remoteAppointment.Subject);
                    }
                }
                catch (Exception e)
                {
                    Logger.LogError(e, "Fehler beim Updaten des Termins mit AlvedorTerminId: {kwpterminid}", alvedorTerminId);
                }
            }
        }

        /// <summary>
        /// Checks whether a modification of the appointment is reserved to the main system.
        /// </summary>
        /// <param name="target">The target appointment.</param>
        /// <param name="mobMontTermine">The appointment ids at the mobile monteur.</param>
        /// <param name="modificationType">The kind of modification used for logging.</param>
        /// <returns>True if the modification is not allowed.</returns>
        private bool IsAppointmentModificationIllegal(
            Office365SyncTermineOnMontStrgPersOnMontStrgTermine target,
            List<int> mobMontTermine,
            string modificationType)
        {
            Logger.LogTrace("{Method}({param1}, {param2})", nameof(IsAppointmentModificationIllegal), target, mobMontTermine);

            // With no appointment loaded, the change is always allowed. The checks run in a fixed
            // order: approval required, then series membership, then presence at the mobile
            // monteur. modificationType only changes the log text.
            if (target.MontStrgTermine != null)
            {
                // ALVEDOR event is not modifyable
                if (target.MontStrgTermine.IsGenehmigungspflichtig())
                {
                    Logger.LogWarning("Termin {id} (Remote: {remoteId}) ist genehmigungspflichtig oder bereits in IxviLin weiterverarbeitet! {modification} sind dem Hauptsystem vorbehalten.",
                        target.Office365SyncTermine.AlvedorTerminId,
                        target.Office365SyncTermine.RemoteEventId,
                        modificationType);

                    return true;
                }
                else if ((target.MontStrgTermine.Idserie > 0) && 
                    !target.MontStrgTermine.AusSerieEntfernt.GetValueOrDefault())
                {
                    Logger.LogWarning("Termin {id} (Remote: {remoteId}) ist Teil einer Terminserie! {modification} sind dem Hauptsystem vorbehalten.",
                        target.Office365SyncTermine.AlvedorTerminId,
                        target.Office365SyncTermine.RemoteEventId,
                        modificationType);

                    // Is part of a series -> prevent change
                    return true;
                }
                else if (mobMontTermine.Contains(target.MontStrgTermine.TerminId))
                {
                    // Is sent to Monteur -> prevent change
                    Logger.LogWarning("Termin {id} (Remote: {remoteId}) ist beim mobilen Monteur! {modification} sind dem Hauptsystem vorbehalten.",
                        target.Office365SyncTermine.AlvedorTerminId,
                        target.Office365SyncTermine.RemoteEventId,
                        modificationType);

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Loads matching appointments asynchronously.
        /// </summary>
        /// <param name="remoteAppointmentIds">The remote appointment IDs.</param>
        /// <param name="includeDeletedAppointments">Whether deleted appointments are loaded too.</param>
        /// <returns>A tuple containing the matching appointments and the appointment ids at the mobile monteur.</returns>
        private async Task<(List<Office365SyncTermineOnMontStrgPersOnMontStrgTermine>, List<int>)> LoadMatchingTermineAsync(
            List<string> remoteAppointmentIds,
            bool includeDeletedAppointments = false)
        {

            Logger.LogTrace("{Method}({param1}, {param2})", nameof(LoadMatchingTermineAsync), remoteAppointmentIds, includeDeletedAppointments);
            // The remote ids are queried in pages, so each query's Contains covers at most 30 ids.
            // Example: 65 ids give pages of 30, 30 and 5. Page 3 is empty and ends the loop.
            var page = 0;
            var pageSize = 30;

            var entities = new List<Office365SyncTermineOnMontStrgPersOnMontStrgTermine>();
            while (true)
            {
                var pageRemoteAppointmentIds = remoteAppointmentIds
                    .Skip(page * pageSize).Take(pageSize).ToList();

                if (!pageRemoteAppointmentIds.Any())
                {
                    break;
                }

                // Query wrapper
                var q = Ctx.Office365SyncTermine
                    .Where(x => pageRemoteAppointmentIds.Contains(x.RemoteEventId));
                
                // Deleted != true keeps rows where the flag is false or null.
                // DeleteAppointmentsAsync passes true so it can see rows deleted earlier and skip
                // them.
                if (!includeDeletedAppointments)
                {
                    q = q.Where(x => x.Deleted != true);
                }

                // The sync, participant and appointment entities are projected into the wrapper
                // without AsNoTracking, so they stay tracked. Later edits and Remove calls on them
                // are written by SaveChanges. In a translated query, the navigation through a
                // missing participant yields null here instead of throwing.
                List<Office365SyncTermineOnMontStrgPersOnMontStrgTermine> pageEntities = await q
                    .Select(x => new Office365SyncTermineOnMontStrgPersOnMontStrgTermine
                    {
                        Office365SyncTermine = x,
                        MontStrgPers = x.MontStrgPer,
                        MontStrgTermine = x.MontStrgPer!.Termin,
                    })
                .TagWith(nameof(LoadMatchingTermineAsync))
                .ToListAsync();

                entities.AddRange(pageEntities);
                page++;
            }

            // The mobile monteur is queried once for the local ids of all loaded rows. Rows
            // without an id are left out.
            var mobMontTermine = (await _mobilerMonteurService
                .LoadMobilerMonteurTermineAsync(
                    entities.Where(x => x.Office365SyncTermine.AlvedorTerminId != null)
                    .Select(x => (int)x.Office365SyncTermine.AlvedorTerminId!)))
                .ToList();

            // Counts requested non-null ids that matched no row, which are notifications with no
            // local appointment. This only produces a warning.
            var localMissingAppointments = remoteAppointmentIds.Count(x => x != null && !entities.Select(e => e.Office365SyncTermine.RemoteEventId).ToList().Contains(x));
            if (localMissingAppointments > 0)
            {
                Logger.LogWarning("Es wurden {localMissingAppointments} Änderungen in Office 365 gefunden wofür es in der Db noch keine Termine gibt.", localMissingAppointments);
            }

            return (entities, mobMontTermine);
        }

        /// <summary>
        /// Gets the mapped appointments.
        /// </summary>
        /// <param name="entities">The entities.</param>
        /// <returns>The <see cref="DtoLocalSyncedAppointment"/> instances.</returns>
        private List<DtoLocalSyncedAppointment> GetMappedAppointments(List<Office365SyncTermineOnMontStrgPersOnMontStrgTermine> entities)
        {
            Logger.LogTrace("{Method}({param1})", nameof(GetMappedAppointments), entities);

            // The first map turns an appointment into the DTO with ChangeType Exisiting. The
            // wrapper map takes every other member from MontStrgTermine through IncludeMembers,
            // and the three remote fields from the sync row.
            var config = _mapperConfigurationFactory.Create(cfg =>
            {
                MapMontSrtgTermine<DtoLocalSyncedAppointment>(cfg)
                .ForMember(x => x.ChangeType,
                    opt => opt.MapFrom(t => LocalAppointmentChangeType.Exisiting));

                cfg.CreateMap<Office365SyncTermineOnMontStrgPersOnMontStrgTermine, DtoLocalSyncedAppointment>()
                    .IncludeMembers(x => x.MontStrgTermine)
                    .ForMember(x => x.RemoteIcalUid,
                        opt => opt.MapFrom(d => d.Office365SyncTermine.ICalUId))
                    .ForMember(x => x.RemoteId,
                    opt => opt.MapFrom(d => d.Office365SyncTermine.RemoteEventId))
                    .ForMember(x => x.PayloadHashCode,
                    opt => opt.MapFrom(d => d.Office365SyncTermine.EventHash));
            });

            // Mapping runs in memory on the already loaded wrappers, not as a query projection.
            return config
                .CreateMapper()
                .Map<List<DtoLocalSyncedAppointment>>(entities);
        }

        /// <summary>
        /// Deletes appointments asynchronously.
        /// </summary>
        /// <param name="user">The user.</param>
        /// <param name="remoteDeletedAppointmentIds">The remote shortlist.</param>
        /// <param name="terminIdsToRestoreRemote">Collects the appointment ids whose deletion has to be restored remote.</param>
        /// <returns>A task representing the asynchronous operation.</returns>
        private async Task DeleteAppointmentsAsync(
                DtoTerminSyncUser user,
                List<string> remoteDeletedAppointmentIds,
                List<int?> terminIdsToRestoreRemote)
        {
            Logger.LogTrace("{Method}({param1}, {param2}, {param3})", nameof(DeleteAppointmentsAsync), user, remoteDeletedAppointmentIds, terminIdsToRestoreRemote);

            // Event with Changetype deleted just delete the member event not the entity!
            (var entities, var mobMontTermine) = await LoadMatchingTermineAsync(remoteDeletedAppointmentIds, true);

            // Rows come from LoadMatchingTermineAsync with deleted rows included. A notification
            // for an event removed in an earlier run therefore reaches the skip check below
            // instead of being counted as missing.
            foreach (var target in entities)
            {
                // A row that already has no participant and carries the deleted flag was handled
                // by an earlier run, so it is skipped.
                if (target.Office365SyncTermine.MontStrgPer == null &&
                    target.Office365SyncTermine.Deleted == true)
                {
                    Logger.LogInformation("Der Termin '{id}' für {user} wurde bereits gelöscht.", target.Office365SyncTermine.AlvedorTerminId, user.BenutzerKuerzel);
                    continue;
                }

                try
                {
                    // Store kwptermindid in memory to update afer decativting the termin to not trigger sql updates. 
                    var alvedorTerminId = target.Office365SyncTermine.AlvedorTerminId;

                    // A reserved deletion removes nothing locally. Its id goes to the caller's
                    // restore list so the event is restored remotely.
                    if (IsAppointmentModificationIllegal(target, mobMontTermine, "Löschungen"))
                    {
                        terminIdsToRestoreRemote.Add(target.Office365SyncTermine.AlvedorTerminId);
                        continue;
                    }

                    // Removes the participant row linked to this sync row, which takes this user
                    // out of the appointment.
                    if(target.MontStrgPers != null)
                    {
                        // Inverse delete the user from the mont_str_termine to mont_str_pers table
                        Logger.LogInformation("Entferne {user} aus Termin '{id}' '{subject}'", user.BenutzerKuerzel, alvedorTerminId, target.MontStrgPers.Termin.Kurzbezeichnung);
                        Ctx.MontStrgPers.Remove(target.MontStrgPers);
                    }

                    // Mark deleted for new update strategy
                    target.Office365SyncTermine.Deleted = true;
                    // The sync row is kept, flagged deleted and stamped with the local time. This
                    // is what lets a repeated deletion notification hit the skip check above.
                    target.Office365SyncTermine.SyncDate = DateTime.Now;

                    // if nobody else is in this module also delete this module
                    if (target.MontStrgTermine != null)
                    {
                        // Looks for participant rows of other users. The query runs before saving,
                        // so this user's row, still in the database, is excluded by the PersNr
                        // filter. Only when none remain is the appointment itself removed.
                        if (!await Ctx.MontStrgPers
                            .Where(x => x.FkTerminId == target.MontStrgTermine.TerminId)
                            .Where(x => x.PersNr != user.MontStrgPersPersNrEntry)
                            .AnyAsync())
                        {
                            // Nobody else in module so also delete the termin
                            Logger.LogInformation("Der Termin '{id}' hat keine Teilnehmer mehr, er wird nun aus der Db gelöscht.", alvedorTerminId);
                            Ctx.MontStrgTermines.Remove(target.MontStrgTermine);
                        }
                    }

                    // Update Kwptermin id
                    await Ctx.SaveChangesInTransactionAsync(
                        async () =>
                        {
                            // Both saves run inside the callback given to
                            // SaveChangesInTransactionAsync. The second save writes back the user
                            // and the local id captured before the removals, so the flagged sync
                            // row still names both even when the appointment row is gone.
                            await Ctx.SaveChangesAsync();

                            // After save the event table data will bi lost, update it
                            Logger.LogTrace("{Method}()", "RestoreUserAndAlvedorTerminIdAsync");

                            target.Office365SyncTermine.Benutzer = user.MontStrgPersPersNrEntry;
                            target.Office365SyncTermine.AlvedorTerminId = alvedorTerminId;

                            await Ctx.SaveChangesAsync();
                        });
                }
                catch (Exception error)
                {
                    // A failure affects only this target. It is logged, and the remaining rows are
                    // still processed.
                    Logger.LogError(error, "Error while deleting appointment AlvedorTerminId: {kwpterminid}", target.Office365SyncTermine.AlvedorTerminId);
                }
            }
        }

        /// <summary>
        /// Loads the existing appointment ids asynchronously.
        /// </summary>
        /// <param name="user">The user.</param>
        /// <param name="remoteEventIds">The remote event ids.</param>
        /// <returns>A list of appointment ids.</returns>
        private async Task<List<string>> LoadExisitingTerminIdsAsync(
            DtoTerminSyncUser user,
            List<string> remoteEventIds)
        {
            Logger.LogTrace("{Method}({param1}, {param2})", nameof(LoadExisitingTerminIdsAsync), user, remoteEventIds);

            // Returns the remote ids already linked for this user. A row qualifies when it has a
            // local id, a non-empty remote id in the list, and a participant row of the same user
            // with an appointment. AsNoTracking fits because only strings are read. The caller
            // only tests membership, so the ordering and any duplicates do not change the result.
            return await Ctx.Office365SyncTermine
                .AsNoTracking()
                .Where(s => s.Benutzer == user.MontStrgPersPersNrEntry)
                .Where(s => s.AlvedorTerminId != null)
                .Where(s => (s.RemoteEventId != null && remoteEventIds.Contains(s.RemoteEventId)))
                .Where(t => t.MontStrgPer != null)
                .Where(t => t.MontStrgPer.PersNr == user.MontStrgPersPersNrEntry)
                .Where(t => t.MontStrgPer.Termin != null)
                .Where(t => !string.IsNullOrEmpty(t.RemoteEventId))
                .OrderByDescending(s => s.SyncDate)
                .Select(s => s.RemoteEventId)
                .TagWith(nameof(LoadExisitingTerminIdsAsync))
                .ToListAsync();
        }

        /// <summary>
        /// Saves a new termin asynchronously.
        /// </summary>
        /// <param name="user">The user.</param>
        /// <param name="montstrgTermin">The montstrg termin.</param>
        /// <param name="remoteAppointment">The remote appointment.</param>
        /// <returns>The id of the saved appointment.</returns>
        private async Task<int?> SaveNewTerminAsync(DtoTerminSyncUser user, MontStrgTermine montstrgTermin, DtoExtendetGraphEvent remoteAppointment)
        {
            Logger.LogTrace("{Method}({param1}, {param2}, {param3})", nameof(SaveNewTerminAsync), user, montstrgTermin, remoteAppointment);

            // The participant row refers to the new appointment through its navigation property,
            // so both keys are set when the transaction saves. PersArt is 1 when the user has a
            // Personalnummer and 0 otherwise.
            var addAsync = await Ctx.MontStrgTermines.AddAsync(montstrgTermin);
            var montStrgPersAddEntry = await Ctx.MontStrgPers.AddAsync(new MontStrgPer
            {
                PersNr = user.MontStrgPersPersNrEntry,
                Termin = addAsync.Entity,
                PersArt = !string.IsNullOrEmpty(user.Personalnummer) ? 1 : 0
            });
        
            return await SaveNewTerminAsync(user, remoteAppointment, montStrgPersAddEntry);
        }

        /// <summary>
        /// Saves a new termin asynchronously.
        /// </summary> 
        /// <param name="user">The user.</param>
        /// <param name="remoteAppointment">The remote appointment.</param>
        /// <param name="montStrgPersAddEntry">The montStrgPersAddEntry.</param>
        private async Task<int?> SaveNewTerminAsync(
            DtoTerminSyncUser user,
            DtoExtendetGraphEvent remoteAppointment,
            EntityEntry<MontStrgPer> montStrgPersAddEntry)
        {
            Logger.LogTrace("{Method}({param1}, {param2}, {param3})", nameof(SaveNewTerminAsync), user, remoteAppointment, montStrgPersAddEntry);

            Logger.LogInformation("Speichere neuen Termin in Db für {user}, '{subject}'", user.BenutzerKuerzel, remoteAppointment.Subject);

            // The stored EventHash is what later payload comparisons in UpdateEventsAsync read.
            // IsRemoteManagedMeeting is true only for a meeting that is not online, with null
            // counting as not online, and that has other attendees. Example: IsOnlineMeeting null
            // with other attendees gives true, and IsOnlineMeeting true gives false.
            var newEntry = new Office365SyncTermine
            {
                MontStrgPer = montStrgPersAddEntry.Entity,
                Benutzer = user.MontStrgPersPersNrEntry,
                SyncDate = DateTime.Now,
                ICalUId = remoteAppointment.ICalUId,
                RemoteEventId = remoteAppointment.Id,
                EventHash = remoteAppointment.GetPayloadHashCode(),
                IsOnlineMeeting = remoteAppointment.IsOnlineMeeting,
                IsRemoteManagedMeeting = !remoteAppointment.IsOnlineMeeting.GetValueOrDefault() && remoteAppointment.HasOtherAttendees(user)

            };

            await Ctx.Office365SyncTermine.AddAsync(newEntry);

            remoteAppointment.AlvedorTerminId = newEntry.AlvedorTerminId;

            await HandleOtherMeetingEntriesAsync(user, remoteAppointment, false); // Dont TunaSave here

            // Appointment, participant and sync row are saved in one transaction call. The
            // returned id is read from the sync row after that save.
            await Ctx.SaveChangesInTransactionAsync();
            return newEntry.AlvedorTerminId;
        }

        /// <summary>
        /// Adds the user for an existing termin
        /// </summary>
        /// <param name="user">The current user.</param>
        /// <param name="terminId">The id of the existing termin.</param>
        /// <param name="remoteAppointment">The remote appointment.</param>
        private async Task AddUserToTerminAsync(DtoTerminSyncUser user, int terminId, DtoExtendetGraphEvent remoteAppointment)
        {
            Logger.LogTrace("{Method}({param1}, {param2}, {param3})", nameof(AddUserToTerminAsync), user, terminId, remoteAppointment);

            // The participant row joins an existing appointment by its foreign key, so no new
            // appointment is added. The shared overload then adds the sync row. Its returned id is
            // not used, because the caller already maps to terminId.
            var montStrgPersAddEntry = await Ctx.MontStrgPers.AddAsync(new MontStrgPer
            {
                PersNr = user.MontStrgPersPersNrEntry,
                FkTerminId = terminId,
                PersArt = !string.IsNullOrEmpty(user.Personalnummer) ? 1 : 0
            });

            Logger.LogInformation("Füge {user} zu Termin '{id}' '{subject}' in Db hinzu. User: ", user.BenutzerKuerzel, terminId, remoteAppointment.Subject);
            await SaveNewTerminAsync(user, remoteAppointment, montStrgPersAddEntry);
        }

        /// <summary>
        /// Removes reduntant fired changetypes 
        /// </summary>
        private void RemoveRedundantFiredChange(
            Office365SyncTermineOnMontStrgPersOnMontStrgTermine target,
            DtoExtendetGraphEvent remoteEvent,
            List<DtoExtendetGraphEvent> remoteUpdatedAppointments)
        {
            Logger.LogTrace("{Method}({param1}, {param2}, {param3})", nameof(RemoveRedundantFiredChange), target, remoteEvent, remoteUpdatedAppointments);

            // Drops every notification with this remote id when it is not newer than the last
            // sync. The first filter pass in UpdateEventsAsync calls this only after the payload
            // check found a difference.
            if (!IsRemoteChangeYoungerThanLocalChange(target, remoteEvent))
            {
                // remote triggleert to often, wenn zeit kommt lass das auch überspringen
                remoteUpdatedAppointments.RemoveAll(x => x.Id == target.Office365SyncTermine.RemoteEventId);
                Logger.LogInformation("Die in Office365 erkannte Änderung des Termins mit id {id} scheint eine reduntante Meldung der Schnittstelle zus ein. Überspringe Bearbeitung.",
                    target.Office365SyncTermine.AlvedorTerminId);
            }
        }

        /// <summary>
        /// Determines if the remote change is younger than the local change.
        /// </summary>
        /// <param name="target">The target appointment.</param>
        /// <param name="remoteAppointment">The remote appointment.</param> 
        private bool IsRemoteChangeYoungerThanLocalChange(Office365SyncTermineOnMontStrgPersOnMontStrgTermine target, DtoExtendetGraphEvent remoteAppointment)
        {
            Logger.LogTrace("{Method}({param1}, {param2})", nameof(IsRemoteChangeYoungerThanLocalChange), target.Office365SyncTermine.AlvedorTerminId, remoteAppointment);

            // SyncDate is written with DateTime.Now, so it is converted to UTC before being
            // compared with the remote DateTimeOffset.
            var lastMontStreigung = target.Office365SyncTermine.SyncDate?.ToUniversalTime();

            // remote triggleert manchmal später und dann passen die nicht zum lokalen System
            return remoteAppointment.LastModifiedDateTime == null ? false : (remoteAppointment.LastModifiedDateTime.Value.AddSeconds(-3) > (DateTimeOffset?)lastMontStreigung);
        }

        /// <summary>
        /// Represents an entity that is mapped from Office 365 sync request.
        /// </summary>
        private class Office365SyncTermineOnMontStrgPersOnMontStrgTermine
        {
            /// <summary>
            /// Gets or sets the value of Office365SyncTermine.
            /// </summary>
            public Office365SyncTermine Office365SyncTermine { get; set; }

            /// <summary>
            /// Gets or sets the value of MontStrgPers.
            /// </summary>
            public MontStrgPer? MontStrgPers { get; set; }

            /// <summary>
            /// Gets or sets the value of MontStrgTermine.
            /// </summary>
            public MontStrgTermine? MontStrgTermine { get; set; }
        }
    }
}

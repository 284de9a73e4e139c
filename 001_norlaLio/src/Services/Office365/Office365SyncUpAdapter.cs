/*
 * Pushes local appointment changes to users' Office 365 calendars through Microsoft Graph, and
 * also offers bulk deletion and extended-property patching of remote events.
 * SyncLocalChangesUpAsync splits the changes by ChangeType and runs creates, then updates, then
 * deletes over one Graph client, which it disposes at the end. The private helpers receive that
 * client and never dispose it themselves. Before an update, IsUpdateLegalAsync reads the remote
 * event and may set IsOnlineMeeting and IsRemoteManaged on the appointment; appointments it
 * refuses are returned as the ignored list. A failure on one appointment is logged and leaves it
 * out of the results instead of stopping the batch.
 */
using norlaLio.Services.Contracts;
using norlaLio.Services.Dto;
using norlaLio.Services.Enum;
using norlaLio.Services.Helper;
using Microsoft.Extensions.Logging;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Models.ODataErrors;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Kiota.Abstractions;
using Microsoft.VisualStudio.Services.Common;
using Event = Microsoft.Graph.Models.Event;

namespace norlaLio.Services.Office365;

/// <summary>
/// Logger and GraphConnector are base-class members fed from the first two constructor parameters;
/// the other two dependencies are kept in the fields below.
/// </summary>
public class Office365SyncUpAdapter(ILogger<Office365SyncUpAdapter> logger,
        IMicrosoftGraphConnector graphConnector,
        IAppointmentPayloadHelper appointmentPayloadHelper,
        IAlvedorTerminSingleValueExtendedPropertyService alvedorTerminSingleValueExtendedPropertyService)
    : Office365SyncBaseAdapter(logger, graphConnector), IOffice365SyncUpAdapter
{
    /// <summary>
    /// Builds the Graph Event body from a local appointment. Create passes false as the
    /// online-meeting flag, while update passes the remote event's own flag.
    /// </summary>
    private readonly IAppointmentPayloadHelper _appointmentPayloadHelper = appointmentPayloadHelper;

    /// <summary>
    /// Supplies the extended-property ids. IdString holds the local TerminId on a remote event, and
    /// MigrateIdString holds the timestamp written by MarkEventsForLaterChangeFiringAsync.
    /// </summary>
    private readonly IAlvedorTerminSingleValueExtendedPropertyService
        _alvedorTerminSingleValueExtendedPropertyService = alvedorTerminSingleValueExtendedPropertyService;

    /// <summary>
    /// The first list holds the create results, then the update results, then the delete results.
    /// The second list holds the appointments that IsUpdateLegalAsync refused.
    /// </summary>
    public async Task<(IList<DtoExtendetGraphEvent>, IList<DtoLocalSyncedAppointment>)> SyncLocalChangesUpAsync(
        DtoTerminSyncUser user,
        IEnumerable<DtoLocalAppointment> localChanges)
    {
        Logger.LogTrace("{Method}({param1}, {param2})", nameof(SyncLocalChangesUpAsync), user, localChanges);

        // The input is materialised once, so the three filters below do not enumerate the source
        // three times.
        var localChangedAppointments = localChanges.ToList();
        var createdAppointments =
            localChangedAppointments.Where(x => x.ChangeType == LocalAppointmentChangeType.Created).ToList();
        // Existing is handled the same as Updated. An appointment whose ChangeType matches none of
        // the three filters is not sent at all.
        var updatedAppointments = localChangedAppointments
            .Where(x => x.ChangeType is LocalAppointmentChangeType.Updated or LocalAppointmentChangeType.Exisiting).ToList();
        var deletedAppointments =
            localChangedAppointments.Where(x => x.ChangeType == LocalAppointmentChangeType.Deleted).ToList();

        // One client serves all three passes and is disposed in the finally block, even when a
        // pass throws.
        var graphClient = await GraphConnector.ConnectAsync();

        try
        {
            // Each appointment has a single ChangeType, so it lands in at most one of the three
            // passes.
            IList<DtoExtendetGraphEvent> result = await SyncCreatedEventsAsync(user, createdAppointments, graphClient);

            // Only the update pass produces ignored items. Create and delete failures are logged
            // and simply missing from result.
            var (updatedResult, ignored) = await SyncUpdatedEventsAsync(user, updatedAppointments, graphClient);
            result = result.AddRange(updatedResult);

            // Delete results carry only the TerminId, with no Graph event.
            result = result.AddRange(await SyncDeletedEventsAsync(user, deletedAppointments, graphClient));

            return (result, ignored);
        }
        finally
        {
            graphClient?.Dispose();
        }
    }


    /// <summary>
    /// Deletes every event that syncDownAdapter.GetAllEventsAsync returns from
    /// DateTimeOffset.MinValue on, and returns the ids still present after all retries. An empty
    /// list means everything was removed.
    /// </summary>
    public async Task<List<string>> DeleteAllEventsAsync(DtoTerminSyncUser user,
        IOffice365SyncDownAdapter syncDownAdapter, bool keepTeams)
    {
        Logger.LogTrace("{Method}({param1}, {param2})", nameof(DeleteAllEventsAsync), user, syncDownAdapter);

        var graphClient = await GraphConnector.ConnectAsync();

        try
        {
            var eventsToDelete = await syncDownAdapter.GetAllEventsAsync(user, graphClient, DateTimeOffset.MinValue);

            if (keepTeams)
            {
                // With keepTeams set, online meetings are kept. An event whose IsOnlineMeeting is
                // null counts as not online and is deleted.
                eventsToDelete = eventsToDelete.Where(e => !e.IsOnlineMeeting!.GetValueOrDefault()).ToList();
            }

            // Counts retry passes after the first attempt. The loop runs i = 0..10, which gives 11
            // retries and up to 12 delete passes in all, with no pause between them.
            const int tries = 10;

            Logger.LogInformation("Lösche alle {eventcount} Termine für {user}", eventsToDelete.Count,
                user.BenutzerKuerzel);
            var undeletedEvents =
                (await DeleteEventsAsync(user, eventsToDelete.Select(e => e.Id).ToList(), graphClient));

            if (undeletedEvents.Count == 0)
            {
                return [];
            }

            for (var i = 0; i <= tries; i++)
            {
                Logger.LogWarning("Einige Termine konnten nicht gelöscht werden. Versuch Nr.: {t} ", i);
                // Each retry sends only the ids that failed in the previous pass.
                undeletedEvents = await DeleteEventsAsync(user, undeletedEvents, graphClient);
                if (undeletedEvents.Count == 0)
                {
                    return [];
                }
            }

            Logger.LogError("Konnte nicht alle Termine für {user} löschen. Es sind noch {cnt} Termine übrig.",
                user.BenutzerKuerzel, undeletedEvents.Count);

            // These are the ids that still failed after the last pass.
            return undeletedEvents;
        }
        finally
        {
            graphClient?.Dispose();
        }
    }

    /// <summary>
    /// Deletes each id in turn and returns the ids whose delete failed. A 404 counts as already
    /// deleted. Empty ids are skipped and not returned, so they are never retried. The client
    /// belongs to the caller and is not disposed here.
    /// </summary>
    public async Task<List<string>> DeleteEventsAsync(DtoTerminSyncUser user, List<string> eventIds,
        GraphServiceClient graphClient)
    {
        Logger.LogTrace("{Method}({param1}, {param2}, {param3})", nameof(DeleteEventsAsync), user, eventIds, graphClient);

        var undeletedEvents = new List<string>();
        // Progress counter for the log. The finally block raises it for every attempted id, but a
        // skipped empty id never reaches the try block, while the total is always eventIds.Count.
        // Example: ids "a", "", "b" log 1/3 and 2/3.
        var cnt = 1;

        foreach (var eventId in eventIds)
        {
            if (string.IsNullOrEmpty(eventId))
            {
                Logger.LogWarning("Termin hat keine ID! Überspringe diesen Termin für {user}", user.BenutzerKuerzel);
                continue;
            }

            try
            {
                // The id is escaped with GetEscapedEventId before it goes into the request path.
                // The progress message is logged only after the delete succeeds.
                await graphClient.Users[user.eMailAddress].Events[eventId.GetEscapedEventId()].DeleteAsync();
                Logger.LogInformation("Lösche Termin {cnt}/{total} für {user}", cnt, eventIds.Count,
                    user.BenutzerKuerzel);
            }
            catch (ODataError graphEx)
            {
                // A not-found response means the goal is already met, so the id is not queued for
                // a retry.
                if (graphEx.ResponseStatusCode == 404)
                {
                    Logger.LogInformation(
                        "Termin {eventId} für {user} nicht gefunden. Wahrscheinlich wurde er bereits gelöscht.",
                        eventId, user.BenutzerKuerzel);
                }
                else
                {
                    undeletedEvents.Add(eventId);
                    Logger.LogError(graphEx, "Fehler beim Löschen des Termin {eventId} für {user}", eventId,
                        user.BenutzerKuerzel);
                }
            }
            catch (Exception ex)
            {
                // Any other failure, not only Graph errors, queues the id for another pass by the
                // caller.
                undeletedEvents.Add(eventId);
                Logger.LogError(ex, "Fehler beim Löschen des Termin {eventId} für {user}", eventId,
                    user.BenutzerKuerzel);
            }
            finally
            {
                cnt++;
            }
        }

        return undeletedEvents;
    }

    /// <summary>
    /// Each dictionary key is a remote event id and each value a TerminId; the TerminId is written
    /// into the IdString extended property of that event. Failures are logged per entry and not
    /// reported to the caller.
    /// </summary>
    public async Task SaveAlvedorTerminIdAsync(DtoTerminSyncUser user,
        Dictionary<string, int> createdAppointmentskwpTerminIdZuordnung)
    {
        Logger.LogTrace("{Method}({param1}, {param2})", nameof(SaveAlvedorTerminIdAsync), user,
            createdAppointmentskwpTerminIdZuordnung);

        var graphClient = await GraphConnector.ConnectAsync();

        try
        {
            foreach (var zuordnung in createdAppointmentskwpTerminIdZuordnung)
            {
                try
                {
                    // The body carries only the extended property, so the patch targets just that
                    // value.
                    var updateModel = new Event
                    {
                        SingleValueExtendedProperties = new List<SingleValueLegacyExtendedProperty>(1)
                        {
                            new()
                            {
                                Id = _alvedorTerminSingleValueExtendedPropertyService.IdString,
                                Value = zuordnung.Value.ToString()
                            }
                        }
                    };

                    // Unlike the other calls in this class, the key is used as given, without
                    // GetEscapedEventId.
                    await graphClient.Users[user.eMailAddress].Events[zuordnung.Key].PatchAsync(updateModel);
                    Logger.LogInformation("AlvedorTerminId '{0}' in Remotetermin '{1}' erfolgreich gesetzt.", zuordnung.Value,
                        zuordnung.Key);
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "Fehler beim setzen der AlvedorTerminId '{0}' in Remotetermin '{1}'", zuordnung.Value,
                        zuordnung.Key);
                }
            }
        }
        finally
        {
            graphClient?.Dispose();
        }
    }

    /// <summary>
    /// Writes the current time into the MigrateIdString property and sets LastModifiedDateTime on
    /// each given event, so the remote event gets a fresh change. Errors are logged by subject and
    /// skipped, and nothing is returned.
    /// </summary>
    public async Task MarkEventsForLaterChangeFiringAsync(DtoTerminSyncUser user,
        List<DtoExtendetGraphEvent> remoteCreated)
    {
        Logger.LogTrace("{Method}({param1}, {param2})", nameof(MarkEventsForLaterChangeFiringAsync), user, remoteCreated);

        //doing this convoluted stuff here, because an office365 exchange server bug: Termine werden nur geupdatet, wenn x eigenschaften geupdatet wurden, welche wir nicht beinflussen und wann wir wollen

        var graphClient = await GraphConnector.ConnectAsync();

        try
        {
            foreach (var eventToMark in remoteCreated)
            {
                try
                {
                    // Each call writes a new timestamp, formatted by ToString() with the current
                    // culture, so the value differs from any earlier mark.
                    var updateModel = new Event
                    {
                        LastModifiedDateTime = DateTimeOffset.Now,
                        SingleValueExtendedProperties = new List<SingleValueLegacyExtendedProperty>(1)
                        {
                            new()
                            {
                                Id = _alvedorTerminSingleValueExtendedPropertyService.MigrateIdString,
                                Value = DateTimeOffset.Now.ToString()
                            }
                        }
                    };

                    await graphClient.Users[user.eMailAddress].Events[eventToMark.Id.GetEscapedEventId()]
                        .PatchAsync(updateModel);
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "Fehler beim markieren des Termins '{0}'", eventToMark.Subject);
                }
            }
        }
        finally
        {
            graphClient?.Dispose();
        }
    }

    #region CreateAppointment

    /// <returns>Komplette ergebniss info. null when nothing happened</returns>
    public async Task<DtoExtendetGraphEvent?> CreateAppointmentAsync(DtoTerminSyncUser user, DtoLocalAppointment appointment,
        GraphServiceClient graphClient)
    {
        // Posts the appointment to the user's calendar addressed by the key "Calendar" and wraps
        // the created event together with the local TerminId. Graph exceptions are not caught here
        // and reach the caller. UpdateAppointmentAsync also uses this method to re-create missing
        // events.
        Logger.LogTrace("{Method}({param1}, {param2}, {param3})", nameof(CreateAppointmentAsync), user, appointment,
            graphClient);

        Logger.LogInformation("Erstelle Termin für {user} in Office365. '{kwpterminid}', '{subject}' ,{start}-{end}",
            user.BenutzerKuerzel, appointment.TerminId, appointment.Betreff, appointment.Beginn, appointment.Ende);

        // Passing false means the new event is built without regard to any online meeting.
        var requestBody = _appointmentPayloadHelper.GetRequestBody(appointment, false);

        var result = await graphClient.Users[user.eMailAddress].Calendars["Calendar"].Events.PostAsync(requestBody);

        if (result == null)
        {
            return null;
        }

        return new DtoExtendetGraphEvent(result, appointment.TerminId);
    }

    #endregion

    #region UpdateAppointment

    /// <summary>
    /// Returns true when the remote event was deleted or is already absent, and false only when an
    /// exception occurred. SyncDeletedEventsAsync reports only the true cases.
    /// </summary>
    private async Task<bool> TryDeleteAppointmentAsync(DtoTerminSyncUser user, DtoLocalSyncedAppointment deletedAppointment,
        GraphServiceClient graphClient)
    {
        Logger.LogTrace("{Method}({param1}, {param2}, {param3})", nameof(TryDeleteAppointmentAsync), user,
            deletedAppointment, graphClient);

        try
        {
            //hotfix: #1798633 - Remote Appointment(s) could not be found
            if (!await EventExistsAsync(user, deletedAppointment, graphClient))
            {
                Logger.LogInformation(
                    $"Der zu löschende Termin (AlvedorTerminId '{deletedAppointment.TerminId}') für user {user.BenutzerKuerzel} konnte nicht in Office365 gefunden werden");
                return true;
            }

            Logger.LogInformation("Lösche Termin für {user} in Office365. '{kwpterminid}'", user.BenutzerKuerzel,
                deletedAppointment.TerminId);

            // RemoteId is the Graph event id, escaped for the request path.
            await graphClient.Users[user.eMailAddress].Events[deletedAppointment.RemoteId.GetEscapedEventId()]
                .DeleteAsync();

            return true;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex,
                $"Fehler beim Löchen des Office365 Termins für {user.BenutzerKuerzel} mit AlvedorTerminId  '{deletedAppointment.TerminId}'");
            return false;
        }
    }

    /// <returns>Komplette ergebniss info. null when nothing happened</returns>
    private async Task<DtoExtendetGraphEvent?> UpdateAppointmentAsync(DtoTerminSyncUser user, DtoLocalSyncedAppointment appointment,
        GraphServiceClient graphClient)
    {
        // Looks up the remote event by RemoteId and patches it. When it cannot be found, an online
        // meeting yields null, and any other appointment is created anew; the new event gets a new
        // remote id under the same TerminId.
        Logger.LogTrace("{Method}({param1}, {param2}, {param3})", nameof(UpdateAppointmentAsync), user, appointment,
            graphClient);

        Event? remote = null;

        // Without a RemoteId the lookup is skipped and remote stays null, which leads to the
        // online-meeting check or the re-creation below.
        if (string.IsNullOrEmpty(appointment.RemoteId))
        {
            Logger.LogWarning("Termin hat keine ID! Überspringe Suche bei User {user}", user.BenutzerKuerzel);
        }
        else
        {
            remote = await GetEventAsync(user, appointment.RemoteId, graphClient);
        }

        if (remote != null)
        {
            // The remote event's online-meeting flag, not the local one, decides the second
            // argument of the body builder.
            var requestBody = _appointmentPayloadHelper.GetRequestBody(appointment, remote.IsOnlineMeeting.GetValueOrDefault());

            Logger.LogInformation("Update Termin für {user} in Office365. '{kwpterminid}', '{subject}' ,{start}-{end}",
                user.BenutzerKuerzel, appointment.TerminId, appointment.Betreff, appointment.Beginn, appointment.Ende);

            var result = await graphClient.Users[user.eMailAddress].Events[appointment.RemoteId.GetEscapedEventId()]
                .PatchAsync(requestBody);

            if (result == null)
            {
                return null;
            }

            return new DtoExtendetGraphEvent(result, appointment.TerminId);
        }

        // The flag here is either the incoming value or the false written by IsUpdateLegalAsync,
        // which returns before any update whenever it sets the flag to true. A null result makes
        // SyncUpdatedEventsAsync log an unknown error.
        if (appointment.IsOnlineMeeting)
        {
            Logger.LogWarning(
                "Das OnlineMeeting (für update) {id} '{betreff}' für user {user} konnte in office365 nicht gefunden werden.",
                appointment.TerminId, appointment.Betreff, user.BenutzerKuerzel);
            return null;
        }

        //Termin gibt es nicht mehr -> neu erstellen

        Logger.LogWarning(
            $"Termin (für update) (AlvedorTerminId '{appointment.TerminId}')  konnte in office365 nicht gefunden werden. -> Wird nun erstellt.");

        // The re-created event has a new remote id, and the returned wrapper pairs it with the
        // same TerminId.
        return await CreateAppointmentAsync(user, appointment, graphClient);
    }

    #endregion

    private async Task<IList<DtoExtendetGraphEvent>> SyncDeletedEventsAsync(DtoTerminSyncUser user,
        List<DtoLocalAppointment> deletedAppointments,
        GraphServiceClient graphClient)
    {
        Logger.LogTrace("{Method}({param1}, {param2}, {param3})", nameof(SyncDeletedEventsAsync), user, deletedAppointments,
            graphClient);

        List<DtoExtendetGraphEvent> deleteResults = new();

        // Each element must be a DtoLocalSyncedAppointment at runtime. Otherwise the foreach cast
        // throws InvalidCastException, and with no try here that ends the whole sync.
        foreach (DtoLocalSyncedAppointment appointment in deletedAppointments)
        {
            if (await TryDeleteAppointmentAsync(user, appointment, graphClient))
            {
                // A successful delete yields a result with only the TerminId.
                deleteResults.Add(new DtoExtendetGraphEvent(appointment.TerminId));
            }
        }

        return deleteResults;
    }

    private async Task<(IList<DtoExtendetGraphEvent>, IList<DtoLocalSyncedAppointment>)> SyncUpdatedEventsAsync(
        DtoTerminSyncUser user, List<DtoLocalAppointment> updatedAppointments, GraphServiceClient graphClient)
    {
        Logger.LogTrace("{Method}({param1}, {param2}, {param3})", nameof(SyncUpdatedEventsAsync), user,
            updatedAppointments, graphClient);

        var ignoredItems = new List<DtoLocalSyncedAppointment>();
        List<DtoExtendetGraphEvent> updateResults = new();

        // The same runtime-type rule holds here. The cast happens outside the try block, so a
        // wrong type aborts the sync rather than skipping one item.
        foreach (DtoLocalSyncedAppointment appointment in updatedAppointments)
        {
            try
            {
                #region Validate Organizer

                // Refused items go to the ignored list and are not patched. IsUpdateLegalAsync may
                // have set IsOnlineMeeting or IsRemoteManaged on them first.
                if (!await IsUpdateLegalAsync(user, appointment, graphClient))
                {
                    ignoredItems.Add(appointment);
                    continue;
                }

                #endregion


                var graphEvent = await UpdateAppointmentAsync(user, appointment, graphClient);

                // Null comes from a patch or post that returned nothing, or from an online meeting
                // that is missing remotely. The item then appears in neither list.
                if (graphEvent == null)
                {
                    Logger.LogError(
                        $"Unbekannter Fehler beim Update des Office365 Termins mit AlvedorTerminId '{appointment.TerminId}'");
                    continue;
                }

                updateResults.Add(graphEvent);
            }
            catch (Exception ex)
            {
                // Any exception, including the timeout thrown by IsUpdateLegalAsync, skips only
                // this appointment.
                Logger.LogError(ex,
                    $"Fehler beim Update des Office365 Termins mit AlvedorTerminId '{appointment.TerminId}'");
            }
        }

        return (updateResults, ignoredItems);
    }

    private async Task<bool> IsUpdateLegalAsync(DtoTerminSyncUser user, DtoLocalSyncedAppointment appointment,
        GraphServiceClient graphClient)
    {
        Logger.LogTrace("{Method}({param1}, {param2}, {param3})", nameof(IsUpdateLegalAsync), user, appointment,
            graphClient);

        // Mobile-technician and approval-required appointments pass without any remote read, so
        // their IsOnlineMeeting and IsRemoteManaged flags stay as they came in.
        if (appointment.IsMobilerMonteurTermin)
        {
            Logger.LogDebug(
                "Termin {kwpterminid} '{betreff}' ist beim mobilen Monteur, Update nach Office365 wird nicht auf Organizer oder weitere Teilnehmer geprüft.",
                appointment.TerminId, appointment.Betreff);
            return true;
        }


        if (appointment.GenehmigungsPflichtig)
        {
            //genehmigungspflichtige/zu bewerbende Termine, werden durch Disposition bewertet (erstellen & ändern)
            Logger.LogDebug(
                "Termin {kwpterminid} '{betreff}' ist genehmigungspflichtig, Update nach Office365 wird nicht auf Organizer oder weitere Teilnehmer geprüft.",
                appointment.TerminId, appointment.Betreff);
            return true;
        }


        // Up to 5 reads of the remote event, with 3 seconds between failures, so about 12 seconds
        // of waiting at most. After the fifth failure the exception below is thrown.
        // SyncUpdatedEventsAsync catches it, logs it and moves on to the next appointment, which
        // is then neither updated nor listed as ignored. A remote event that is gone (404) is
        // legal to update: the update path creates it anew.
        for (var i = 0; i < 5; i++)
        {
            try
            {
                // Only these four fields are requested, because the checks below use no others.
                Event? remoteEvent = await graphClient.Users[user.eMailAddress].Events[appointment.RemoteId.GetEscapedEventId()]
                    .GetAsync(c => c.QueryParameters.Select =
                        ["Organizer", "IsOrganizer", "IsOnlineMeeting", "Attendees"]);

                //wenn es ein OnlineMeeting ist, dann darf der satz nicht überschrieben werden, ansonsten wird das Onlinemeeting geschlossen. Es wird nur der Bestätigt OnlineMeetingLink unterstützt
                appointment.IsOnlineMeeting = false;
                // Both flags are reset on each attempt, so values from earlier runs do not survive
                // a successful read.
                appointment.IsRemoteManaged = false;

                if (remoteEvent != null)
                {
                    if (remoteEvent.IsOnlineMeeting == true)
                    {
                        appointment.IsOnlineMeeting = true;
                        //Teams Meeting Termine unterstützen wir nicht
                        Logger.LogWarning(
                            "Überspringe Upsync von Termin '{id}'. OnlineMeetings werden nicht von Alvedor nach Office geupdatet.",
                            appointment.TerminId);
                        return false;
                    }
                }

                // Three cases. If remote is null, !null ?? true is true, so the block is entered,
                // HasOtherAttendees is not called, IsRemoteManaged becomes true and false is
                // returned. If attendees are present, the result is true only when
                // HasOtherAttendees reports no one besides the user. If there are no attendees,
                // the block is skipped.
                if (remoteEvent == null || remoteEvent.IsOnlineMeeting != true)
                {
                    //es ist ein normaler termin mit teilnehmern -> die dürfen einen nicht einfach überschreiben dürfen

                    if (!remoteEvent?.Attendees.IsNullOrEmpty() ?? true)
                    {
                        //keine weitere prüfung -> es gibt keine externen teilnehmer
                        if (remoteEvent != null && !remoteEvent.HasOtherAttendees(user))
                        {
                            Logger.LogDebug(
                                "Der Termin '{id}' hat keine anderen Teilnehmer. Änderungen werden übernommen.",
                                appointment.TerminId);
                            return true;
                        }

                        //teilnehmer haben schreibschutz
                        appointment.IsRemoteManaged = true;

                        Logger.LogWarning(
                            "Überspringe Upsync von Termin '{id}'. Remote verwaltete Meetings (Office Termine ohne Onlinemeeting aber Teilnehmern) werden nicht von Alvedor nach Office geupdatet.",
                            appointment.TerminId);
                        return false;
                    }
                }

                //organizer prüfen?

                if (!remoteEvent!.Attendees.IsNullOrEmpty())
                {
                    //teilnehmer -> update nur wenn mich dort als organizer eingetragen habe
                    if (remoteEvent.IsOrganizer != true)
                    {
                        appointment.IsRemoteManaged = true;

                        Logger.LogInformation(
                            "{user} ist nicht Organizer des Termins {kwpid}. Änderungen werden noch nicht remote übernommen. Dies muss vom Organizer geschehen!",
                            user.BenutzerKuerzel, appointment.TerminId);
                        return false;
                    }
                }

                return true;
            }
            catch (ODataError e) when (e.ResponseStatusCode == 404)
            {
                return true;
            }
            catch (Exception e)
            {
                Logger.LogWarning(e, "Fehler beim Prüfen des RemoteTermins {remoteId} ({kwpid}) auf den Organizer", appointment.RemoteId, appointment.TerminId);
                // Any other error is logged, and the read is tried again after the pause.
                await Task.Delay(3000);
            }
        }

        throw new Exception("Timeout beim Prüfen des RemoteTermins auf den Organizer");
    }

    /// <summary>
    /// Creates each new appointment; each result carries the TerminId next to the created event. A
    /// failure is logged and skipped, so one bad appointment does not stop the rest.
    /// </summary>
    private async Task<IList<DtoExtendetGraphEvent>> SyncCreatedEventsAsync(DtoTerminSyncUser user,
        List<DtoLocalAppointment> newAppointments, GraphServiceClient graphClient)
    {
        Logger.LogTrace("{Method}({param1}, {param2}, {param3})", nameof(SyncCreatedEventsAsync), user, newAppointments,
            graphClient);

        List<DtoExtendetGraphEvent> createResults = new();

        foreach (var appointment in newAppointments)
        {
            try
            {
                var graphEvent = await CreateAppointmentAsync(user, appointment, graphClient);

                // Null means Graph returned no body for the post, and the appointment is left out
                // of the results.
                if (graphEvent == null)
                {
                    Logger.LogError(
                        $"Unbekannter Fehler beim Erstellen des Office365 Termins mit AlvedorTerminId '{appointment.TerminId}'");
                    continue;
                }

                createResults.Add(graphEvent);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex,
                    $"Fehler beim Erstellen des Office365 Termins mit AlvedorTerminId '{appointment.TerminId}'");
            }
        }

        return createResults;
    }
}

/*
 * Looks up single calendar events in one user's mailbox through a Graph client that the caller
 * supplies, and serves as the shared base for the sync adapters. Both EventExistsAsync overloads
 * go through GetEventAsync, so an empty id and a 404 both mean "not there", while any other Graph
 * error is logged and rethrown to the caller.
 */
using norlaLio.Services.Contracts;
using norlaLio.Services.Dto;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Models.ODataErrors;
using Microsoft.Graph.Users.Item.Calendars.Item.Events;
using Microsoft.Kiota.Abstractions;
using Event = Microsoft.Graph.Models.Event;

namespace norlaLio.Services.Office365;

public class Office365SyncBaseAdapter
{
    protected readonly ILogger Logger;
    /// <summary>
    /// The logger and connector come in from derived adapters; the down adapter uses the connector
    /// to open its own Graph client.
    /// </summary>
    protected readonly IMicrosoftGraphConnector GraphConnector;

    public Office365SyncBaseAdapter(ILogger logger, IMicrosoftGraphConnector graphConnector)
    {
        Logger = logger;
        GraphConnector = graphConnector;
    }

    protected async Task<bool> EventExistsAsync(DtoTerminSyncUser user, DtoLocalSyncedAppointment appointment,
        GraphServiceClient graphClient)
    {
        Logger.LogTrace("{Method}({param1}, {param2}, {param3})", nameof(EventExistsAsync), user, appointment,
            graphClient);

        Logger.LogDebug("Suche Termin mit id '{appointment.RemoteId}'", appointment.RemoteId);
        // Passes on the stored remote id, so an appointment with an empty RemoteId gives false
        // without a Graph call.
        return await EventExistsAsync(user, appointment.RemoteId, graphClient);
    }

    protected async Task<bool> EventExistsAsync(DtoTerminSyncUser user, string? appointmentId,
        GraphServiceClient graphClient)
    {
        Logger.LogTrace("{Method}({param1}, {param2}, {param3})", nameof(EventExistsAsync), user, appointmentId,
            graphClient);

        Logger.LogDebug("Suche Termin mit id '{appointmentId}'", appointmentId);
        if (string.IsNullOrEmpty(appointmentId))
        {
            Logger.LogWarning("Termin hat keine ID! Überspringe Suche bei User {user}", user.BenutzerKuerzel);
            return false;
        }

        return await GetEventAsync(user, appointmentId, graphClient) != null;
    }

    public async Task<Event?> GetEventAsync(DtoTerminSyncUser user, string? appointmentId, GraphServiceClient graphClient)
    {
        Logger.LogTrace("{Method}({param1}, {param2}, {param3})", nameof(GetEventAsync), user, appointmentId, graphClient);
        if (string.IsNullOrEmpty(appointmentId))
        {
            Logger.LogWarning("Termin hat keine ID! Überspringe Suche bei User {user}", user.BenutzerKuerzel);
            return null;
        }

        try
        {
            // The mailbox is addressed by the user's e-mail address, and the id goes through
            // EventIdConverter before it is placed in the request path.
            var result = await graphClient.Users[user.eMailAddress]
                .Events[EventIdConverter.GetEscapedEventId(appointmentId)]
                .GetAsync();
            return result;
        }
        catch (ODataError o)
        {
            // A 404 becomes null; any other status code reaches the caller after logging.
            if (o.ResponseStatusCode == 404)
                return null;

            Logger.LogError(o, "Fehler bei der Suche nach einem Termin!");
            throw;
        }
    }
}

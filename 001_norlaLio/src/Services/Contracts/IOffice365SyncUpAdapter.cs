/*
 * Upload-side contract that pushes local appointment changes to a user's calendar through
 * Microsoft Graph. It creates single events, deletes events by id or in bulk, stores Alvedor
 * termin ids on remote events, and marks created events for later change firing. Several members
 * take the GraphServiceClient as an argument, so callers reuse one connected client.
 */
using norlaLio.Services.Dto;
using norlaLio.Services.Helper;
using Microsoft.Graph;
using System.Collections.Generic;
using System.Threading.Tasks;
using Event = Microsoft.Graph.Models.Event;

namespace norlaLio.Services.Contracts;

public interface IOffice365SyncUpAdapter
{
    /// <summary>
    /// Returns the created remote events together with the local items that were ignored during the
    /// upload.
    /// </summary>
    Task<(IList<DtoExtendetGraphEvent> remoteCreatedExtended, IList<DtoLocalSyncedAppointment> ignoredItems)>
        SyncLocalChangesUpAsync(
            DtoTerminSyncUser user,
            IEnumerable<DtoLocalAppointment> localChanges);

    /// <summary>
    /// The sync-down adapter arrives as an argument rather than as a dependency of this contract.
    /// </summary>
    Task<List<string>> DeleteAllEventsAsync(DtoTerminSyncUser user, IOffice365SyncDownAdapter syncDownAdapter,
        bool keepTeams);

    Task<DtoExtendetGraphEvent> CreateAppointmentAsync(DtoTerminSyncUser user, DtoLocalAppointment appointment,
        GraphServiceClient graphClient);

    Task<List<string>> DeleteEventsAsync(DtoTerminSyncUser user, List<string> eventIds, GraphServiceClient graphClient);

    /// <summary>
    /// The map key is a string and its value is the Alvedor termin id to store.
    /// </summary>
    Task SaveAlvedorTerminIdAsync(DtoTerminSyncUser user, Dictionary<string, int> createdAppointmentskwpTerminIdZuordnung);

    Task MarkEventsForLaterChangeFiringAsync(DtoTerminSyncUser user, List<DtoExtendetGraphEvent> remoteCreated);
}

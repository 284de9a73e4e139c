/*
 * Download-side contract that fetches a user's remote changes as extended events, or every event
 * since a time through a given Graph client.
 */
using norlaLio.Services.Dto;
using Microsoft.Graph;
using Microsoft.Graph.Models;

namespace norlaLio.Services.Contracts;

public interface IOffice365SyncDownAdapter
{
    Task<IList<DtoExtendetGraphEvent>> GetRemoteChangesAsync(DtoTerminSyncUser user);
    Task<List<Event>> GetAllEventsAsync(DtoTerminSyncUser user, GraphServiceClient graphClient, DateTimeOffset since);
}

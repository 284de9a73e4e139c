/*
 * Contract for reading an Alvedor termin id from a Microsoft Graph event. It exposes id and
 * query-filter strings for the current property and for the migrated property. The load call
 * returns a found flag separately from the id, and that id may still be null.
 */
using System.Threading.Tasks;
using Microsoft.Graph;
using Microsoft.Graph.Models;

namespace norlaLio.Services.Contracts;

public interface IAlvedorTerminSingleValueExtendedPropertyService
{
    string IdString { get; }
    string QueryFilterString { get; }

    string MigrateIdString { get; }
    string MigrateQueryFilterString { get; }

    int? ExtractAlvedorTerminId(Event remoteEvent);

    Task<(bool terminIdFoundOnServer, int? remoteAlvedorTerminId)> LoadAlvedorTerminIdAsync(string email, string uid,
        GraphServiceClient graphClient);
}

using norlaLio.Models.Context.Contracts;
using norlaLio.Services.Dto;

namespace norlaLio.Services.Contracts;

public interface ILocalAppointmentUpdateService
{
    /// <summary>
    /// Besides restore stamps, returns a map from a string key to an Alvedor termin id.
    /// </summary>
    Task<(List<DtoLocalSyncedAppointmentToRestoreRemote> idsToStampForRestore, Dictionary<string, int> alvedorTerminIdZuordnung)> UpdateEventsAsync(
        DtoTerminSyncUser user,
        IList<DtoExtendetGraphEvent> events);
}

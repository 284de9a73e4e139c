/*
 * Local appointment contract: it loads a sync user's changed appointments, and it stores the
 * events synced to the remote side together with the items that were ignored.
 */
using norlaLio.Models.Context.Contracts;
using norlaLio.Services.Dto;

namespace norlaLio.Services.Contracts;

public interface ILocalAppointmentService
{
    Task<IList<DtoLocalAppointment>> LoadChangesAsync(DtoTerminSyncUser user);

    Task SaveSyncedEventsAsync(DtoTerminSyncUser user, IList<DtoExtendetGraphEvent> syncedEvents,
        IList<DtoLocalSyncedAppointment> ignoredItems, bool overrideSyncDateToMinDate = false);
    
}

/*
 * Contract that loads termin sync users and updates a user's delta link.
 */
using norlaLio.Services.Dto;

namespace norlaLio.Services.Contracts
{
    public interface ISyncUserService
    {
        Task<IEnumerable<DtoTerminSyncUser>> LoadTerminSyncUsersAsync();
        Task UpdateDeltaLinkAsync(DtoTerminSyncUser user);
    }
}

/*
 * Contract for resetting a sync user's delta links; the invalid-link reset returns a bool.
 */
using norlaLio.Services.Dto;

namespace norlaLio.Services.Contracts;

public interface IDeltalinkService
{
    Task<bool> ResetInvalidDeltalinksAsync(DtoTerminSyncUser user);
    Task TryResetDeltalinkAsync(DtoTerminSyncUser user);
}

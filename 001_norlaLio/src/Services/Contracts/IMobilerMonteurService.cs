/*
 * Contract for MobilerMonteur termine. It patches a sequence of local appointments and maps a
 * sequence of int ids to another int sequence, both asynchronously.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using norlaLio.Services.Dto;

namespace norlaLio.Services.Contracts
{
    public interface IMobilerMonteurService
    {
        Task<IEnumerable<DtoLocalAppointment>> PatchMobilerMonteurTermineAsync(IEnumerable<DtoLocalAppointment> appointments);
        Task<IEnumerable<int>> LoadMobilerMonteurTermineAsync(IEnumerable<int> entities);
    }
}

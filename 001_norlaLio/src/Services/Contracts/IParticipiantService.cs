/*
 * Contract that tries to patch the participants of the given local appointments.
 */
using norlaLio.Services.Dto;

namespace norlaLio.Services.Contracts;

public interface IParticipiantService
{
    Task TryPatchParticipiantsAsync(IEnumerable<DtoLocalAppointment> localAppointments);
}

/*
 * Contract over the local appointment store. It counts a sync user's appointments and loads the
 * latest ones, either by an optional count or since a timestamp. It checks remote events with and
 * without an Alvedor termin id. It also lists strings for appointments that were synced by an
 * older service and have since been removed from MontStrg.
 */
using norlaLio.Config.Contracts;
using norlaLio.Services.Dto;
using norlaLio.Services.LocalDbServices.Appointmentservices;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace norlaLio.Services.Contracts
{
    public interface ILocalDeprecatedAppointmentService
    {
        Task<int> CountAppointmentsAsync(DtoTerminSyncUser user);

        Task<IList<DtoEventMitAlvedorTerminid>>
            LoadLatestAppointmentsAsync(DtoTerminSyncUser user, int? count = null);

        /// <summary>
        /// This overload selects appointments by a since timestamp instead of a count.
        /// </summary>
        Task<IList<DtoEventMitAlvedorTerminid>>
            LoadLatestAppointmentsAsync(DtoTerminSyncUser user, DateTimeOffset since);

        /// <summary>
        /// The third list holds events that have no Alvedor termin id but do carry some id.
        /// </summary>
        Task<(IList<DtoExtendetGraphEvent> events, IList<string> consumed, List<DtoExtendetGraphEvent> ohneAlvedorTerminIdButId)>
            CheckAppointmentsOhneAlvedorTerminIdAsync(DtoTerminSyncUser user,
                List<DtoExtendetGraphEvent> ohneAlvedorTerminId);

        /// <summary>
        /// Counterpart of the check for events without an id. It handles events that already carry
        /// an Alvedor termin id and returns an unnamed pair of events and strings.
        /// </summary>
        Task<(IList<DtoExtendetGraphEvent>, IList<string>)> CheckAppointmentsMitAlvedorTerminIdAsync(
            DtoTerminSyncUser user, List<DtoExtendetGraphEvent> mitAlvedorTerminId);

        Task<List<string>> LoadWithOldServiceSyncedAppointmentsFromMontrSrgRemovedAsync(DtoTerminSyncUser user,
            DateTimeOffset since);

    }
}

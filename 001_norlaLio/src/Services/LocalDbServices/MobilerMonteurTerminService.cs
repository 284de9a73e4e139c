/*
 * Flags the appointments that belong to the mobile fitter, using the journal context. The patch
 * method lists the incoming appointments and asks the load method which of their ids have journal
 * rows with status 41 and at least one mobile log. It then sets the flag on the matching list
 * items and returns that list.
 */
using norlaLio.Models.Context.Contracts;
using norlaLio.Models.Entities;
using norlaLio.Services.Contracts;
using norlaLio.Services.Dto;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace norlaLio.Services.LocalDbServices {
    public class MobilerMonteurTerminService : IMobilerMonteurService {
        private readonly ILogger<MobilerMonteurTerminService> _logger;
        private readonly IMontageauftragsJournalContext _ctx;

        public MobilerMonteurTerminService(ILogger<MobilerMonteurTerminService> logger,
            IMontageauftragsJournalContext ctx) {
            _logger = logger;
            _ctx = ctx;
        }

        public async Task<IEnumerable<DtoLocalAppointment>> PatchMobilerMonteurTermineAsync(IEnumerable<DtoLocalAppointment> appointments) {
            _logger.LogTrace("{Method}({Param1})", nameof(PatchMobilerMonteurTermineAsync), appointments);
            
            // Materialized once so the objects flagged below are the ones returned.
            var apps = appointments.ToList();
            var mobMontTermine = await LoadMobilerMonteurTermineAsync(apps.Select(x => x.TerminId));

            foreach (var mobMontTermin in mobMontTermine) {
                // Only the first appointment with a given id gets flagged; later duplicates in the
                // input keep their incoming value.
                var termin = apps.FirstOrDefault(x => x.TerminId == mobMontTermin);
                if (termin != null) {
                    termin.IsMobilerMonteurTermin = true;
                    _logger.LogDebug("Termin {t}, {b} ist beim Mobilen Monteur.", termin.TerminId, termin.Betreff);
                }
            }

            return apps;
        }

        public async Task<IEnumerable<int>> LoadMobilerMonteurTermineAsync(IEnumerable<int> terminIds) {
            _logger.LogTrace("{Method}({Param1})", nameof(LoadMobilerMonteurTermineAsync), terminIds);
            
            // An id is returned once per matching journal row, so it can repeat.
            return await _ctx.Montjourn
                .Where(m => m.TerminId != null && terminIds.Contains(m.TerminId.Value))
                .Where(m => m.Status == 41 /* m40=Termin; m41=Mobiler Monteur */)
                .Where(m => m.MobLogs.Any())
                .Select(x => x.TerminId!.Value)
                .ToListAsync();
        }
    }
}

/*
 * Makes sure the tenant-related basic-data switch Office365SyncTermine holds '1' for the
 * configured tenant. WriteGrunddatenAsync looks the entry up through LoadGrunddatenAsync, then
 * either adds a new row or updates the found one. It saves only when something was added or
 * changed. Because the lookup is untracked, the update path must attach the entity again with
 * Update.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using norlaLio.Config.Contracts;
using norlaLio.Models.Context.Contracts;
using norlaLio.Models.Entities;
using norlaLio.Services.Contracts;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace norlaLio.Services.LocalDbServices
{
    public class GrunddatenService : IGrunddatenService
    {
        private readonly ILogger<GrunddatenService> _logger;
        private readonly IGrunddatenContext _ctx;
        private readonly IIxviLinConfiguration _ixviLinConfiguration;

        private const string DienstAktivGrunddantenschalter = "Office365SyncTermine";

        public GrunddatenService(IGrunddatenContext ctx, ILogger<GrunddatenService> logger, IIxviLinConfiguration ixviLinConfiguration)
        {
            _ctx = ctx;
            _logger = logger;
            _ixviLinConfiguration = ixviLinConfiguration;
        }

        public async Task WriteDienstAktivGrunddantenschalterAsync()
        {
            _logger.LogTrace("{Method}()", nameof(WriteDienstAktivGrunddantenschalterAsync));

            await WriteGrunddatenAsync(_ixviLinConfiguration.Mandant, DienstAktivGrunddantenschalter, "1");
        }

        /// <summary>
        /// On insert the timestamp is set to local time. An update changes only the content and
        /// writes back the timestamp that was loaded.
        /// </summary>
        private async Task WriteGrunddatenAsync(string mandant, string grdnr, string inhalt)
        {
            _logger.LogTrace("{Method}({Mandant}, {Grdnr}, {Inhalt})", nameof(WriteGrunddatenAsync), mandant, grdnr, inhalt);

            var grunddatenWithId = await LoadGrunddatenAsync(mandant, grdnr);

            if (grunddatenWithId == default)
            {
                _logger.LogInformation("Erzeuge Grunddatenschalter");

                grunddatenWithId = new GrdFelde
                {
                    Typ = GrunddatenTyp.MandantBezogen,
                    Mandant = mandant,
                    GrdNummer = grdnr,
                    GrdInhalt = inhalt,
                    Zeitstempel = DateTime.Now
                };

                _ctx.GrdFelde.Add(grunddatenWithId);
            }
            else
            {
                var grunddaten = grunddatenWithId;
                // The comparison ignores case, so existing content that differs only in letter
                // case counts as equal and returns before any save.
                if (grunddaten.GrdInhalt.Equals(inhalt, StringComparison.CurrentCultureIgnoreCase))
                {
                    return;
                }

                grunddaten.GrdInhalt = inhalt;
                // Because the row was loaded without tracking, Update attaches it and marks every
                // property as modified, so all columns are written back, not just the content.
                _ctx.GrdFelde.Update(grunddaten);
            }

            await _ctx.SaveChangesAsync();
        }

        /// <summary>
        /// Returns null when no row matches; the returned entity is detached from the context.
        /// </summary>
        private async Task<GrdFelde?> LoadGrunddatenAsync(string mandant, string grdnr)
        {
            _logger.LogTrace("{Method}({Mandant}, {Grdnr})", nameof(LoadGrunddatenAsync), mandant, grdnr);

            // Rows with no tenant (null or empty) match any tenant. An empty tenant argument
            // matches every tenant row. The tenant's own row comes first; without one, the first
            // hit may belong to the shared or another tenant's row, and that row then gets
            // overwritten.
            return await _ctx.GrdFelde
                .Where(x => x.GrdNummer == grdnr && x.Typ == GrunddatenTyp.MandantBezogen &&
                            (string.IsNullOrEmpty(mandant) || x.Mandant == mandant || x.Mandant == null ||
                             x.Mandant == string.Empty))
                .OrderByDescending(x => x.Mandant == mandant)
                .AsNoTracking()
                .TagWith($"{nameof(LoadGrunddatenAsync)}")
                .FirstOrDefaultAsync();
        }
    }
}

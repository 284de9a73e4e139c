/*
 * Reads the company address key from the GLOBAL_FIRMA entry of the basic-data table, using an
 * untracked query that loads only the content column.
 */
using System.Linq;
using System.Threading.Tasks;
using norlaLio.Models.Context.Contracts;
using norlaLio.Services.Contracts;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace norlaLio.Services.LocalDbServices
{
    public class FirmenAdresseService : IFirmenAdresseService
    {
        private readonly ILogger<FirmenAdresseService> _logger;
        private readonly IGrunddatenContext _ctx;

        public FirmenAdresseService(IGrunddatenContext ctx, ILogger<FirmenAdresseService> logger)
        {
            _ctx = ctx;
            _logger = logger;
        }

        public async Task<string?> LoadFirmenAdressKuerzelAsync()
        {
            _logger.LogTrace("{Method}()", nameof(LoadFirmenAdressKuerzelAsync));

            var firmAdrInhalt = await _ctx.GrdFelde
                .Where(g => g.GrdNummer == "GLOBAL_FIRMA")
                .Select(g=> g.GrdInhalt)
                .TagWith($"{nameof(LoadFirmenAdressKuerzelAsync)}")
                .AsNoTracking()
                .FirstOrDefaultAsync();

            // A missing row and blank content both give null.
            if (string.IsNullOrWhiteSpace(firmAdrInhalt))
            {
                return null;
            }

            // Only the part before the first semicolon is kept: 'A1;B;C' gives 'A1', while ';B'
            // gives an empty string rather than null.
            return !firmAdrInhalt.Contains(";") ? firmAdrInhalt : firmAdrInhalt.Split(';')[0];
        }
    }
}

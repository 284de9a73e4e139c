/*
 * Loads one address or one contact person from the address context and returns it as a DTO, or
 * null. Each load method first rejects its sentinel input. It then builds a fresh AutoMapper
 * configuration through the injected factory, registers the shared contact map via MapKontakt, and
 * passes that configuration to ProjectTo so the query selects only mapped columns. The
 * configuration is rebuilt on every call and is never cached.
 */
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using norlaLio.Config.Contracts;
using norlaLio.Mapper;
using norlaLio.Mapper.Contracts;
using norlaLio.Models.Context;
using norlaLio.Models.Context.Contracts;
using norlaLio.Models.Entities;
using norlaLio.Services.Contracts;
using norlaLio.Services.Dto;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace norlaLio.Services.LocalDbServices
{
    public class AdresseService : IAdresseService
    {
        private readonly ILogger<AdresseService> _logger;
        private readonly IMapperConfigurationFactory _mapperConfigurationFactory;
        private readonly IAdressContext _ctx;

        public AdresseService(IAdressContext ctx, ILogger<AdresseService> logger, IMapperConfigurationFactory mapperConfigurationFactory)
        {
            _ctx = ctx;
            _logger = logger;
            _mapperConfigurationFactory = mapperConfigurationFactory;
        }

        /// <summary>
        /// Returns null without querying when the key is null, empty or whitespace. Otherwise it
        /// returns the first row whose AdrNrGes equals the key, or null when none matches. With no
        /// ordering, the database decides which of several rows sharing a key wins.
        /// </summary>
        public async Task<DtoAdresse?> LoadAdresseAsync(string adresskuerzel)
        {
            _logger.LogTrace("{Method}({param1})", nameof(LoadAdresseAsync), adresskuerzel);

            if (string.IsNullOrWhiteSpace(adresskuerzel))
            {
                return null;
            }

            var configurationProvider = _mapperConfigurationFactory.Create(cfg =>
            {
                // Place, postcode and country are flattened from the Ort navigation, so ProjectTo
                // turns them into a join instead of loading the related entity.
                cfg.CreateMap<AdrAdressen, DtoAdresse>()
                    .ForMember(a => a.Ort, opt => opt.MapFrom(b => b.Ort.Ort))
                    .ForMember(a => a.Postleitzahl, opt => opt.MapFrom(b => b.Ort.PLZ))
                    .ForMember(a => a.Land, opt => opt.MapFrom(b => b.Ort.Land));

                MapKontakt(cfg);
            });

            return await _ctx.AdrAdressen
                .Where(x => x.AdrNrGes == adresskuerzel)
                .ProjectTo<DtoAdresse>(configurationProvider)
                .TagWith($"{nameof(LoadAdresseAsync)}")
                .FirstOrDefaultAsync();
        }

        /// <summary>
        /// Registered in both configurations so any DtoKontakt inside a projected DTO can be
        /// translated; renames Kontakt to Kontaktwert and KontaktName to Kontaktbezeichnung.
        /// </summary>
        private static void MapKontakt(IMapperConfigurationExpression cfg)
        {
            cfg.CreateMap<AdrKontakte, DtoKontakt>()
                .ForMember(a => a.Kontaktwert, opt => opt.MapFrom(b => b.Kontakt))
                .ForMember(a => a.Kontaktbezeichnung, opt => opt.MapFrom(b => b.KontaktName));
        }

        public async Task< DtoAnsprechpartner?> LoadAnsprechpartnerAsync(int ansprechpartnerId)
        {
            _logger.LogTrace("{Method}({param1})", nameof(LoadAnsprechpartnerAsync), ansprechpartnerId);

            // Only -1 is treated as no contact person; 0 and other negative ids still run the
            // query and yield null when nothing matches.
            if (ansprechpartnerId == -1)
            {
                return null;
            }

            var configurationProvider = _mapperConfigurationFactory.Create(cfg =>
            {
                MapKontakt(cfg);

                cfg.CreateMap<AdrAnsprechpartner, DtoAnsprechpartner>()
                    .ForMember(a => a.Anrede, opt => opt.MapFrom(b => b.Anrede.Anrede));
            });

            return await _ctx.AdrAnsprechpartner
                .Where(x => x.AnsprechpartnerId == ansprechpartnerId)
                .ProjectTo<DtoAnsprechpartner>(configurationProvider)
                .TagWith($"{nameof(LoadAnsprechpartnerAsync)}")
                .FirstOrDefaultAsync();
        }
    }
}

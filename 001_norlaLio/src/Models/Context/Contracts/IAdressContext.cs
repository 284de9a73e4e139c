/*
 * EF Core context contract exposing the Adr entity DbSets; as an IContext it also carries saving,
 * transactional saving and Database access.
 */
using norlaLio.Models.Entities;
using Microsoft.EntityFrameworkCore;

namespace norlaLio.Models.Context.Contracts
{
    public interface IAdressContext : IContext
    {
        DbSet<AdrAdressen> AdrAdressen { get; set; }
        DbSet<AdrKontakte> AdrKontakte { get; set; }
        DbSet<AdrOrte> AdrOrte { get; set; }
        DbSet<AdrAnsprechpartner> AdrAnsprechpartner { get; set; }
        DbSet<AdrAnreden> AdrAnreden { get; set; }
    }
}

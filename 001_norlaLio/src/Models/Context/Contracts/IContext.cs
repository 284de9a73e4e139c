/*
 * Contracts for EF Core database contexts. IContext is the shared base: it adds saving,
 * transactional saving and DatabaseFacade access to IDisposable. Each derived interface exposes
 * the DbSets of one data area, such as Personal, Montageauftragsjournal, Termin, Grunddaten or
 * user data. Callers can depend on these narrow interfaces instead of a concrete context.
 */
using System;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace norlaLio.Models.Context.Contracts;

public interface IContext : IDisposable
{
    Task<int> SaveChangesAsync();
    Task SaveChangesInTransactionAsync(Func<Task>? action = null);
    /// <summary>
    /// DatabaseFacade is EF Core's handle for database-level work such as transactions and raw SQL.
    /// </summary>
    DatabaseFacade Database { get; }
}

public interface IPersonalContext : IContext
{
    DbSet<ralleMex.Models.Personal> Personals { get; set; }
}

public interface IMontageauftragsJournalContext : IContext
{
    DbSet<Entities.MontJourn> Montjourn { get; set; }
    DbSet<Entities.MontJournMobLog> MontJournMobLog { get; set; }
}

public interface ITerminContext : IContext
{
    DbSet<ralleMex.Models.MontStrg> MontStrgs { get; set; }
    DbSet<ralleMex.Models.MontStrgPer> MontStrgPers { get; set; }
    DbSet<ralleMex.Models.MontStrgTermine> MontStrgTermines { get; set; }
    DbSet<Entities.SyncTermine> SyncTermines { get; set; }
    DbSet<Entities.Office365SyncTermine> Office365SyncTermine { get; set; }

    /// <summary>
    /// Only ITerminContext among these interfaces declares this, so only termin callers can drop
    /// tracked entities through the contract.
    /// </summary>
    void ClearChangeTracker();
}

public interface IGrunddatenContext : IContext
{
    DbSet<Entities.GrdFelde> GrdFelde { get; set; }
    DbSet<Entities.ServiceLog> ServiceLog { get; set; }
}

public interface IUserContext : IContext
{
    DbSet<ralleMex.Models.LogBenutzer> LogBenutzers { get; set; }
    DbSet<ralleMex.Models.LogFirman> LogFirmen { get; set; }
    DbSet<ralleMex.Models.LogFirmenZugang> LogFirmenZugangs { get; set; }
    DbSet<ralleMex.Models.LogGrunddaten> LogGrunddatens { get; set; }
}

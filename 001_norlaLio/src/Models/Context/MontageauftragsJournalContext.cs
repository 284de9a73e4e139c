/*
 * Entity Framework Core context for the assembly journal and its log table, with saving and
 * transactions from AlvedorContextBase. MontJourn rows are keyed by MontJournId. Each
 * MontJournMobLog row points to one journal entry, and that entry reaches its log rows through
 * MobLogs.
 */
using norlaLio.Models.Context.Contracts;
using norlaLio.Models.Entities;
using Microsoft.EntityFrameworkCore;

namespace norlaLio.Models.Context;

/// <summary>
/// Montageauftragsjournal Datenbank
/// </summary>
public class MontageauftragsJournalContext : AlvedorContextBase<MontageauftragsJournalContext>, IMontageauftragsJournalContext
{
    /// <summary>
    /// Montagejournal
    /// </summary>
    public DbSet<MontJourn> Montjourn { get; set; }

    /// <summary>
    /// Montagejournal Logbuch
    /// </summary>
    public DbSet<MontJournMobLog> MontJournMobLog { get; set; }

    /// <summary>
    /// Konstruktor
    /// </summary>
    /// <param name="options">Prorgrammeinstellungen</param>
    public MontageauftragsJournalContext(DbContextOptions<MontageauftragsJournalContext> options)
        : base(options)
    {
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<MontJourn>(entity =>
        {
            entity.HasKey(e => e.MontJournId);
        });

        modelBuilder.Entity<MontJournMobLog>(entity =>
        {
            entity.HasKey(e => e.Id);

            // The property is MontJournId in code but FkMontJournId in the table. The relation
            // below reads it as the foreign key into MontJourn, and this fills MontJourn.MobLogs.
            entity.Property(e => e.MontJournId)
                .HasColumnName("FkMontJournId");
            entity.HasOne(d => d.MontJourn)
                .WithMany(p => p.MobLogs)
                .HasForeignKey(d => d.MontJournId);
        });
    }
}

/*
 * Maps the address tables for Entity Framework Core as five DbSets: addresses, contacts, places,
 * contact persons and salutations. Saving and transactions come from AlvedorContextBase.
 * OnModelCreating sets each key and maps OrtId, OrtPstfId, Kontakt1Id to Kontakt3Id and AnredeId
 * to the columns Ort, OrtPstf, Kontakt1 to Kontakt3 and Anrede. It also wires the navigations
 * between the entities.
 */
using norlaLio.Models.Context.Contracts;
using norlaLio.Models.Entities;
using Microsoft.EntityFrameworkCore;

namespace norlaLio.Models.Context;

/// <summary>
/// Adress Datenbank
/// </summary>
public class AdressContext : AlvedorContextBase<AdressContext>, IAdressContext
{
    /// <summary>
    /// Konstruktor
    /// </summary>
    /// <param name="options">Prorgrammeinstellungen</param>
    public AdressContext(DbContextOptions<AdressContext> options)
        : base(options)
    {
    }

    /// <summary>
    /// Adressen
    /// </summary>
    public DbSet<AdrAdressen> AdrAdressen { get; set; }

    /// <summary>
    /// Kontakte
    /// </summary>
    public DbSet<AdrKontakte> AdrKontakte { get; set; }

    /// <summary>
    /// Orte
    /// </summary>
    public DbSet<AdrOrte> AdrOrte { get; set; }

    /// <summary>
    /// Ansprechpartner
    /// </summary>
    public DbSet<AdrAnsprechpartner> AdrAnsprechpartner { get; set; }

    /// <summary>
    /// Anreden
    /// </summary>
    public DbSet<AdrAnreden> AdrAnreden { get; set; }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<AdrAdressen>(entity =>
        {
            // AdrNrGes is the address key, and AdrKontakte and AdrAnsprechpartner point at it
            // through their own AdrNrGes.
            entity.HasKey(e => e.AdrNrGes);

            entity.Property(d => d.OrtId)
                .HasColumnName("Ort");
            // Only this reference fills AdrOrte.Adressen; the postbox place in OrtPstf uses
            // WithMany() with no inverse collection.
            entity.HasOne(d => d.Ort)
                .WithMany(a => a.Adressen)
                .HasForeignKey(p => p.OrtId);

            entity.Property(d => d.OrtPstfId)
                .HasColumnName("OrtPstf");
            entity.HasOne(d => d.OrtPstf)
                .WithMany()
                .HasForeignKey(p => p.OrtPstfId);

            entity.Property(d => d.Kontakt1Id)
                .HasColumnName("Kontakt1");
            // Kontakt1 to Kontakt3 are three separate references to single AdrKontakte rows, and
            // none of them has an inverse navigation.
            entity.HasOne(d => d.Kontakt1)
                .WithMany()
                .HasForeignKey(k => k.Kontakt1Id);

            entity.Property(d => d.Kontakt2Id)
                .HasColumnName("Kontakt2");
            entity.HasOne(d => d.Kontakt2)
                .WithMany()
                .HasForeignKey(k => k.Kontakt2Id);            

            entity.Property(d => d.Kontakt3Id)
                .HasColumnName("Kontakt3");
            entity.HasOne(d => d.Kontakt3)
                .WithMany()
                .HasForeignKey(k => k.Kontakt3Id);       

            // Kontakte holds the contacts whose AdrNrGes equals this address key; the AdrKontakte
            // block below configures the same foreign key with its Adresse navigation.
            entity.HasMany(d => d.Kontakte)
                .WithOne()
                .HasForeignKey(k => k.AdrNrGes);     
        });

        modelBuilder.Entity<AdrOrte>(entity =>
        {
            entity.HasKey(e => e.OrtId);
        });

        modelBuilder.Entity<AdrAnsprechpartner>(entity =>
        {
            entity.HasKey(e => e.AnsprechpartnerId);

            entity.HasOne(d => d.Adresse)
                .WithMany(p => p.Ansprechpartner)
                .HasForeignKey(d => d.AdrNrGes);

            // A contact can belong to a contact person through AnsprechpartnerId, besides its
            // address link through AdrNrGes.
            entity.HasMany(s => s.Kontakte)
                .WithOne()
                .HasForeignKey(p => p.AnsprechpartnerId);

            entity.Property(d => d.AnredeId)
                .HasColumnName("Anrede");
            entity.HasOne(d => d.Anrede)
                .WithMany()
                .HasForeignKey(p => p.AnredeId);
        });

        modelBuilder.Entity<AdrKontakte>(entity =>
        {
            entity.HasKey(e => e.KontaktId);

            entity.HasOne(d => d.Adresse)
                .WithMany(p => p.Kontakte)
                .HasForeignKey(d => d.AdrNrGes);

            // Stores AnsprechpartnerId, the foreign key behind AdrAnsprechpartner.Kontakte, in an
            // int column.
            entity.Property(k => k.AnsprechpartnerId)
                .HasColumnType("int");
        });

        modelBuilder.Entity<AdrAnreden>(entity =>
        {
            entity.HasKey(e => e.AnredeId);
        });
    }
}

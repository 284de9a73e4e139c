/*
 * EF Core context that exposes the Personal table and passes its options through to
 * AlvedorContextBase. OnModelCreating maps Personal onto the existing schema. It names the key
 * constraint and marks the key non-clustered, declares three triggers, and sets the column names
 * that differ in case or spelling, the SQL types, the maximum lengths and the database defaults.
 */
using norlaLio.Models.Context;
using norlaLio.Models.Context.Contracts;
using Microsoft.EntityFrameworkCore;

namespace ralleMex.Models;

/// <summary>
/// Implements IPersonalContext, so consumers can depend on the interface rather than on this type.
/// </summary>
public class PersonalContext : AlvedorContextBase<PersonalContext>, IPersonalContext
{

    public PersonalContext(DbContextOptions<PersonalContext> options)
        : base(options)
    {
    }

    /// <summary>
    /// Entry point for querying and saving Personal rows. A key lookup uses PersonalNr.
    /// </summary>
    public virtual DbSet<Personal> Personals { get; set; }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Personal>(entity =>
        {
            // HasName and IsClustered only shape the schema that EF generates, such as migrations.
            // They do not change queries.
            entity.HasKey(e => e.PersonalNr)
                .HasName("aaaaaPersonal_PK")
                .IsClustered(false);

            // Declaring the triggers makes EF Core on SQL Server save changes without an OUTPUT
            // clause, which a table with triggers would reject. Removing these declarations can
            // make inserts and updates fail.
            entity.ToTable("Personal", tb =>
                {
                    tb.HasTrigger("Personal_DTrig");
                    tb.HasTrigger("Personal_DTrigMonteurGruppePersonal_1");
                    tb.HasTrigger("Personal_UTrig");
                });

            // A database default makes EF leave the column out of an INSERT when the property is
            // null. For example, a new Personal with Abteilung null is stored with 0, and EF
            // cannot write an explicit null for it.
            entity.Property(e => e.Abteilung).HasDefaultValue(0);
            entity.Property(e => e.AdrKuerzel).HasMaxLength(24);
            entity.Property(e => e.Anstellung).HasColumnType("datetime");
            entity.Property(e => e.ArbZeitGruppe).HasMaxLength(20);
            entity.Property(e => e.Austritt).HasColumnType("datetime");
            // HasColumnName is needed wherever the column name differs from the property name,
            // here BenutzerID against BenutzerId. Without it, EF would query a column that does
            // not exist.
            entity.Property(e => e.BenutzerId)
                .HasMaxLength(8)
                .HasColumnName("BenutzerID");
            entity.Property(e => e.BlueZone).HasDefaultValue((short)0);
            entity.Property(e => e.BlueZoneStartAdresse).HasDefaultValue((short)0);
            // smalldatetime stores values to the minute only, so seconds written here are rounded
            // by the database.
            entity.Property(e => e.DatumAenderung).HasColumnType("smalldatetime");
            entity.Property(e => e.DatumErfasst).HasColumnType("smalldatetime");
            entity.Property(e => e.Email).HasMaxLength(255);
            entity.Property(e => e.FkRegelarbeitszeit).HasColumnName("fkRegelarbeitszeit");
            entity.Property(e => e.Geburtstag).HasColumnType("datetime");
            // The money column type fixes the SQL type of the decimal parameter. The default 0m
            // fills the column on insert when the value is null.
            entity.Property(e => e.GesStundensatz)
                .HasDefaultValue(0m)
                .HasColumnType("money");
            entity.Property(e => e.Insgemeinkosten).HasDefaultValue(0.0);
            entity.Property(e => e.LohnGruppe).HasMaxLength(10);
            entity.Property(e => e.MobDeviceId)
                .HasMaxLength(30)
                .HasColumnName("mobDeviceID");
            entity.Property(e => e.MobMonteurLager).HasMaxLength(50);
            entity.Property(e => e.Name).HasMaxLength(50);
            entity.Property(e => e.NullOk)
                .HasDefaultValue((short)0)
                .HasColumnName("NullOK");
            entity.Property(e => e.Ort).HasMaxLength(50);
            entity.Property(e => e.PersArtikelNr).HasMaxLength(44);
            entity.Property(e => e.PersBemerkung1).HasMaxLength(30);
            entity.Property(e => e.PersBemerkung2).HasMaxLength(30);
            entity.Property(e => e.PersBemerkung3).HasMaxLength(30);
            entity.Property(e => e.PersBemerkung4).HasMaxLength(30);
            entity.Property(e => e.PersBemerkung5).HasMaxLength(30);
            entity.Property(e => e.PersSozVersNr).HasMaxLength(30);
            entity.Property(e => e.Plz).HasMaxLength(10);
            entity.Property(e => e.SortIdx)
                .HasMaxLength(10)
                .HasColumnName("SortIDX");
            entity.Property(e => e.StammKst).HasColumnName("StammKST");
            entity.Property(e => e.StammLohnartId).HasColumnName("StammLohnartID");
            // Null on insert yields 1.0 instead of 0, unlike the other numeric defaults.
            entity.Property(e => e.StdKorrFaktor).HasDefaultValue(1.0);
            entity.Property(e => e.Strasse).HasMaxLength(50);
            entity.Property(e => e.Stundensatz)
                .HasDefaultValue(0m)
                .HasColumnType("money");
            entity.Property(e => e.Telefon).HasMaxLength(30);
            // IsFixedLength with HasMaxLength(8) maps the byte array to binary(8) rather than a
            // variable-length column.
            entity.Property(e => e.UpsizeTs)
                .HasMaxLength(8)
                .IsFixedLength()
                .HasColumnName("upsize_ts");
            entity.Property(e => e.UserAenderung).HasMaxLength(8);
            entity.Property(e => e.UserErfasst).HasMaxLength(8);
        });
    }
}

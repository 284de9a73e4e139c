/*
 * Entity Framework Core context that maps four tables: users, firms, a link table assigning users
 * to firms, and a basic data table keyed by GrdFeld. OnModelCreating fixes the table and column
 * names, string lengths, required fields, keys, unique indexes and foreign key constraint names,
 * so the model lines up name for name with the database schema. Any name or length changed here
 * must also match the database, or queries and saves against it will fail.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using norlaLio.Models.Context.Contracts;
using ralleMex.Models;

namespace norlaLio.Models.Context;

public class UserContext : AlvedorContextBase<UserContext>, IUserContext
{
    public UserContext(DbContextOptions<UserContext> options)
        : base(options)
    {
    }

    public virtual DbSet<LogBenutzer> LogBenutzers { get; set; }

    public virtual DbSet<LogFirman> LogFirmen { get; set; }

    public virtual DbSet<LogFirmenZugang> LogFirmenZugangs { get; set; }

    public virtual DbSet<LogGrunddaten> LogGrunddatens { get; set; }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<LogBenutzer>(entity =>
        {
            entity.ToTable("logBenutzer");

            // This unique index makes the database reject a second user with the same
            // Anmeldekuerzel on save. The field is required and at most 10 characters long.
            entity.HasIndex(e => e.Anmeldekuerzel, "IX_logBenutzer").IsUnique();

            entity.Property(e => e.Id).HasColumnName("id");
            entity.Property(e => e.Anmeldekuerzel)
                .IsRequired()
                .HasMaxLength(10);
            entity.Property(e => e.Nachname).HasMaxLength(50);
            entity.Property(e => e.SyncEmailAdresse)
                .HasMaxLength(50)
                .HasColumnName("syncEmailAdresse");
            entity.Property(e => e.UseSync).HasColumnName("useSync");
            entity.Property(e => e.Vorname).HasMaxLength(50);
        });

        modelBuilder.Entity<LogFirman>(entity =>
        {
            // FirmenId must be declared as the key because it does not fit EF's Id or
            // type-name-plus-Id convention.
            entity.HasKey(e => e.FirmenId);

            entity.ToTable("logFirmen");

            // Firm abbreviations must be unique, required and at most five characters long.
            entity.HasIndex(e => e.FirmenKuerzel, "IX_logFirmen").IsUnique();

            entity.Property(e => e.FirmenId).HasColumnName("firmenID");
            entity.Property(e => e.FirmenBezeichnung)
                .HasMaxLength(50)
                .HasColumnName("firmenBezeichnung");
            entity.Property(e => e.FirmenKuerzel)
                .IsRequired()
                .HasMaxLength(5)
                .HasColumnName("firmenKuerzel");
        });

        modelBuilder.Entity<LogFirmenZugang>(entity =>
        {
            entity.ToTable("logFirmenZugang");

            entity.Property(e => e.Id).HasColumnName("ID");
            entity.Property(e => e.BenutzerId).HasColumnName("BenutzerID");
            entity.Property(e => e.FirmenId).HasColumnName("FirmenID");

            // Each access row points to one user and one firm. Together with the LogFirmenZugangs
            // collections on both sides, this table links users and firms many-to-many.
            entity.HasOne(d => d.Benutzer).WithMany(p => p.LogFirmenZugangs)
                .HasForeignKey(d => d.BenutzerId)
                .HasConstraintName("FK_logFirmenZugang_logBenutzer");

            entity.HasOne(d => d.Firmen).WithMany(p => p.LogFirmenZugangs)
                .HasForeignKey(d => d.FirmenId)
                .HasConstraintName("FK_logFirmenZugang_logFirmen");
        });

        modelBuilder.Entity<LogGrunddaten>(entity =>
        {
            // GrdFeld is a string of at most 30 characters and serves as the primary key, so each
            // field name can appear only once.
            entity.HasKey(e => e.GrdFeld);

            entity.ToTable("logGrunddaten");

            entity.Property(e => e.GrdFeld).HasMaxLength(30);
        });
    }
}

/*
 * Maps appointment tables of a SQL Server database to EF Core entities and exposes them as DbSets
 * for queries and saves. OnModelCreating sets table and column names, lengths, defaults, indexes,
 * keys and triggers. It also links the entities: a MontStrgTermine row owns MontStrgPer rows
 * through FkTerminId, and Office365SyncTermine rows hang off a MontStrgPer through a composite
 * alternate key. ClearChangeTracker lets a caller drop every tracked entity so the same context
 * can be reused without carrying pending changes forward.
 */
using ralleMex.Models;
using norlaLio.Models.Context.Contracts;
using Microsoft.EntityFrameworkCore;
using norlaLio.Models.Entities;

namespace norlaLio.Models.Context
{
    public class TerminContext : AlvedorContextBase<TerminContext>, ITerminContext
    {
        /// <summary>
        /// The typed options tie connection and provider settings to this context and are handed on
        /// unchanged to AlvedorContextBase.
        /// </summary>
        public TerminContext(DbContextOptions<TerminContext> options) : base(options)
        { }

        /// <summary>
        /// The DbSets are virtual, so a derived type such as a test double can override them.
        /// </summary>
        public virtual DbSet<MontStrg> MontStrgs { get; set; }

        public virtual DbSet<MontStrgPer> MontStrgPers { get; set; }

        public virtual DbSet<MontStrgTermine> MontStrgTermines { get; set; }

        public virtual DbSet<SyncTermine> SyncTermines { get; set; }

        public virtual DbSet<Office365SyncTermine> Office365SyncTermine { get; set; }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<MontStrg>(entity =>
            {
                // The primary key constraint gets a fixed name and is declared nonclustered, which
                // only matters when EF Core creates or migrates the schema.
                entity.HasKey(e => e.TerminId).HasName("aaaaaMontStrg_PK").IsClustered(false);

                entity.ToTable("MontStrg");

                // The second argument of each HasIndex call is used as the database name of that
                // index.
                entity.HasIndex(e => e.Adresse, "Adresse");

                entity.HasIndex(e => e.Art, "Art");

                entity.HasIndex(e => e.PersNr, "PersNr");

                entity.HasIndex(e => e.Status, "Status");

                entity.HasIndex(e => e.TerminArt, "TerminArt");

                entity.HasIndex(e => e.Wvdatum, "TerminBis");

                entity.HasIndex(e => e.TerminDauertermin, "TerminDauertermin");

                entity.HasIndex(e => e.Typ, "Typ");

                entity.HasIndex(e => e.TypNr, "TypNr");

                // HasMaxLength and HasColumnType shape the column types. EF Core does not check
                // lengths itself, so an over-long string is rejected by the database when changes
                // are saved.
                entity.Property(e => e.TerminId).HasColumnName("TerminID");
                entity.Property(e => e.Adresse).HasMaxLength(24);
                entity.Property(e => e.Art).HasMaxLength(1);
                entity.Property(e => e.Kurzbezeichnung).HasMaxLength(255);
                entity.Property(e => e.PersNr).HasMaxLength(15);
                // EF Core leaves a property out of the INSERT when it holds its CLR default, and
                // the database default then applies. Here both defaults are false or 0, so the
                // stored value matches either way.
                entity.Property(e => e.Relation).HasDefaultValue(false);
                entity.Property(e => e.Status).HasMaxLength(1);
                entity.Property(e => e.TerminArt).HasMaxLength(1);
                entity.Property(e => e.TerminBis).HasColumnType("datetime");
                entity.Property(e => e.TerminDauertermin).HasMaxLength(4);
                entity.Property(e => e.TerminVon).HasColumnType("datetime");
                entity.Property(e => e.Typ).HasMaxLength(1);
                entity.Property(e => e.TypNr).HasMaxLength(50);
                // A fixed length of 8 means the column holds exactly eight bytes or characters,
                // padded if shorter.
                entity.Property(e => e.UpsizeTs)
                    .HasMaxLength(8)
                    .IsFixedLength()
                    .HasColumnName("upsize_ts");
                entity.Property(e => e.WartMk)
                    .HasDefaultValue((short)0)
                    .HasColumnName("WartMK");
                entity.Property(e => e.WartTerminNr).HasMaxLength(20);
                entity.Property(e => e.Wv)
                    .HasDefaultValue(false)
                    .HasColumnName("WV");
                entity.Property(e => e.Wvdatum)
                    .HasColumnType("datetime")
                    .HasColumnName("WVDatum");
            });

            modelBuilder.Entity<MontStrgPer>(entity =>
            {
                entity.HasKey(e => e.Id);

                // Only the trigger setup is given, so the table keeps its conventional name.
                // Declaring triggers makes EF Core avoid the OUTPUT clause on save, which SQL
                // Server refuses on tables that have triggers.
                entity.ToTable(tb =>
                    {
                        tb.HasTrigger("MontstrgPers_ITrig");
                        tb.HasTrigger("offline_MontStrgPers_Delete");
                    });

                entity.Property(e => e.Id).HasColumnName("ID");
                entity.Property(e => e.FkTerminId).HasColumnName("fkTerminID");
                entity.Property(e => e.PersNr).HasMaxLength(30);

                // Office365SyncTermine rows point at MontStrgPer through the pair
                // (AlvedorTerminId, Benutzer) and not through ID. EF Core therefore treats
                // (FkTerminId, PersNr) as an alternate key, so each person may appear at most once
                // per appointment. Benutzer must also hold values that fit PersNr's 30 characters.
                entity.HasMany(d => d.Office365SyncTermine).WithOne(p => p.MontStrgPer)
                .HasForeignKey(s => new { s.AlvedorTerminId, s.Benutzer })
                .HasPrincipalKey(p => new { p.FkTerminId, p.PersNr });
            });

            modelBuilder.Entity<MontStrgTermine>(entity =>
            {
                entity.HasKey(e => e.TerminId);

                // The database generates TerminId on insert, and EF Core reads the new value back
                // into the entity after SaveChanges.
                entity.Property(e => e.TerminId).ValueGeneratedOnAdd();

                entity.ToTable("MontStrgTermine", tb =>
                    {
                        tb.HasTrigger("MontStrgTermine_DTrigger");
                        tb.HasTrigger("offline_MontStrgTermine_Delete");
                    });

                // Each MontStrgPer row points at its appointment through FkTerminId, and its
                // Termin navigation is filled from that value.
                entity.HasMany(d => d.MontStrgPers).WithOne(p => p.Termin)
                    .HasForeignKey(d => d.FkTerminId);

                // TerminTypConverter turns the Typ enum into the stored value, which the length at
                // the Typ setup limits to one character.
                entity.Property(e => e.Typ).HasConversion(new TerminTypConverter());

                entity.Property(e => e.TerminId).HasColumnName("TerminID");
                entity.Property(e => e.Adresse).HasMaxLength(24);
                // If Anlagenart is a non-nullable short, a value of 0 counts as unset and is
                // omitted, so the row is stored with 2. FarbkennzeichnungIconIndex behaves the
                // same way and stores -1.
                entity.Property(e => e.Anlagenart).HasDefaultValue((short)2);
                entity.Property(e => e.Art).HasMaxLength(1);
                entity.Property(e => e.AusSerieEntfernt).HasColumnName("ausSerieEntfernt");
                entity.Property(e => e.Bstatus).HasColumnName("BStatus");
                entity.Property(e => e.Btyp).HasColumnName("BTyp");
                entity.Property(e => e.Createdate).HasColumnType("datetime");
                entity.Property(e => e.Createuser).HasMaxLength(8);
                entity.Property(e => e.Editdate).HasColumnType("datetime");
                entity.Property(e => e.Edituser).HasMaxLength(8);
                entity.Property(e => e.FarbkennzeichnungBeschreibung).HasMaxLength(255);
                entity.Property(e => e.FarbkennzeichnungIconIndex).HasDefaultValue((short)-1);
                entity.Property(e => e.FkAnsprechpartnerId).HasColumnName("fkAnsprechpartnerID");
                entity.Property(e => e.FolgeTermin).HasDefaultValue((short)0);
                entity.Property(e => e.FremdTermin).HasDefaultValue(false);
                entity.Property(e => e.Idserie).HasColumnName("IDSerie");
                entity.Property(e => e.KundenTerminErinnerungAktiv).HasDefaultValue(false);
                entity.Property(e => e.KundenTerminErinnerungArt).HasDefaultValue((short)0);
                // smalldatetime keeps only whole minutes, so seconds are lost on save, unlike the
                // datetime columns around it.
                entity.Property(e => e.KundenTerminErinnerungDatum).HasColumnType("smalldatetime");
                entity.Property(e => e.KundenTerminErinnerungEmpfaenger).HasMaxLength(255);
                entity.Property(e => e.KundenTerminErinnerungErfolgreichVersendet).HasMaxLength(255);
                entity.Property(e => e.Kurzbezeichnung).HasMaxLength(255);
                entity.Property(e => e.Raz)
                    .HasDefaultValue(0)
                    .HasColumnName("RAZ");
                entity.Property(e => e.Status).HasMaxLength(1);
                entity.Property(e => e.SyncDate).HasColumnType("datetime");
                entity.Property(e => e.SyncItemId)
                    .HasMaxLength(255)
                    .HasColumnName("syncItemID");
                entity.Property(e => e.TerminArt).HasMaxLength(1);
                entity.Property(e => e.TerminBis).HasColumnType("datetime");
                entity.Property(e => e.TerminDauertermin).HasMaxLength(4);
                entity.Property(e => e.TerminSerieId).HasColumnName("TerminSerieID");
                entity.Property(e => e.TerminVon).HasColumnType("datetime");
                // Typ may not be null. When it holds its enum default, EF Core omits it and the
                // database default built from TerminTyp.Sonstige is used.
                entity.Property(e => e.Typ).IsRequired(true)
                    .HasDefaultValue(norlaLio.Models.Enum.TerminTyp.Sonstige).HasMaxLength(1);
                entity.Property(e => e.TypNr).HasMaxLength(50);
                entity.Property(e => e.WartMk).HasColumnName("WartMK");
                entity.Property(e => e.WartTerminNr).HasMaxLength(20);
                entity.Property(e => e.Weiterverarbeitet)
                    .HasDefaultValue((short)0)
                    .HasColumnName("weiterverarbeitet");
                entity.Property(e => e.Wv).HasColumnName("WV");
                entity.Property(e => e.Wvdatum)
                    .HasColumnType("datetime")
                    .HasColumnName("WVDatum");
            });

            // SyncTermine has no relationships configured here and is read and written on its own.
            modelBuilder.Entity<SyncTermine>(entity =>
            {
                entity.ToTable("syncTermine");

                entity.HasKey(e => e.Id);

                entity.Property(e => e.SyncDate).HasColumnType("datetime");
                // The case-sensitive collation makes the database treat IDs that differ only in
                // case, such as "abC" and "ABC", as different values in comparisons and lookups.
                entity.Property(e => e.SyncItemId)
                    .UseCollation("Latin1_General_CS_AS");
                entity.Property(e => e.SyncExtendedId)
                .UseCollation("Latin1_General_CS_AS");
                entity.Property(e => e.SyncTerminId)
                .UseCollation("Latin1_General_CS_AS");
            });

            modelBuilder.Entity<Office365SyncTermine>(entity =>
            {
                // Office365SyncTermine is also the dependent side of the composite relationship
                // set up in the MontStrgPer block.
                entity.ToTable("office365SyncTermine");

                entity.HasKey(e => e.Id);

                // The two flags keep property names that differ from their column names, so
                // queries must use the property names.
                entity.Property(e => e.IsOnlineMeeting).HasColumnName("OnLineMeeting");
                entity.Property(e => e.IsRemoteManagedMeeting).HasColumnName("RemoteManagedMeeting");
                entity.Property(e => e.SyncDate).HasColumnType("datetime");
                // ICalUId and RemoteEventId get the same case-sensitive comparison as the IDs in
                // syncTermine.
                entity.Property(e => e.ICalUId).UseCollation("Latin1_General_CS_AS");
                entity.Property(e => e.RemoteEventId).UseCollation("Latin1_General_CS_AS");
            });
        }
        /// <summary>
        /// Detaches every tracked entity and drops its pending changes. Entities loaded before the
        /// call are no longer saved by SaveChanges unless they are attached again.
        /// </summary>
        public void ClearChangeTracker()
        {
            ChangeTracker.Clear();
        }
    }
}

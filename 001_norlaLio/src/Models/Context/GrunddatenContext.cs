/*
 * Entity Framework Core context for two tables: GrdFelde, keyed by Id, and ServiceLog, keyed by
 * three columns together; saving comes from AlvedorContextBase.
 */
using norlaLio.Models.Context.Contracts;
using norlaLio.Models.Entities;
using Microsoft.EntityFrameworkCore;

namespace norlaLio.Models.Context;

/// <summary>
/// Grunddaten Datenbank
/// </summary>
public class GrunddatenContext : AlvedorContextBase<GrunddatenContext>, IGrunddatenContext
{
    public DbSet<GrdFelde> GrdFelde { get; set; }

    public DbSet<ServiceLog> ServiceLog { get; set; }
    
    public GrunddatenContext(DbContextOptions<GrunddatenContext> options)
        : base(options)
    {
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<GrdFelde>(entity =>
        {
            entity.HasKey(e => e.Id);

            entity.Property(e => e.UpsizeTs).HasColumnName("upsize_ts");
        });

        modelBuilder.Entity<ServiceLog>(entity =>
        {
            // Composite key: there is one ServiceLog row per combination of ServiceName, Machine
            // and MachineIpAdresses, so a second row with the same three values conflicts.
            entity.HasKey(e => new { e.ServiceName, e.Machine, e.MachineIpAdresses });
        });
    }
}

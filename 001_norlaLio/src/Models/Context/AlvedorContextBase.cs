using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Conventions;
using Microsoft.EntityFrameworkCore.Storage;

namespace norlaLio.Models.Context;

/// <summary>
/// Datenbank Basisklasse
/// </summary>
public class AlvedorContextBase<T> : DbContext where T: DbContext
{
    /// <summary>
    /// Konstruktor
    /// </summary>
    /// <param name="options">Datenbankangaben</param>
    public AlvedorContextBase(DbContextOptions<T> options) : base(options)
    {
    }

    /// <summary>
    /// Asynchrones ausspeichern der Daten
    /// </summary>
    /// <remarks>Liefert die Anzahl der betroffenen Datensätze</remarks>
    public Task<int> SaveChangesAsync()
    {
        return base.SaveChangesAsync();
    }

    /// <summary>
    /// Every model built by a derived context runs through BlankTriggerAddingConvention.
    /// </summary>
    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        configurationBuilder.Conventions.Add(_ => new BlankTriggerAddingConvention());
    }

    /// <summary>
    /// Innerhalb einer Transaktion Änderungen speichern
    /// </summary>
    /// <param name="action">Async. Aktion</param>
    public async Task SaveChangesInTransactionAsync(Func<Task>? action = null)
    {
        // Everything runs inside this explicit transaction, so a failure rolls back all writes
        // made here.
        IDbContextTransaction transaction = await Database.BeginTransactionAsync();

        try
        {
            // If an action is passed, it must do its own saving; base.SaveChangesAsync is then not
            // called here.
            if (action != null)
            {
                await action();
            }
            else
            {
                await base.SaveChangesAsync();
            }

            await transaction.CommitAsync();
        }
        catch (Exception)
        {
            // Rolls back, then rethrows the original exception to the caller, so nothing is
            // swallowed.
            await transaction.RollbackAsync();
            throw;
        }
        finally
        {
            // Disposed in both the success and the failure path.
            transaction.Dispose();
        }
    }
}

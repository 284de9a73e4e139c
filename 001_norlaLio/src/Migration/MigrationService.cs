/*
 * Wraps a scoped IOffice365MigrationHelper for table migration. The constructor opens a service
 * scope and resolves the helper from it, and each method delegates to that helper. Dispose ends
 * the scope, so the helper must not be used after disposal.
 */
using norlaLio.Services.Contracts;
using Microsoft.Extensions.DependencyInjection;

namespace norlaLio.Migration;

public class MigrationService : IDisposable
{
    private readonly IServiceScope _scope;
    private readonly IOffice365MigrationHelper _migrationHelper;
    
    public MigrationService(ServiceProvider serviceProvider)
    {
        _scope = serviceProvider.CreateScope();
        _migrationHelper = _scope.ServiceProvider.GetRequiredService<IOffice365MigrationHelper>();
    }

    public async Task<bool> IsMigrationNeccessary()
    {
        // Returns true when the helper reports that the table is missing.
        return !await _migrationHelper.TableExistsAsync();
    }

    public async Task<string> GetMigrationSqlAsync()
    {
        return await _migrationHelper.GetMigrationSqlAsync();
    }

    public async Task DropTableAsync()
    {
        await _migrationHelper.DropTableAsync();
    }

    public async Task ExecuteMigrationAsync(string sql)
    {
        await _migrationHelper.CreateTableAsync(sql);
    }

    public void Dispose()
    {
        _scope.Dispose();
    }
}

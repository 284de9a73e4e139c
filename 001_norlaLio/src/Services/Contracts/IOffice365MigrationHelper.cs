/*
 * Migration contract covering a helper table, which it can check for, create from SQL or drop. It
 * also reads or deletes all of a user's remote events in bulk, migrates appointments since a date
 * and resets the migration state.
 */
using norlaLio.Services.Dto;

namespace norlaLio.Services.Contracts
{
    public interface IOffice365MigrationHelper
    {
        Task<bool> TableExistsAsync();
        Task CreateTableAsync(string sql);
        Task DropTableAsync();

        Task<List<DtoExtendetGraphEvent>> GetAllRemoteEventsExtendedAsync(DtoTerminSyncUser user, DateTimeOffset since);
        Task DeleteAllRemoteEventsAsync(DtoTerminSyncUser user, bool keepTeams);

        Task<string> GetMigrationSqlAsync();

        Task MigrateAppointmentsAsync(DateTime since, params DtoTerminSyncUser[] users);

        /// <summary>
        /// Subscribers receive migration progress messages as strings.
        /// </summary>
        event EventHandler<string> MigrationProgress;

        Task ResetMigrationState(params DtoTerminSyncUser[] users);
    }
}

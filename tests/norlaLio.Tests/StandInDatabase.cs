/*
 * Prepares a temporary folder with copied settings files and a SQLite database built from
 * ixvilin.sql, then builds the service host on it without starting it. Default settings come
 * first, and any caller settings are layered over them. Every Execute and Scalar call opens and
 * disposes its own connection, so no connection is held between calls. Dispose releases the host,
 * clears the SQLite connection pools and deletes the folder, in that order.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using norlaLio.Services.Contracts;
using norlaLio.Services.Dto;

namespace norlaLio.Tests;

/// <summary>
/// A temporary IxviLin folder with the stand-in files of stubs/ixvilin and the database ixvilin.db made from
/// ixvilin.sql, and the service's host built on it as Program.Main joins it (not run).
/// </summary>
public sealed class StandInDatabase : IDisposable
{
    private readonly IHost _host;

    /// <summary>
    /// Walks up from the test output directory until it finds norlaLio.sln; reaching the filesystem
    /// root throws.
    /// </summary>
    public StandInDatabase(IDictionary<string, string?>? settings = null)
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "norlaLio.sln")))
        {
            root = root.Parent ?? throw new DirectoryNotFoundException("norlaLio.sln nicht gefunden");
        }
        var ixviLin = Path.Combine(root.FullName, "stubs", "ixvilin");
        // Folder is already created here, because its property initializer runs before the
        // constructor body.
        File.Copy(Path.Combine(ixviLin, "bnContrl.ini"), Path.Combine(Folder, "bnContrl.ini"));
        File.Copy(Path.Combine(ixviLin, "bnSettings.xml"), Path.Combine(Folder, "bnSettings.xml"));
        // The whole SQL script is run as one command on a new connection, which creates ixvilin.db
        // in Folder.
        Execute(File.ReadAllText(Path.Combine(ixviLin, "ixvilin.sql")));

        // The caller's collection is added second, so it overrides matching defaults; for example,
        // a caller can set Updater:DisableUpdate to false.
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["IxviLin:Path"] = Folder,
                ["IxviLin:Mandant"] = "",
                ["IxviLin:SqliteStandIn"] = "true",
                ["Sync:MonthsPast"] = "1",
                ["Sync:MonthsFuture"] = "6",
                ["Updater:DisableUpdate"] = "true",
            })
            .AddInMemoryCollection(settings ?? new Dictionary<string, string?>())
            .Build();
        // The same configuration object feeds the app configuration, the service registrations and
        // ApplyConfiguration, so all three see the same values.
        _host = Host.CreateDefaultBuilder()
            .ConfigureAppConfiguration(builder => builder.AddConfiguration(configuration))
            .ConfigureServices(services => Program.AddServices(services, configuration))
            .Build()
            .ApplyConfiguration(configuration);
    }

    public string Folder { get; } = Directory.CreateTempSubdirectory("norlaLioIxviLin").FullName;

    public IServiceProvider Services => _host.Services;

    public SqliteConnection Open()
    {
        // The caller owns the returned open connection and must dispose it.
        var connection = new SqliteConnection($"Data Source={Path.Combine(Folder, "ixvilin.db")}");
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Runs the SQL; values are bound as @p0, @p1, ...
    /// </summary>
    public int Execute(string sql, params object[] values)
    {
        using var connection = Open();
        using var command = Command(connection, sql, values);
        return command.ExecuteNonQuery();
    }

    private static SqliteCommand Command(SqliteConnection connection, string sql, object[] values)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        for (var i = 0; i < values.Length; i++)
        {
            // Values bind by position: values[0] becomes @p0 and values[1] becomes @p1.
            command.Parameters.AddWithValue($"@p{i}", values[i]);
        }
        return command;
    }

    /// <summary>
    /// The first column of the first row; null for no row or NULL. Values are bound as @p0, @p1, ...
    /// </summary>
    public T? Scalar<T>(string sql, params object[] values)
    {
        using var connection = Open();
        using var command = Command(connection, sql, values);
        var value = command.ExecuteScalar();
        // ChangeType can't target Nullable<long>, so Scalar<long?> converts to long and boxes the
        // result; a NULL column or no row returns null.
        return value is null or DBNull ? default : (T)Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T));
    }

    /// <summary>
    /// The sync user as the service loads it.
    /// </summary>
    public async Task<DtoTerminSyncUser> SyncUserAsync(string benutzerKuerzel)
    {
        using var scope = Services.CreateScope();
        var users = await scope.ServiceProvider.GetRequiredService<ISyncUserService>().LoadTerminSyncUsersAsync();
        // Single throws if no user, or more than one user, has that abbreviation.
        return users.Single(user => user.BenutzerKuerzel == benutzerKuerzel);
    }

    public void Dispose()
    {
        _host.Dispose();
        // Pooled connections can keep ixvilin.db open; clearing them first lets the folder be
        // deleted where open files can't be removed.
        SqliteConnection.ClearAllPools();
        Directory.Delete(Folder, true);
    }
}

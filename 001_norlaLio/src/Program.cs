/*
 * Starts the norlaLio Windows service. Configuration is built in layers, and the log file names
 * get the program name and the Mandant as a prefix. Serilog is set up before the host, so a
 * failure while starting is logged too. AddServices registers the database contexts, the
 * configuration objects and the sync services, and schedules the Quartz jobs: sync, heartbeat and,
 * unless disabled, the updater. Once the host is built and ApplyConfiguration has run, the
 * Grunddaten switch is written once in a scope of its own, and then the host runs until it is
 * stopped.
 */
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using norlaLio.Config;
using norlaLio.Config.Contracts;
using norlaLio.ixvilin;
using norlaLio.ixvilin.Contracts;
using norlaLio.Job;
using norlaLio.Mapper;
using norlaLio.Mapper.Contracts;
using norlaLio.Models.Context;
using norlaLio.Models.Context.Contracts;
using norlaLio.Services;
using norlaLio.Services.Contracts;
using norlaLio.Services.Helper;
using norlaLio.Services.LocalDbServices;
using norlaLio.Services.LocalDbServices.Appointmentservices;
using norlaLio.Services.Office365;
using norlaLio.Services.ServiceConsole;
using norlaLio.Services.ServiceConsole.Contracts;
using norlaLio.Services.ServiceUpdater;
using norlaLio.Services.ServiceUpdater.Contracts;
using norlaLio.Services.ServiceUpdater.Job;
using Quartz;
using ralleMex.Models;
using Serilog;

namespace norlaLio
{
    /// <summary>
    /// Start des Dienstes
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Reads appsettings.json from the program's folder, then environment variables and the
        /// command line, builds the host, binds the settings, sets the Grunddaten switch and runs.
        /// </summary>
        public static async Task Main(string[] args)
        {
            // Later sources win, so an environment variable or a command-line argument overrides
            // the same key from appsettings.json. The JSON file is not optional, so if it is
            // missing, the Build on the next line throws outside the try block.
            var configurationBuilder = new ConfigurationBuilder()
                .SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appsettings.json")
                .AddEnvironmentVariables()
                .AddCommandLine(args);
            // This first Build only reads the Mandant. If the Mandant is null or empty,
            // SerilogConfigurator leaves it out of the prefix. Example: Mandant M1 turns a sink
            // path logs/log.txt into logs/norlaLio_M1_log.txt.
            var mandant = configurationBuilder.Build()["IxviLin:Mandant"];
            // The in-memory entries come last, so they override the sink paths from the JSON file.
            // The result feeds both Serilog and the host.
            var configuration = SerilogConfigurator.TryConfigureLogging(configurationBuilder, new[] { nameof(norlaLio), mandant }).Build();

            // UseSerilog below with no arguments hands this static logger to the host's logging,
            // and the finally block flushes it.
            Log.Logger = new LoggerConfiguration()
                .ReadFrom.Configuration(configuration)
                .CreateLogger();
            try
            {
                // Service:Name falls back to "norlaLio". The host gets the layered configuration
                // on top of its own defaults, and ApplyConfiguration runs on the built host before
                // the Grunddaten switch is written.
                var host = Host.CreateDefaultBuilder(args)
                    .UseWindowsService(options => options.ServiceName = configuration["Service:Name"] ?? nameof(norlaLio))
                    .UseSerilog()
                    .ConfigureAppConfiguration(builder => builder.AddConfiguration(configuration))
                    .ConfigureServices(services => AddServices(services, configuration))
                    .Build()
                    .ApplyConfiguration(configuration);

                // This runs before RunAsync starts the hosted services, so before any Quartz job.
                // A failure here is only logged, and the service still starts.
                await TrySetGrunddatenschalterAsync(host.Services, host.Services.GetRequiredService<ILogger<Program>>());
                await host.RunAsync();
            }
            catch (Exception e)
            {
                // Main returns after logging and does not rethrow.
                Log.Fatal(e, "Dienst unerwartet beendet");
            }
            finally
            {
                // Flushes buffered sinks so the fatal entry reaches the file before the process
                // ends.
                await Log.CloseAndFlushAsync();
            }
        }

        /// <summary>
        /// All registrations of the service; the tests join the classes through this method too.
        /// </summary>
        internal static IServiceCollection AddServices(IServiceCollection services, IConfiguration configuration)
        {
            // AddDbContexts returns the same collection, so the chain continues. The contexts and
            // the services that use them are scoped, so services resolved in one scope share one
            // instance of each context type. The configuration objects and helpers without
            // database access are singletons.
            AddDbContexts(services, configuration["IxviLin:Mandant"])
                .AddSingleton<IMapperConfigurationFactory, MapperConfigurationFactory>()
                .AddScoped<IBnControlIniReader, BnControlIniReader>()
                .AddScoped<IBnSettingsXmlReader, BnSettingsXmlReader>()
                .AddScoped<ISqlConnectionStringService, SqlConnectionStringService>()
                .AddSingleton<IIxviLinConfiguration, IxviLinConfiguration>()
                .AddSingleton<IAlvedorTerminIdGuidSettings, AlvedorTerminIdGuidSettings>()
                .AddSingleton<IAzureIdentityConfiguration, AzureIdentityConfiguration>()
                .AddSingleton<ISyncConfiguration, SyncConfiguration>()
                .AddSingleton<IServiceConfiguration, ServiceConfiguration>()
                .AddSingleton<IUpdaterConfiguration, UpdaterConfiguration>()
                .AddScoped<ILocalDeprecatedAppointmentService, LocalDeprecatedAppointmentService>()
                .AddScoped<IParticipiantService, ParticipiantService>()
                .AddScoped<IGrunddatenService, GrunddatenService>()
                .AddScoped<IFirmenAdresseService, FirmenAdresseService>()
                .AddScoped<IAdresseService, AdresseService>()
                .AddScoped<IMobilerMonteurService, MobilerMonteurTerminService>()
                .AddScoped<ILocalAppointmentUpdateService, LocalAppointmentUpdateService>()
                .AddScoped<ILocalAppointmentService, LocalAppointmentService>()
                .AddScoped<IDeltalinkService, DeltalinkService>()
                .AddScoped<ISyncUserService, SyncUserService>()
                .AddSingleton<IAlvedorTerminSingleValueExtendedPropertyService, AlvedorTerminSingleValueExtendedPropertyService>()
                .AddScoped<IAppointmentPayloadHelper, AppointmentPayloadHelper>()
                .AddScoped<IOffice365MigrationHelper, Office365MigrationHelper>()
                .AddScoped<IOffice365SyncDownAdapter, Office365SyncDownAdapter>()
                .AddScoped<IOffice365SyncUpAdapter, Office365SyncUpAdapter>()
                .AddScoped<IMicrosoftGraphConnector, MicrosoftGraphConnector>()
                .AddScoped<ISyncService, SyncService>()
                .AddScoped<IServiceInfoWriteService, ServiceInfoWriteService>()
                .AddSingleton<IWindowsServiceHelper, WindowsServiceHelper>()
                .AddHttpClient<IHttpConnect, HttpConnect>();

            // SyncJob at start and then every minute, the heartbeat every 5 minutes (first after 5
            // minutes, so it does not race the sync's first ServiceLog row), the updater at start and
            // then daily.
            services.AddQuartz(quartz =>
            {
                // StartNow runs the first sync as soon as the scheduler starts, then again every
                // minute.
                quartz.ScheduleJob<SyncJob>(trigger => trigger.StartNow()
                    .WithSimpleSchedule(schedule => schedule.WithIntervalInMinutes(1).RepeatForever()));
                // DateBuilder.FutureDate is evaluated when this configuration runs, so the first
                // heartbeat fires five minutes after registration. The same constant sets the
                // repeat interval.
                quartz.ScheduleJob<HeartbeatJob>(trigger => trigger.StartAt(DateBuilder.FutureDate(HeartbeatJob.IntervalInMinutes, IntervalUnit.Minute))
                    .WithSimpleSchedule(schedule => schedule.WithIntervalInMinutes(HeartbeatJob.IntervalInMinutes).RepeatForever()));
                // GetValue<bool> yields false for a missing key, so the updater is scheduled
                // unless the key is set to true. A value that is not a bool makes GetValue throw.
                if (!configuration.GetValue<bool>("Updater:DisableUpdate"))
                {
                    quartz.ScheduleJob<AlvedorServiceUpateJob>(trigger => trigger.StartNow()
                        .WithSimpleSchedule(schedule => schedule.WithIntervalInHours(24).RepeatForever()));
                }
            });
            // With WaitForJobsToComplete, stopping the service waits for jobs that are running to
            // finish.
            services.AddQuartzHostedService(options => options.WaitForJobsToComplete = true);
            return services;
        }

        /// <summary>
        /// Registers the six contexts under their interfaces (scoped), each with the connection
        /// string of its database family for the Mandant.
        /// </summary>
        public static IServiceCollection AddDbContexts(IServiceCollection services, string mandant)
        {
            // Each options callback runs when a context is created, so it reads the
            // connection-string service and the IxviLin configuration from that scope. The Mandant
            // string, by contrast, is fixed at registration.
            return services
                .AddDbContext<ITerminContext, TerminContext>((provider, options) => UseDatabase<TerminContext>(provider, options, mandant))
                .AddDbContext<IGrunddatenContext, GrunddatenContext>((provider, options) => UseDatabase<GrunddatenContext>(provider, options, mandant))
                .AddDbContext<IUserContext, UserContext>((provider, options) => UseDatabase<UserContext>(provider, options, mandant))
                .AddDbContext<IPersonalContext, PersonalContext>((provider, options) => UseDatabase<PersonalContext>(provider, options, mandant))
                .AddDbContext<IMontageauftragsJournalContext, MontageauftragsJournalContext>((provider, options) => UseDatabase<MontageauftragsJournalContext>(provider, options, mandant))
                .AddDbContext<IAdressContext, AdressContext>((provider, options) => UseDatabase<AdressContext>(provider, options, mandant));
        }

        /// <summary>
        /// SQL Server, or with IxviLin:SqliteStandIn the SQLite file named after the database of
        /// the connection string in the IxviLin folder.
        /// </summary>
        private static void UseDatabase<T>(IServiceProvider provider, DbContextOptionsBuilder options, string mandant)
            where T : AlvedorContextBase<T>
        {
            // The connection string depends on the context type T, so the six contexts can point
            // to different databases for the same Mandant.
            var connectionString = provider.GetRequiredService<ISqlConnectionStringService>().GetConnnectionstring<T>(mandant);
            var ixviLinConfiguration = provider.GetRequiredService<IIxviLinConfiguration>();
            // Example: Initial Catalog=Termine with Path C:\Data gives Data
            // Source=C:\Data\Termine.db. A connection string that SqlConnectionStringBuilder
            // cannot parse throws here.
            if (ixviLinConfiguration.SqliteStandIn)
            {
                var database = new SqlConnectionStringBuilder(connectionString).InitialCatalog;
                options.UseSqlite($"Data Source={Path.Combine(ixviLinConfiguration.Path, database + ".db")}");
            }
            else
            {
                options.UseSqlServer(connectionString);
            }
        }

        /// <summary>
        /// Sets the Grunddaten switch that marks the service as active; an error is logged, not
        /// thrown.
        /// </summary>
        public static async Task TrySetGrunddatenschalterAsync(IServiceProvider serviceProvider, Microsoft.Extensions.Logging.ILogger logger)
        {
            logger.LogTrace("{Method}()", nameof(TrySetGrunddatenschalterAsync));
            try
            {
                // The scoped IGrunddatenService is resolved inside a scope, and disposing the
                // scope at the end also disposes the context it used.
                using var scope = serviceProvider.CreateScope();
                await scope.ServiceProvider.GetRequiredService<IGrunddatenService>().WriteDienstAktivGrunddantenschalterAsync();
            }
            catch (Exception e)
            {
                // This also catches failures while resolving the service or reaching the database
                // at start-up.
                logger.LogError(e, "Grunddatenschalter konnte nicht gesetzt werden");
            }
        }
    }
}

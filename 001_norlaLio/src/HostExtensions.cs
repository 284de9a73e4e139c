/*
 * Copies named configuration sections onto settings objects that the built host's service
 * container already holds, so services resolved later can read the bound values. Binding changes
 * the resolved instances in place, so the values reach other services only if the container hands
 * them the same instances. The Updater settings are bound first and then initialized, so
 * Initialize works on the bound values.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Configuration;

using Serilog;

using norlaLio.Config;
using norlaLio.Config.Contracts;
using norlaLio.Models.Context;
using norlaLio.Models.Context.Contracts;
using ralleMex.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Identity.Client;
using norlaLio.Services.ServiceUpdater.Contracts;

namespace norlaLio
{
    internal static class Hostextensions
    {
        /// <summary>
        /// Resolves each settings type and binds its section onto it. GetRequiredService throws if
        /// a type is not registered. A missing section or key leaves the matching properties as
        /// they were. Returns the same host so calls can be chained.
        /// </summary>
        public static IHost ApplyConfiguration(this IHost host, IConfiguration config)
        {
            // Bind "Sync"
            var syncConfig = host.Services.GetRequiredService<ISyncConfiguration>();
            config.GetSection("Sync").Bind(syncConfig);

            // Bind "IxviLin"
            var ixviLinConfig = host.Services.GetRequiredService<IIxviLinConfiguration>();
            config.GetSection("IxviLin").Bind(ixviLinConfig);

            // Bind "AzureIdentity"
            var azureIdentityConfig = host.Services.GetRequiredService<IAzureIdentityConfiguration>();
            config.GetSection("AzureIdentity").Bind(azureIdentityConfig);

            // Bind "AlvedorTerminIdExtendedProperty"
            var alvedorGuidSettings = host.Services.GetRequiredService<IAlvedorTerminIdGuidSettings>();
            config.GetSection("AlvedorTerminIdExtendedProperty").Bind(alvedorGuidSettings);

            // Bind "Service"
            var serviceConfig = host.Services.GetRequiredService<IServiceConfiguration>();
            config.GetSection("Service").Bind(serviceConfig);

            // Bind "Updater"
            var updaterConfig = host.Services.GetRequiredService<IUpdaterConfiguration>();
            config.GetSection("Updater").Bind(updaterConfig);
            // Called only after Updater is bound, so it sees values from configuration rather than
            // defaults.
            updaterConfig.Initialize();

            return host;
        }
    }
}

/*
 * Holds the update settings and fills in their defaults. Properties can be assigned first;
 * Initialize then runs HandleUpdaterLinks. For OnlineUpdateUrl, UpdaterAsseblyName and
 * ServiceUpdateSourceDirectory, that step keeps each non-empty value, logging a warning that it
 * came from the configuration file, and replaces null or empty values with built-in defaults.
 * UpdaterSourceDirectory is always overwritten with a fixed name. Until Initialize runs, any unset
 * string property stays null.
 */
namespace norlaLio.Services.ServiceUpdater
{
    using norlaLio.Services.ServiceUpdater.Contracts;
    using Microsoft.Extensions.Logging;

    /// <summary>
    /// Implementiert die Konfigurationsdaten des Updaters.
    /// </summary>
    public class UpdaterConfiguration : IUpdaterConfiguration
    {
        private readonly ILogger<UpdaterConfiguration> _logger;

        /// <summary>
        /// Default update server base URL. It ends in a slash because download URLs are built by
        /// appending a directory name directly to it.
        /// </summary>
        private const string StdUpdateUrl = "https://onlineupdate.example/";

        /// <inheritdoc/>
        public string OnlineUpdateUrl { get; set; }

        /// <inheritdoc/>
        public string UpdaterAsseblyName { get; set; }

        /// <inheritdoc/>
        public string UpdaterSourceDirectory { get; set; }

        /// <inheritdoc/>
        public bool DisableUpdate { get; set; }

        /// <inheritdoc/>
        public string ServiceUpdateSourceDirectory { get; set; }

        /// <inheritdoc/>
        public bool UseBetaVersion { get; set; }

        /// <summary>
        /// Erstellt ein Objekt der Klasse <see cref="UpdaterConfiguration"/>.
        /// </summary>
        /// <param name="logger"> Logger.</param>
        public UpdaterConfiguration(ILogger<UpdaterConfiguration> logger)
        {
            _logger = logger;
        }

        /// <inheritdoc/>
        public void Initialize()
        {
            _logger.LogTrace("Initialize()");
            HandleUpdaterLinks();
        }

        public void HandleUpdaterLinks()
        {
            _logger.LogTrace("HandleUpdaterLinks()");
            
            // Each handler catches its own exceptions, so a failure in one does not stop the
            // others or the assignment below.
            HandleUrl();
            HandleUpdaterName();
            HandleServiceUpdateSourceDirectory();

            // Set unconditionally, so any value assigned before initialization is discarded.
            UpdaterSourceDirectory = "_ALVEDOR.ServiceUpdater";

            _logger.LogDebug("OnlineUpdateUrl: " + OnlineUpdateUrl);
            _logger.LogDebug("UpdaterAsseblyName: " + UpdaterAsseblyName);
            _logger.LogDebug("UpdaterSourceDirectory: " + UpdaterSourceDirectory);
            _logger.LogDebug("ServiceUpdateSourceDirectory: " + ServiceUpdateSourceDirectory);
        }

        private void HandleServiceUpdateSourceDirectory()
        {
            _logger.LogTrace("HandleServiceUpdateSourceDirectory()");
            try
            {
                if (string.IsNullOrEmpty(ServiceUpdateSourceDirectory))
                {
                    // The default is the entry assembly's simple name with a leading underscore:
                    // "MySvc" gives "_MySvc". With no entry assembly, the result is just "_".
                    ServiceUpdateSourceDirectory = "_" + System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name;
                }
                else
                {
                    _logger.LogWarning("ServiceUpdateSourceDirectory set by configurationfile to " + ServiceUpdateSourceDirectory);
                }
            }
            catch (Exception e)
            {
                // A failure here clears the directory and sets DisableUpdate, which is the only
                // place this class sets that flag.
                ServiceUpdateSourceDirectory = "";
                DisableUpdate = true;
                _logger.LogError(e, "Could not determine ServiceUpdateSourceDirectory. Automatic updates are disabled!");
            }
        }

        private void HandleUpdaterName()
        {
            _logger.LogTrace("HandleUpdaterName()");
            try
            {
                if (string.IsNullOrEmpty(UpdaterAsseblyName))
                {
                    UpdaterAsseblyName = "ALVEDOR.ServiceUpdater64";
                }
                else
                {
                    _logger.LogWarning("UpdaterAsseblyName set by configurationfile to " + UpdaterAsseblyName);
                }
            }
            catch (Exception e)
            {
                // On failure, this falls back to a different name than the regular default used
                // above.
                UpdaterAsseblyName = "ServiceUpdater";
                _logger.LogError(e, "Could not set UpdaterAsseblyName");
            }
        }

        private void HandleUrl()
        {
            _logger.LogTrace("HandleUrl()");
            try
            {
                if (string.IsNullOrEmpty(OnlineUpdateUrl))
                {
                    OnlineUpdateUrl = StdUpdateUrl;
                }
                else
                {
                    _logger.LogWarning("OnlineUpdateUrl set by configurationfile to " + OnlineUpdateUrl);
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Could not set OnlineUpdateUrl, using standard url.");
                // Both the empty case and the failure case end with the standard URL.
                OnlineUpdateUrl = StdUpdateUrl;
            }
        }
    }
}

/*
 * Quartz job that fetches and launches an external updater for the running service. Each run picks
 * a working folder under ProgramData, or under the local application-data folder when a probe
 * write fails, empties that folder, then downloads the updater zip through IHttpConnect and
 * extracts it there. It then writes UpdaterConfiguration.json beside the extracted files,
 * describing this process, its service name, executable path and version, plus the update source
 * settings from IUpdaterConfiguration. Finally it starts the updater executable with that folder
 * as its working directory. Failures after the folder is prepared are logged and not rethrown, so
 * the job itself completes normally.
 */
namespace norlaLio.Services.ServiceUpdater.Job
{
    using norlaLio.Config.Contracts;
    using norlaLio.Services.ServiceUpdater.Contracts;
    using Microsoft.Extensions.Logging;
    using Newtonsoft.Json;
    using Quartz;
    using System.Diagnostics;
    using System.IO.Compression;

    internal class AlvedorServiceUpateJob : IJob
    {
        private readonly ILogger<AlvedorServiceUpateJob> _logger;
        private readonly IServiceConfiguration _serviceConfig;
        private readonly IUpdaterConfiguration _updaterConfiguration;
        private readonly IHttpConnect _httpConnect;
        private readonly IWindowsServiceHelper _windowsServiceHelper;
        private const string UpdaterConfigurationFileName = "UpdaterConfiguration.json";

        public AlvedorServiceUpateJob(ILogger<AlvedorServiceUpateJob> logger, IServiceConfiguration serviceConfig,
            IWindowsServiceHelper windowsServiceHelper, IHttpConnect httpConnect, IUpdaterConfiguration updaterConfiguration)
        {
            _logger = logger;
            _serviceConfig = serviceConfig;
            _windowsServiceHelper = windowsServiceHelper;
            _httpConnect = httpConnect;
            _updaterConfiguration = updaterConfiguration;
        }

        public async Task Execute(IJobExecutionContext context)
        {
            await TriggerServiceUpdaterAsync();
        }

        private async Task TriggerServiceUpdaterAsync()
        {
            _logger.LogInformation("Starte Service updater");
            // Relative subfolder ending in a backslash, combined below with either the common or
            // the local application-data root.
            var programdataSubDirectory = "ALVEDOR Informationssysteme GmbH\\" + _serviceConfig.Name + ".Updater\\";
            var updaterZipFileName = _updaterConfiguration.UpdaterAsseblyName + ".zip";
            var updaterExeFileName = _updaterConfiguration.UpdaterAsseblyName + ".exe";

            var targetFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), programdataSubDirectory);

            string probingPath = null;

            // Zugriff auf das Verzeichnis ProgramData überprüfen.
            try
            {
                // Creating and deleting a throwaway test.tmp directly in ProgramData checks write
                // access there. An exception, or the file being absent afterwards, switches the
                // target to LocalApplicationData with the same subfolder.
                probingPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "test.tmp");

                await using (var fileStream = File.Create(probingPath))
                {
                }

                if (File.Exists(probingPath))
                {
                    File.Delete(probingPath);
                }
                else
                {
                    _logger.LogWarning("Zugriff auf {probingPath} nicht erlaubt.", probingPath);
                    targetFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), programdataSubDirectory);
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Zugriff auf {probingPath} fehlgeschlagen!", probingPath);
                _logger.LogWarning("Zugriff auf {probingPath} nicht erlaubt.", probingPath);
                targetFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), programdataSubDirectory);
            }

            var updaterSourceDirectory = new DirectoryInfo(targetFolderPath);
            if (!updaterSourceDirectory.Exists)
            {
                updaterSourceDirectory.Create();
            }

            // Removes every top-level file left from an earlier run, because
            // ZipFile.ExtractToDirectory without the overwrite flag throws when a file it would
            // write already exists. Subdirectories and their contents are left in place.
            updaterSourceDirectory.GetFiles().ToList().ForEach(fileInfo => fileInfo.Delete());

            try
            {
                _logger.LogInformation("Download {UpdaterZipFileName} nach {targetFolderPath}...", updaterZipFileName, targetFolderPath);
                var targetFilename = Path.Combine(targetFolderPath, updaterZipFileName);
                // The Basic header is set before the download, because GetFileAsync adds no
                // credentials itself.
                _httpConnect.AuthorizeBasic();
                await _httpConnect.GetFileAsync(_updaterConfiguration.OnlineUpdateUrl, _updaterConfiguration.UpdaterSourceDirectory, updaterZipFileName, targetFilename).ConfigureAwait(false);
                _logger.LogInformation("Download  ({UpdaterZipFileName} nach {targetFolderPath}) erledigt.", updaterZipFileName, targetFolderPath);

                ZipFile.ExtractToDirectory(targetFilename, targetFolderPath);
                _logger.LogInformation("{targetFilename} entpackt nach {targetFolderPath}...", targetFilename, targetFolderPath);

                // When there is no entry assembly, nothing is launched, but the zip stays
                // downloaded and extracted.
                var myAppPath = System.Reflection.Assembly.GetEntryAssembly()?.Location;
                _logger.LogTrace("EntryAssembly: " + myAppPath);

                if (myAppPath != null)
                {
                    _logger.LogInformation("Update wird gestartet");

                    // The entry assembly's location points at the .dll, and swapping the extension
                    // gives the executable beside it: "C:\Svc\App.dll" becomes "C:\Svc\App.exe".
                    // Replace changes every ".dll" occurrence anywhere in the path.
                    myAppPath = myAppPath.Replace(".dll", ".exe");

                    var processId = Process.GetCurrentProcess().Id;
                    var updaterExe = Path.Combine(targetFolderPath, updaterExeFileName);
                    // WMI lookup of the service that hosts this process. When it returns null, the
                    // configured service name is used instead.
                    var serviceName = _windowsServiceHelper.ResolveMyServiceName();
                    if (serviceName == null)
                    {
                        serviceName = _serviceConfig.Name;
                        _logger.LogWarning("Verwendende Servicename '" + serviceName + "' aus Konfiguration.");
                    }

                    var updaterConfigurationJson = JsonConvert.SerializeObject(new DtoUpdaterConfiguration()
                    {
                        ProcessId = processId,
                        ServiceFileName = myAppPath,
                        ServiceName = serviceName,
                        ServiceVersion = Version.Parse(FileVersionInfo.GetVersionInfo(myAppPath).FileVersion ?? "0.0.0.0"),
                        OnlineUpdateUrl = _updaterConfiguration.OnlineUpdateUrl,
                        ServiceUpdateSourceDirectory = _updaterConfiguration.ServiceUpdateSourceDirectory,
                        UseBetaVersion = _updaterConfiguration.UseBetaVersion
                    });

                    // The file is written before Process.Start, so it already exists in the
                    // updater's working directory when the updater starts.
                    await File.WriteAllTextAsync(Path.Combine(targetFolderPath, UpdaterConfigurationFileName), updaterConfigurationJson);

                    var startInfo = new ProcessStartInfo
                    {
                        FileName = updaterExe,
                        WorkingDirectory = targetFolderPath
                    };

                    _logger.LogInformation("Starte {updaterExe} in {WorkingDirectory}", updaterExe, targetFolderPath);
                    // The started process is neither awaited nor tracked, and the job ends right
                    // after launching it.
                    Process.Start(startInfo);
                }
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, exception.Message);
            }

            _logger.LogInformation("Service updater beendet");
        }
    }
}

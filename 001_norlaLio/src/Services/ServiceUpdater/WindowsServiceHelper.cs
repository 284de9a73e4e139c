/*
 * Finds the name of the Windows service running in the current process by asking WMI's
 * Win32_Service for an entry whose ProcessId matches this process's ID. It returns null when not
 * on Windows and whenever the lookup fails.
 */
using norlaLio.Services.ServiceUpdater.Contracts;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Management;

namespace norlaLio.Services.ServiceUpdater
{
    internal class WindowsServiceHelper : IWindowsServiceHelper
    {
        private readonly ILogger<WindowsServiceHelper> _logger;

        /// <summary>
        /// Erstellt ein Objekt der Klasse <see cref="WindowsServiceHelper"/>.
        /// </summary>
        public WindowsServiceHelper(ILogger<WindowsServiceHelper> logger)
        {
            _logger = logger;
        }

        /// <inheritdoc />
        public string ResolveMyServiceName()
        {
            _logger.LogTrace("ResolveMyServiceName()");

            if (!OperatingSystem.IsWindows())
            {
                return null;
            }

            try
            {
                var wmiQueryString = "SELECT * FROM Win32_Service where ProcessId = " + Process.GetCurrentProcess().Id;
                using var searcher = new ManagementObjectSearcher(wmiQueryString);
                using var results = searcher.Get();
                var query = from ManagementBaseObject service in results
                            select service;
                // First throws when no service has this process ID, for example when running as a
                // plain console process. The catch then logs the error and returns null.
                var args = query.First();
                return (string)args["Name"];
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Could not resolve my servicename!");
                return null;
            }
        }
    }
}

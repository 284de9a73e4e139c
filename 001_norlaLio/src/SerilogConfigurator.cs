using Microsoft.Extensions.Configuration;

namespace norlaLio
{
    /// <summary>
    /// Passt die Serilog-Konfiguration an das Programm und den Mandanten an.
    /// </summary>
    public static class SerilogConfigurator
    {
        /// <summary>
        /// Puts the program's name (args[0]) and the Mandant (args[1], when set) into the file name
        /// of every Serilog file sink, so that the tool and the services of several Mandanten on
        /// one machine write separate files. If anything fails, the builder comes back as it was.
        /// </summary>
        public static IConfigurationBuilder TryConfigureLogging(IConfigurationBuilder configurationBuilder, string[] args)
        {
            try
            {
                var prefix = string.Join("_", args.Where(arg => !string.IsNullOrEmpty(arg)));
                var paths = configurationBuilder.Build().GetSection("Serilog:WriteTo").AsEnumerable()
                    .Where(entry => entry.Key.EndsWith(":Args:path", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(entry.Value))
                    .ToDictionary(entry => entry.Key, entry => (string?)Path.Combine(Path.GetDirectoryName(entry.Value!) ?? string.Empty,
                        $"{prefix}_{Path.GetFileName(entry.Value)}"));
                return configurationBuilder.AddInMemoryCollection(paths);
            }
            catch (Exception)
            {
                return configurationBuilder;
            }
        }
    }
}

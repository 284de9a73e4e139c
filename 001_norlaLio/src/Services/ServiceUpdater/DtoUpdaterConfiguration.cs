namespace norlaLio.Services.ServiceUpdater
{
    /// <summary>
    /// Konfigurationsdaten des Service-Updaters.
    /// Diese Daten werden serialisiert und in eine Datei geschrieben, damit der Service-Updater sie lesen kann.
    /// </summary>
    public class DtoUpdaterConfiguration
    {
        /// <summary>
        /// ID des Windows-Prozesses.
        /// </summary>
        public int ProcessId { get; set; }

        /// <summary>
        /// Name des Windows-Dienstes welcher geupdatet werden soll.
        /// </summary>
        public required string ServiceName { get; set; }

        /// <summary>
        /// Dateiname der ausführbaren Datei des Diensts welcher geupdatet werden soll.
        /// </summary>
        public required string ServiceFileName { get; set; }

        /// <summary>
        /// Version des Diensts welcher geupdatet werden soll.
        /// </summary>
        public required Version ServiceVersion { get; set; }

        /// <summary>
        /// Online-Update-Server Adresse.
        /// </summary>
        public required string OnlineUpdateUrl { get; set; }

        /// <summary>
        /// Quell-Unterverzeichnis des Diensts welcher geupdatet werden soll.
        /// </summary>
        public required string ServiceUpdateSourceDirectory { get; set; }

        /// <summary>
        /// Quelle ist Beta-Version
        /// </summary>
        public bool UseBetaVersion { get; set; }
    }
}

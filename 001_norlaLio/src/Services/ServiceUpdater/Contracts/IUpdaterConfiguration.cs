/*
 * Updater settings: the online URL, the updater assembly and its source directories, the disable
 * and beta switches, plus an Initialize call.
 */
namespace norlaLio.Services.ServiceUpdater.Contracts;

public interface IUpdaterConfiguration
{
    string OnlineUpdateUrl { get; set; }
    string UpdaterAsseblyName { get; set; }
    string UpdaterSourceDirectory { get; set; }
    bool DisableUpdate { get; set; }
    string ServiceUpdateSourceDirectory { get; set; }
    bool UseBetaVersion { get; set; }
    void Initialize();
}

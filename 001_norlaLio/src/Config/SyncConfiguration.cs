/*
 * Holds the sync page size and window sizes, and derives the window's bounds from the current
 * local time.
 */
using norlaLio.Config.Contracts;
namespace norlaLio.Config;

public class SyncConfiguration: ISyncConfiguration
{
    public int? PageSize { get; set; }
    public int MonthsPast { get; set; }
    public int MonthsFuture { get; set; }
}

internal static class SyncConfigurationExtension
{
    /// <summary>
    /// MonthsPast 3 gives the moment three months before now. DateTime.Now is read on each call, so
    /// the begin and end bounds come from separate readings of the clock.
    /// </summary>
    internal static DateTime GetSyncBeginDate(this ISyncConfiguration config)
    {
        return DateTime.Now.AddMonths(-config.MonthsPast);
    }
    internal static DateTime GetSyncEndDate(this ISyncConfiguration config)
    {
        return DateTime.Now.AddMonths(config.MonthsFuture);
    }
}

/*
 * Sync settings: a nullable PageSize, plus MonthsPast and MonthsFuture integer counts.
 */
namespace norlaLio.Config.Contracts
{
    public interface ISyncConfiguration
    {
        int? PageSize { get; set; }
        int MonthsPast { get; set; }
        int MonthsFuture { get; set; }
    }
}

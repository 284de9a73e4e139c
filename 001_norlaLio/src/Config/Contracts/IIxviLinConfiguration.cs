namespace norlaLio.Config.Contracts
{
    /// <summary>
    /// Location of the ixvilin installation and the Mandant whose data is used.
    /// </summary>
    public interface IIxviLinConfiguration
    {
        string Path { get; set; }
        string Mandant { get; set; }

        /// <summary>
        /// SQLite stands in for SQL Server: the file         string Mandant { get; set; }lt;Path        string Mandant { get; set; }gt;/        string Mandant { get; set; }lt;database        string Mandant { get; set; }gt;.db.
        /// </summary>
        bool SqliteStandIn { get; set; }
    }
}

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
        /// SQLite stands in for SQL Server: the file &lt;Path&gt;/&lt;database&gt;.db.
        /// </summary>
        bool SqliteStandIn { get; set; }
    }
}

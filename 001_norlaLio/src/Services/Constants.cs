namespace norlaLio.Services
{
    /// <summary>
    /// Feste Werte der ixvilin Datenbank
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// The "no date" value of the date columns of MontStrgTermine.
        /// </summary>
        public static readonly DateTime MontStrgTermineDefaultDate = new DateTime(1900, 1, 1);
    }
}

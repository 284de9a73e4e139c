namespace norlaLio.Services.Office365
{
    /// <summary>
    /// Bringt Office 365 Event-Ids in die Form, die in einer URL stehen darf.
    /// </summary>
    public static class EventIdConverter
    {
        /// <summary>
        /// Replaces '/' by '-' and '+' by '_'. An id that is already escaped stays as it is, and
        /// null stays null.
        /// </summary>
        /// <param name="eventId">Event-Id aus Office 365</param>
        /// <returns>URL-sichere Event-Id</returns>
        public static string? GetEscapedEventId(this string? eventId)
        {
            return eventId?.Replace('/', '-').Replace('+', '_');
        }
    }
}

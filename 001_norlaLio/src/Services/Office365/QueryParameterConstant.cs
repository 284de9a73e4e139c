/*
 * Holds a fixed list of calendar event property names in one shared static array, mixing
 * camel-case and Pascal-case spellings.
 */
namespace norlaLio.Services.Office365
{
    /// <summary>
    /// The field is readonly, but the array it points to is not. Any code with access can overwrite
    /// its elements, and every user of the class sees that change.
    /// </summary>
    public static class QueryParameterConstant
    {
        // Queryparameter gefunden auf https://learn.microsoft.com/de-de/previous-versions/office/developer/exchange-server-interoperability-guidance/aa565649(v=exchg.150)?redirectedfrom=MSDN
        public static readonly string[] Parameters = new[]
        {
                  "subject",
                  "bodyPreview",
                  "body",
                  "attendees",
                  "start",
                  "end",
                  "changeKey",
                  "IsCancelled",
                  "LastModifiedDateTime",
                  "CreatedDateTime",
                  "ICalUId",
                  "Sensitivity",
                  "IsAllDay",
                  "IsOrganizer",
                  "ResponseStatus",
                  "ResponseRequested",
                  "ReminderMinutesBeforeStart",
                  "IsReminderOn",
                  "IsDraft",
                  "IsOnlineMeeting",
                  "OnlineMeetingProvider",
                  "OnlineMeetingUrl",
                  "OnlineMeeting",
                  "Attendees",
                  "SeriesMasterId",
                  "Recurrence"
        };
    }
}

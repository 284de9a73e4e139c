using Microsoft.Graph.Models;
using norlaLio.Services.Dto;

namespace norlaLio.Services
{
    /// <summary>
    /// Erweiterungsmethoden für Auflistungen und Office 365 Events
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// True when the collection is null or has no element.
        /// </summary>
        public static bool IsNullOrEmpty<T>(this IEnumerable<T>? collection)
        {
            return collection == null || !collection.Any();
        }

        /// <summary>
        /// True when the event has an attendee whose address is not the user's own (ignoring case).
        /// </summary>
        /// <param name="ev">Office 365 Event</param>
        /// <param name="user">Sync-Benutzer</param>
        public static bool HasOtherAttendees(this Event ev, DtoTerminSyncUser user)
        {
            return ev.Attendees?.Any(a => !string.Equals(a.EmailAddress?.Address, user.eMailAddress, StringComparison.OrdinalIgnoreCase)) ?? false;
        }
    }
}

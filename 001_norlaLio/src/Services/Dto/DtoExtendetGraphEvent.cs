/*
 * Wraps a Microsoft Graph Event together with the local appointment id and a change type, and
 * turns its content into a comparable value. Either Event-taking constructor copies an existing
 * event's properties, while the int one sets only the id. GetPayloadJson serializes the object
 * with a resolver built from property names, and GetPayloadHashCode hashes that JSON so
 * AppointmentExtensions.EqualsRemoteEventPayload can compare it with the hash stored for a synced
 * local appointment.
 */
using norlaLio.Services.Enum;
using Microsoft.Graph.Models;
using Newtonsoft.Json;
using System.Security.Cryptography;
using System.Text;
using ChangeType = norlaLio.Services.Enum.ChangeType;

namespace norlaLio.Services.Dto
{
    public class DtoExtendetGraphEvent : Event
    {
        /// <summary>
        /// Assigns each listed property from ev, so reference-typed values such as Body, Attendees
        /// and Recurrence are shared with ev rather than copied; properties not listed keep their
        /// defaults.
        /// </summary>
        public DtoExtendetGraphEvent(Event ev)
        {
            // Copieren Sie alle Eigenschaften von ev
            this.Id = ev.Id;
            this.ICalUId=ev.ICalUId;
            this.Subject = ev.Subject;
            this.Body = ev.Body;
            this.BodyPreview = ev.BodyPreview;
            this.Categories = ev.Categories;
            this.ChangeKey = ev.ChangeKey;
            this.CreatedDateTime = ev.CreatedDateTime;
            this.End = ev.End;
            this.HasAttachments = ev.HasAttachments;
            this.ICalUId = ev.ICalUId;
            this.IsAllDay = ev.IsAllDay;
            this.IsCancelled = ev.IsCancelled;
            this.IsOrganizer = ev.IsOrganizer;
            this.IsReminderOn = ev.IsReminderOn;
            this.LastModifiedDateTime = ev.LastModifiedDateTime;
            this.Location = ev.Location;
            this.Organizer = ev.Organizer;
            this.OriginalEndTimeZone = ev.OriginalEndTimeZone;
            this.OriginalStartTimeZone = ev.OriginalStartTimeZone;
            this.Recurrence = ev.Recurrence;
            this.ReminderMinutesBeforeStart = ev.ReminderMinutesBeforeStart;
            this.ResponseRequested = ev.ResponseRequested;
            this.ResponseStatus = ev.ResponseStatus;
            this.Sensitivity = ev.Sensitivity;
            this.SingleValueExtendedProperties = ev.SingleValueExtendedProperties;
            this.MultiValueExtendedProperties= ev.MultiValueExtendedProperties;
            this.SeriesMasterId = ev.SeriesMasterId;
            this.ShowAs = ev.ShowAs;
            this.Start = ev.Start;
            this.Type = ev.Type;
            this.WebLink = ev.WebLink;

            this.Attendees = ev.Attendees;
            this.IsOnlineMeeting = ev.IsOnlineMeeting;
            this.OnlineMeeting = ev.OnlineMeeting;
            this.OnlineMeetingProvider = ev.OnlineMeetingProvider;
            this.OnlineMeetingUrl = ev.OnlineMeetingUrl;
        }
        /// <summary>
        /// Creates an empty event that carries only the local appointment id; MapToRemoteEvent
        /// fills in the rest.
        /// </summary>
        public DtoExtendetGraphEvent(int appointmentId)
        {
            AlvedorTerminId = appointmentId;
        }
        public DtoExtendetGraphEvent(Event ev, int appointmentId) : this(ev)
        {
            AlvedorTerminId = appointmentId;
        }

        /// <summary>
        /// Null when the event was built from a Graph event alone.
        /// </summary>
        public int? AlvedorTerminId { get; set; }
        public ChangeType ChangeType { get; set; }
        
        /// <summary>
        /// Takes the first four bytes of the SHA-256 digest of the UTF-8 payload JSON as an int,
        /// read in the platform's byte order; equal JSON always gives equal values, and different
        /// JSON gives equal values only by collision.
        /// </summary>
        public int GetPayloadHashCode()
        {
            var hash = GetPayloadJson();
            return BitConverter.ToInt32(SHA256.HashData(Encoding.UTF8.GetBytes(hash)),0);
        }
        public string GetPayloadJson()
        {
            var resolver = new IgnorePropertiesResolver(
                "Id", "ChangeKey", "ChangeType", "AlvedorTerminId", 
                "CreatedDateTime", "LastModifiedDateTime", "ICalUId",
                "Location", "Locations", "BackingStore", "HasAttachments", "IsOrganizer",
                "Organizer", "ShowAs", "WebLink", "Organizer", 
                "OriginalEndTimeZone", "OriginalStartTimeZone", "Type","Uid","BodyPreview",
                "Categories", "ResponseStatus", "IsOrganizer", "SingleValueExtendedProperties","PayloadHash");
            // Reminder and sensitivity names are added exactly for online meetings or events with
            // attendees, which are the events for which MapFromRemoteEvent never takes the
            // reminder into the local entry.
            if ((IsOnlineMeeting ?? false) || !Attendees.IsNullOrEmpty())
            {
                resolver.Add(nameof(ReminderMinutesBeforeStart));
                resolver.Add(nameof(IsReminderOn));
                resolver.Add(nameof(Sensitivity));
            }

            var json = JsonConvert.SerializeObject(
                this,
                new JsonSerializerSettings
                {
                    ContractResolver = resolver
                }).Trim();

            return json;
        }
    }
}

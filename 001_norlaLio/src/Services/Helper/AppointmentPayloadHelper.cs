/*
 * Builds the request body for creating or updating a remote event from a local appointment.
 * GetRequestBody maps the appointment with MapToRemoteEvent, tags the event with the local
 * appointment id under a property id supplied by the injected service, and adds a location from
 * the address unless the event is an online meeting.
 */
using norlaLio.Services.Contracts;
using norlaLio.Services.Dto;
using Microsoft.Extensions.Logging;
using Microsoft.Graph.Models;

namespace norlaLio.Services.Helper
{
    public class AppointmentPayloadHelper : IAppointmentPayloadHelper
    {
        private readonly ILogger<AppointmentPayloadHelper> _logger;
        private readonly IAlvedorTerminSingleValueExtendedPropertyService _alvedorTerminSingleValueExtendedPropertyService;
        public AppointmentPayloadHelper(ILogger<AppointmentPayloadHelper> logger, IAlvedorTerminSingleValueExtendedPropertyService alvedorTerminSingleValueExtendedPropertyService)
        {
            _logger = logger;
            _alvedorTerminSingleValueExtendedPropertyService = alvedorTerminSingleValueExtendedPropertyService;
        }
        public Event GetRequestBody(DtoLocalAppointment appointment, bool isOnlineMeeting)
        {
            _logger.LogTrace("{Method}({param1})", nameof(GetRequestBody), appointment);

            DtoExtendetGraphEvent eventBody = appointment.MapToRemoteEvent();
            eventBody.SingleValueExtendedProperties ??= new();
            // The tag is appended to any icon property MapToRemoteEvent already added, so the
            // event can carry both entries.
            eventBody.SingleValueExtendedProperties.Add(new SingleValueLegacyExtendedProperty()
            {
                Id = _alvedorTerminSingleValueExtendedPropertyService.IdString,
                Value = appointment.TerminId.ToString()
            });

            if (!isOnlineMeeting)
            {
                eventBody.Location = GetLocation(appointment);
            }

            return eventBody;
        }
        /// <summary>
        /// Returns null when there is no address; the display name uses the same "street, postcode
        /// city" form as the address line in the event body.
        /// </summary>
        private Location? GetLocation(DtoLocalAppointment alvedorTermin)
        {
            _logger.LogTrace("{Method}({param1})", nameof(GetLocation), alvedorTermin);
            if (alvedorTermin.Adresse == null) return null;
            Location location = new Location();
            location.DisplayName = alvedorTermin.Adresse.Strasse + ", " + alvedorTermin.Adresse.Postleitzahl + " " + alvedorTermin.Adresse.Ort;
            location.Address = new PhysicalAddress()
            {
                Street = alvedorTermin.Adresse.Strasse,
                PostalCode = alvedorTermin.Adresse.Postleitzahl,
                City = alvedorTermin.Adresse.Ort,
                CountryOrRegion = alvedorTermin.Adresse.Land
            };
            return location;
        }
    }
}

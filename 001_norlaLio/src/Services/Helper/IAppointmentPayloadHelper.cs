/*
 * Builds a Graph Event request body from a local appointment, optionally as an online meeting.
 */
using norlaLio.Services.Dto;
using Microsoft.Graph.Models;

namespace norlaLio.Services.Helper
{
    public interface IAppointmentPayloadHelper
    {
        Event GetRequestBody(DtoLocalAppointment appointment, bool isOnlineMeeting);
    }
}

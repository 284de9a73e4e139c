/*
 * Links a local appointment id to a remote event id and its optional iCal UID.
 */
namespace norlaLio.Services.LocalDbServices.Appointmentservices;

public class DtoEventMitAlvedorTerminid
{
    public int AlvedorTerminId { get; set; }

    public string RemoteEventId { get; set; }
    public string? RemoteIcalUId { get; set; }
}

/*
 * Local appointment that also carries the remote event's ids, a payload hash and meeting flags.
 * Equality extends the base comparison with the iCal UID and the escaped remote id.
 */
using norlaLio.Services.Office365;

namespace norlaLio.Services.Dto;

public class DtoLocalSyncedAppointment : DtoLocalAppointment
{
    public string RemoteIcalUid { get; set; }
    public string RemoteId { get; set; }
    public int? PayloadHashCode { get; set; }
    public bool IsOnlineMeeting { get; set; }
    public bool IsRemoteManaged { get; set; }
    public bool IsOnlineSharedEvent { get; set; }

    public override bool Equals(object obj)
    {
        if (obj is null || GetType() != obj.GetType()) return false;

        if (ReferenceEquals(this, obj)) return true;

        var other = (DtoLocalSyncedAppointment)obj;
        return Equals(other);
    }

    /// <summary>
    /// RemoteId values that escape to the same string count as equal. PayloadHashCode and the three
    /// flags do not take part in the comparison.
    /// </summary>
    private bool Equals(DtoLocalSyncedAppointment other)
    {
        return base.Equals(other) && RemoteIcalUid == other.RemoteIcalUid &&
               EventIdConverter.GetEscapedEventId(RemoteId) == EventIdConverter.GetEscapedEventId(other.RemoteId);
    }

    public override int GetHashCode()
    {
        // Hashes the escaped RemoteId, just as Equals compares it, so equal objects get equal
        // hashes.
        return HashCode.Combine(base.GetHashCode(), RemoteIcalUid, EventIdConverter.GetEscapedEventId(RemoteId));
    }
}

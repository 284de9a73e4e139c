using ralleMex.Models;

namespace norlaLio.Models.Entities;

/// <summary>
/// Links an AlvedorTerminId to a remote event per Benutzer. The flags and EventHash are nullable
/// and may be unset.
/// </summary>
public class Office365SyncTermine
{
    public int Id { get; set; }
    public int? AlvedorTerminId { get; set; }
    public string Benutzer { get; set; }
    public MontStrgPer MontStrgPer { get; set; }
    public string RemoteEventId { get; set; }
    public string ICalUId { get; set; }
    public DateTime? SyncDate { get; set; }
    public bool? Deleted { get; set; }
    public Boolean? IsOnlineMeeting { get; set; }
    public Boolean? IsRemoteManagedMeeting { get; set; }
    public int? EventHash { get; set; }
}

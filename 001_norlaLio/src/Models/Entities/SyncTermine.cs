#nullable disable

namespace norlaLio.Models.Entities;

/// <summary>
/// Links an AlvedorTerminId to external ids per Benutzer. Deleted and Role may be null.
/// </summary>
public class SyncTermine
{
    public int Id { get; set; }
    public int? AlvedorTerminId { get; set; }
    public string Benutzer { get; set; }
    public string SyncTerminId { get; set; }
    public string SyncItemId { get; set; }
    public string SyncExtendedId { get; set; }
    public DateTime? SyncDate { get; set; }
    public int? Role { get; set; }
    public bool? Deleted { get; set; }
}

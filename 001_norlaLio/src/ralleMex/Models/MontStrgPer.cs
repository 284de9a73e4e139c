/*
 * Ties one appointment, through FkTerminId and the Termin navigation, to a person number and kind,
 * along with the Office365SyncTermine entries for that assignment.
 */
using System.Collections.Generic;
using norlaLio.Models.Context;
using norlaLio.Models.Entities;

namespace ralleMex.Models;

public class MontStrgPer
{
    /// <summary>
    /// Starts with an empty set so callers can add entries at once, though the property stays
    /// nullable and can be replaced.
    /// </summary>
    public MontStrgPer()
    {
        Office365SyncTermine = new HashSet<Office365SyncTermine>();
    }

    public int Id { get; set; }

    public MontStrgTermine? Termin { get; set; }

    public int? FkTerminId { get; set; }

    public string? PersNr { get; set; }

    public int? PersArt { get; set; }

    public ICollection<Office365SyncTermine>? Office365SyncTermine { get; set; }
}

/*
 * Log row linked to exactly one MontJourn through a non-nullable MontJournId.
 */
#nullable disable

namespace norlaLio.Models.Entities;

public class MontJournMobLog
{
    public int Id { get; set; }
    public int MontJournId { get; set; }
    public MontJourn MontJourn { get; set; }
}

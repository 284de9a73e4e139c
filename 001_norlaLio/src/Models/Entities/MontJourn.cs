/*
 * Journal entity with optional TerminId and Status and a set of MontJournMobLog rows that starts
 * out empty.
 */
using norlaLio.Models.Entities;

#nullable disable

namespace norlaLio.Models.Entities;

public class MontJourn
{
    public MontJourn()
    {
        MobLogs = new HashSet<MontJournMobLog>();
    }

    public int MontJournId { get; set; }
    public int? TerminId { get; set; }
    public short? Status { get; set; }
    public ICollection<MontJournMobLog> MobLogs { get; set; }
}

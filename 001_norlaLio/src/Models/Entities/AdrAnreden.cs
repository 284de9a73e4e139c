/*
 * Lookup entity pairing an integer AnredeId with its Anrede text.
 */
#nullable disable

namespace norlaLio.Models.Entities;

public class AdrAnreden
{
    public int AnredeId { get; set; }
    public string Anrede { get; set; }
}

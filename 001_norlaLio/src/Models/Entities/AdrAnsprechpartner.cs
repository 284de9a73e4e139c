/*
 * Contact person of an address: the Adresse navigation comes from AdressVerknueft, AdrNrGes holds
 * the address key, and AnredeId optionally points to an AdrAnreden row.
 */
using norlaLio.Models.Entities;

#nullable disable

namespace norlaLio.Models.Entities;

public class AdrAnsprechpartner : AdressVerknueft
{
    /// <summary>
    /// Kontakte starts as an empty set, so new contacts can be added directly.
    /// </summary>
    public AdrAnsprechpartner()
    {
        Kontakte = new HashSet<AdrKontakte>();
    }

    public long AnsprechpartnerId { get; set; }
    public string AdrNrGes { get; set; }
    public string Nachname { get; set; }
    public string Vorname { get; set; }
    public string Zusatz { get; set; }
    public string Bemerkung { get; set; }
    public int? AnredeId { get; set; }
    public AdrAnreden Anrede { get; set; }
    public ICollection<AdrKontakte> Kontakte { get; set; }
}

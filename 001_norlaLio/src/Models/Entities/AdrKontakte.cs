/*
 * Contact entry tied to an address by AdrNrGes and optionally to a contact person by
 * AnsprechpartnerId. Kontaktart and KontaktartTyp classify the value kept in Kontakt.
 */
using norlaLio.Models.Entities;

#nullable disable

namespace norlaLio.Models.Entities;

public class AdrKontakte : AdressVerknueft
{
    public int KontaktId { get; set; }
    public string AdrNrGes { get; set; }
    public Kontaktart Kontaktart { get; set; }
    public string Kontakt { get; set; }
    public string KontaktName { get; set; }
    public string Bemerkung { get; set; }
    public string TelNrN { get; set; }
    public long? AnsprechpartnerId { get; set; }
    public KontaktartTyp KontaktartTyp { get; set; }
}

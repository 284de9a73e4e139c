/*
 * Address entity with name and street fields, optional links to two AdrOrte rows (Ort and OrtPstf)
 * and to up to three AdrKontakte rows. It also holds collections of its contact persons and
 * contacts.
 */
using norlaLio.Models.Entities;

#nullable disable

namespace norlaLio.Models.Entities;

public class AdrAdressen
{
    /// <summary>
    /// Starting both collections as empty sets lets callers add children without a null check.
    /// </summary>
    public AdrAdressen()
    {
        Ansprechpartner = new HashSet<AdrAnsprechpartner>();
        Kontakte = new HashSet<AdrKontakte>();
    }

    public string AdrNrGes { get; set; }
    public string AdrNrA { get; set; }
    public short? AdrNrN { get; set; }
    public string Name { get; set; }
    public string Vorname { get; set; }
    public string Zusatz { get; set; }
    public string Strasse { get; set; }
    public string StrassePstf { get; set; }
    public int? OrtId { get; set; }
    public AdrOrte Ort { get; set; }
    public int? OrtPstfId { get; set; }
    public AdrOrte OrtPstf { get; set; }
    public string Hinweis { get; set; }
    /// <summary>
    /// BriefanredeId has no navigation property in this class.
    /// </summary>
    public int? BriefanredeId { get; set; }
    public int? Kontakt1Id { get; set; }
    public AdrKontakte Kontakt1 { get; set; }
    public int? Kontakt2Id { get; set; }
    public AdrKontakte Kontakt2 { get; set; }
    public int? Kontakt3Id { get; set; }
    public AdrKontakte Kontakt3 { get; set; }

    public ICollection<AdrAnsprechpartner> Ansprechpartner { get; set; }
    public ICollection<AdrKontakte> Kontakte { get; set; }
}

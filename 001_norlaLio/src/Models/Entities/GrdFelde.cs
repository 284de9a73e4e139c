/*
 * Entity storing a GrdNummer and GrdInhalt pair under a long Id, optionally scoped by Benutzer,
 * Mandant and a GrunddatenTyp, with a byte-array UpsizeTs and a nullable Zeitstempel.
 */
#nullable disable

namespace norlaLio.Models.Entities;

public class GrdFelde
{
    public string GrdNummer { get; set; }
    public string GrdInhalt { get; set; }
    public byte[] UpsizeTs { get; set; }
    public long Id { get; set; }
    public string Benutzer { get; set; }
    public string Mandant { get; set; }
    public GrunddatenTyp? Typ { get; set; }
    public DateTime? Zeitstempel { get; set; }
}

/*
 * Short-backed Grunddaten scope codes 0, 10 and 20: Allgemein, MandantBezogen and BenutzerBezogen.
 */
namespace norlaLio.Models.Entities
{
    public enum GrunddatenTyp : short
    {
        Allgemein = 0,
        MandantBezogen = 10,
        BenutzerBezogen = 20
    }
}

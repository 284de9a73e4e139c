/*
 * Transfer object for one contact: its KontaktArt and KontaktArtTyp from the service enums, a
 * label and the value.
 */
using norlaLio.Services.Enum;

namespace norlaLio.Services.Dto
{
    public class DtoKontakt
    {
        public KontaktArt Kontaktart { get; set; }
        public KontaktArtTyp KontaktartTyp { get; set; }
        public string Kontaktbezeichnung { get; set; }
        public string Kontaktwert { get; set; }
    }
}

/*
 * Location entity holding country, postal code fields and place name, plus the addresses that
 * refer to it.
 */
using norlaLio.Models.Entities;

#nullable disable

namespace norlaLio.Models.Entities;

public class AdrOrte
{
    public int OrtId { get; set; }
    public string Land { get; set; }
    public string PLZ { get; set; }
    public string PLZN { get; set; }
    public string Ort { get; set; }
    public ICollection<AdrAdressen> Adressen { get; set; }
}

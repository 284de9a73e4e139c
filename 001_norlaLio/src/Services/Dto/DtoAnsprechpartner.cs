/*
 * Contact person of an appointment; GetBody lists its salutation, names and every contact entry.
 */
namespace norlaLio.Services.Dto;

public class DtoAnsprechpartner
{
    public string? Anrede { get; set; }
    public string? Vorname { get; set; }
    public string? Nachname { get; set; }
    public List<DtoKontakt> Kontakte { get; set; } = new();
}

/*
 * Address data of an appointment with up to three contact entries; GetBody and GetLocation turn it
 * into event body text and location.
 */
namespace norlaLio.Services.Dto;

public class DtoAdresse
{
    public string? Name { get; set; }
    public string? Vorname { get; set; }
    public string? Strasse { get; set; }
    public string? Postleitzahl { get; set; }
    public string? Ort { get; set; }
    public string? Land { get; set; }
    public DtoKontakt? Kontakt1 { get; set; }
    public DtoKontakt? Kontakt2 { get; set; }
    public DtoKontakt? Kontakt3 { get; set; }
}

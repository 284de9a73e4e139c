/*
 * User transfer object with name, BenutzerKuerzel, Personalnummer and a ZugelasseneMandanten list.
 */
namespace norlaLio.Services.Dto;

public class DtoAlvedorUser
{
    public string Name { get; set; }
    public string BenutzerKuerzel { get; set; }
    public string Personalnummer { get; set; }
    public List<string> ZugelasseneMandanten { get; set; }
}

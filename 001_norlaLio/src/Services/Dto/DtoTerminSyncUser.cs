/*
 * User to synchronize: needs an e-mail address and keeps a delta link between runs.
 */
namespace norlaLio.Services.Dto;

public class DtoTerminSyncUser : DtoAlvedorUser
{
    public required string eMailAddress { get; set; }

    /// <summary>
    /// Uses Personalnummer unless it is null or empty; otherwise BenutzerKuerzel.
    /// </summary>
    public string MontStrgPersPersNrEntry => !string.IsNullOrEmpty(Personalnummer) ? Personalnummer : BenutzerKuerzel;
    public string Office365DeltaLink { get; set; }
}

/*
 * Join entity that links one LogBenutzer to one LogFirman by their ids, so users and companies
 * relate many-to-many.
 */
using norlaLio.Models.Context;

namespace ralleMex.Models;

public class LogFirmenZugang
{
    public int Id { get; set; }

    public int BenutzerId { get; set; }

    public int FirmenId { get; set; }

    public virtual LogBenutzer Benutzer { get; set; } = null!;

    public virtual LogFirman Firmen { get; set; } = null!;
}

/*
 * Entity for a company row with a code, a name, an optional image and the user-access rows that
 * point to it.
 */
using System.Collections.Generic;
using norlaLio.Models.Context;

namespace ralleMex.Models;

public class LogFirman
{
    public int FirmenId { get; set; }

    public string? FirmenKuerzel { get; set; }

    public string? FirmenBezeichnung { get; set; }

    public byte[]? Bild { get; set; }

    public virtual ICollection<LogFirmenZugang> LogFirmenZugangs { get; set; } = new List<LogFirmenZugang>();
}

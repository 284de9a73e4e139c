/*
 * Entity pairing a non-null string GrdFeld with an optional string GrdInhalt.
 */
using norlaLio.Models.Context;

namespace ralleMex.Models;

public class LogGrunddaten
{
    public string GrdFeld { get; set; } = null!;

    public string? GrdInhalt { get; set; }
}

/*
 * EF Core value converter that stores TerminTyp as a one-letter string and reads it back. The two
 * private switches mirror each other for the nine named types.
 */
using norlaLio.Models.Enum;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace norlaLio.Models;
public class TerminTypConverter : ValueConverter<TerminTyp, string>
{
    /// <summary>
    /// The third base argument passes no mapping hints.
    /// </summary>
    public TerminTypConverter() : base(
        a => ConvertFromTerminTyp(a),
        s => ConvertToTerminTyp(s),
        null
        )
    { }

    /// <summary>
    /// Matching is case-sensitive. Null, empty, lowercase or unknown codes all become
    /// NichtDefiniert; for example "p" gives NichtDefiniert, not Projekt.
    /// </summary>
    private static TerminTyp ConvertToTerminTyp(string status)
    {
        return status switch
        {
            "P" => TerminTyp.Projekt,
            "R" => TerminTyp.Regie,
            "W" => TerminTyp.Wartung,
            "O" => TerminTyp.Sonstige,
            "U" => TerminTyp.Urlaub,
            "S" => TerminTyp.Schule,
            "T" => TerminTyp.Telefonat,
            "K" => TerminTyp.Krank,
            "B" => TerminTyp.Benutzereigen,
            _ => TerminTyp.NichtDefiniert
        };
    }

    /// <summary>
    /// Every other value, including NichtDefiniert, is written as an empty string.
    /// ConvertToTerminTyp reads that back as NichtDefiniert, so this case round-trips.
    /// </summary>
    private static string ConvertFromTerminTyp(TerminTyp typ)
    {
        return typ switch
        {
            TerminTyp.Projekt => "P",
            TerminTyp.Regie => "R",
            TerminTyp.Wartung => "W",
            TerminTyp.Sonstige => "O",
            TerminTyp.Urlaub => "U",
            TerminTyp.Schule => "S",
            TerminTyp.Telefonat => "T",
            TerminTyp.Krank => "K",
            TerminTyp.Benutzereigen => "B",
            _ => ""
        };
    }
}

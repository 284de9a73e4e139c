namespace norlaLio.Services.Enum;

/// <summary>
/// Matches KontaktartTyp values and short backing, so direct casts line up.
/// </summary>
public enum KontaktArtTyp : short
{
	/// <summary>
	/// Keine Kontaktart zugeordnet
	/// </summary>
	None = -1,
	/// <summary>
	/// private Kontaktart
	/// </summary>
	Privat = 0,
	/// <summary>
	/// geschaeftliche Kontaktart
	/// </summary>
	Geschaeftlich = 1
}

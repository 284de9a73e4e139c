namespace norlaLio.Services.Enum;

/// <summary>
/// Uses the same numbers as Kontaktart, so casts between the two keep their meaning.
/// </summary>
public enum KontaktArt
{
	/// <summary>
	/// Keine Kontaktart zugeordnet
	/// </summary>
	None = -1,
	Telefon = 0,
	Fax = 1,
	Mail = 2,
	Internet = 3,
	Mobil = 4,
	Info = 5
}

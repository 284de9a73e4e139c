namespace norlaLio.Models.Entities;

/// <summary>
/// default(Kontaktart) is Telefon, not OhneZuordnung, because OhneZuordnung is -1.
/// </summary>
public enum Kontaktart
{
	/// <summary>
	/// Keine Kontaktart zugeordnet
	/// </summary>
	OhneZuordnung = -1,
	Telefon = 0,
	Fax = 1,
	EMail = 2,
	Internet = 3,
	Mobil = 4,
	Bemerkung = 5
}

/// <summary>
/// Backed by short, unlike Kontaktart.
/// </summary>
public enum KontaktartTyp : short
{
	/// <summary>
	/// Keine Kontaktarttyp zugeordnet
	/// </summary>
	OhneZuordnung = -1,
	/// <summary>
	/// private Kontaktart
	/// </summary>
	Privat = 0,
	/// <summary>
	/// geschaeftliche Kontaktart
	/// </summary>
	Geschaeftlich = 1
}

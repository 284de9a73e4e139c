namespace norlaLio.Models.Enum;

/// <summary>
/// Diese Terminart gibt an
/// welche Art der beZahlung
/// zugeordnet ist.
/// </summary>
public enum TerminTyp
{
	/// <summary>
	/// Projekt
	/// </summary>
	Projekt = 0,
	/// <summary>
	/// Regie   
	/// </summary>
	Regie = 1,
	/// <summary>
	/// Wartung   
	/// </summary>
	Wartung = 2,
	/// <summary>
	/// Urlaub   
	/// </summary>
	Urlaub = 3,
	/// <summary>
	/// Krank    
	/// </summary>
	Krank = 4,
	/// <summary>
	/// Schule   
	/// </summary>
	Schule = 5,
	/// <summary>
	/// Telefonat   
	/// </summary>
	Telefonat = 6,
	/// <summary>
	/// Sonstige  
	/// </summary>
	Sonstige = 7,
	/// <summary>
	/// Nicht definiert
	/// </summary>
	NichtDefiniert = 8,
	/// <summary>
	/// Benutzereigen
	/// </summary>
	Benutzereigen = 9,
	/// <summary>
	/// Nicht zugewiesen
	/// </summary>
	NichtZugewiesen = -1,
}

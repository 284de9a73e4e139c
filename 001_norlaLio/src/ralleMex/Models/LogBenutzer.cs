/*
 * Entity for a user row that holds a required short login code, optional names, sync settings and
 * its company-access rows.
 */
using System.Collections.Generic;
using norlaLio.Models.Context;

namespace ralleMex.Models;

public class LogBenutzer
{
    public int Id { get; set; }

    /// <summary>
    /// The required modifier makes every object initializer set this value.
    /// </summary>
    public required string Anmeldekuerzel { get; set; }

    public string? Vorname { get; set; }

    public string? Nachname { get; set; }

    public short UseSync { get; set; }

    public string? SyncEmailAdresse { get; set; }

    public string? ExchangeSyncState { get; set; }

    public virtual ICollection<LogFirmenZugang> LogFirmenZugangs { get; set; } = new List<LogFirmenZugang>();
}

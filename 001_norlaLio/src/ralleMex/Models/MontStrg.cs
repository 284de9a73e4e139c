/*
 * Entity for an appointment row keyed by TerminId, with kind, type, status, person number,
 * description, address and from, to and follow-up dates. Every field except the key is nullable,
 * Wv included, while MontStrgTermine declares Wv as a non-null bool and has no Relation field.
 */
using System;
using norlaLio.Models.Context;

namespace ralleMex.Models;

public class MontStrg
{
    public int TerminId { get; set; }

    public string? Art { get; set; }

    public string? Typ { get; set; }

    public string? Status { get; set; }

    public string? TypNr { get; set; }

    public string? PersNr { get; set; }

    public string? TerminArt { get; set; }

    public bool? Wv { get; set; }

    public string? Kurzbezeichnung { get; set; }

    public string? Beschreibung { get; set; }

    public string? TerminDauertermin { get; set; }

    public bool? Relation { get; set; }

    public string? Adresse { get; set; }

    public short? WartMk { get; set; }

    public string? WartTerminNr { get; set; }

    public DateTime? TerminVon { get; set; }

    public DateTime? TerminBis { get; set; }

    public DateTime? Wvdatum { get; set; }

    public byte[]? UpsizeTs { get; set; }
}

/*
 * Entity for a staff row keyed by PersonalNr. PersonalContext maps it onto the Personal table,
 * with column names, lengths, SQL types and database defaults. Almost every field is nullable, so
 * a row may lack any detail except the key and Unproduktiv.
 */
using System;

namespace ralleMex.Models;

public class Personal
{
    /// <summary>
    /// Mapped in PersonalContext as the primary key, using a named, non-clustered key constraint.
    /// </summary>
    public int PersonalNr { get; set; }

    public string? Name { get; set; }

    public string? Strasse { get; set; }

    public string? Plz { get; set; }

    public string? Ort { get; set; }

    public string? Telefon { get; set; }

    public DateTime? Geburtstag { get; set; }

    public DateTime? Anstellung { get; set; }

    /// <summary>
    /// Stundensatz and GesStundensatz map to money columns with a database default of 0.
    /// </summary>
    public decimal? Stundensatz { get; set; }

    public double? Insgemeinkosten { get; set; }

    public decimal? GesStundensatz { get; set; }

    /// <summary>
    /// The database default is 1.0. A null value on insert leads EF to omit the column, so the row
    /// receives 1.0.
    /// </summary>
    public double? StdKorrFaktor { get; set; }

    public byte[]? PersBild { get; set; }

    public string? PersSozVersNr { get; set; }

    public string? PersZusHinweis { get; set; }

    public bool? Konv2Euro { get; set; }

    /// <summary>
    /// Mapped to a fixed-length 8-byte column named upsize_ts.
    /// </summary>
    public byte[]? UpsizeTs { get; set; }

    public DateTime? Austritt { get; set; }

    public string? LohnGruppe { get; set; }

    public int? StammKst { get; set; }

    public string? ArbZeitGruppe { get; set; }

    public string? UserErfasst { get; set; }

    public DateTime? DatumErfasst { get; set; }

    public string? UserAenderung { get; set; }

    public DateTime? DatumAenderung { get; set; }

    public string? AdrKuerzel { get; set; }

    public string? PersBemerkung1 { get; set; }

    public string? PersBemerkung2 { get; set; }

    public string? PersBemerkung3 { get; set; }

    public string? PersBemerkung4 { get; set; }

    public string? PersBemerkung5 { get; set; }

    public double? PersRestUrlaub { get; set; }

    public double? PersJahresUrlaub { get; set; }

    public double? PersUeberstundenVorjahr { get; set; }

    public double? PersUeberstundenAktivjahr { get; set; }

    public int? FkRegelarbeitszeit { get; set; }

    /// <summary>
    /// A string of at most 8 characters in column BenutzerID, not an int like LogBenutzer.Id.
    /// </summary>
    public string? BenutzerId { get; set; }

    public string? PersArtikelNr { get; set; }

    public short? NullOk { get; set; }

    public string? MobDeviceId { get; set; }

    public string? MobMonteurLager { get; set; }

    public string? SortIdx { get; set; }

    public short? BlueZone { get; set; }

    public short? BlueZoneStartAdresse { get; set; }

    public int? Abteilung { get; set; }

    public int? StammLohnartId { get; set; }

    public string? Email { get; set; }
    /// <summary>
    /// Non-null and not configured in PersonalContext, so EF maps it by convention.
    /// </summary>
    public bool Unproduktiv { get; set; }
}

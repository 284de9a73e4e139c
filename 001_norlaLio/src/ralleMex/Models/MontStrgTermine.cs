/*
 * Full appointment entity holding timing, classification, customer-reminder settings, colour
 * marking, series links, create and edit stamps and sync state. MontStrgPers lists the person
 * assignments that point back to it through MontStrgPer.Termin.
 */
using System;
using System.Collections.Generic;
using norlaLio.Models.Context;
using norlaLio.Models.Enum;

namespace ralleMex.Models;

public class MontStrgTermine
{
    public int TerminId { get; set; }

    public string? Art { get; set; }

    /// <summary>
    /// Typed as the TerminTyp enum, unlike the plain string Typ in MontStrg. A null value means no
    /// type is set.
    /// </summary>
    public TerminTyp? Typ { get; set; }

    public string? Status { get; set; }

    public string? TypNr { get; set; }

    public string? TerminArt { get; set; }

    /// <summary>
    /// Non-null, so a new object holds false unless it is set.
    /// </summary>
    public bool Wv { get; set; }

    public string? Kurzbezeichnung { get; set; }

    public string? Beschreibung { get; set; }

    public string? TerminDauertermin { get; set; }

    public string? Adresse { get; set; }

    public short? WartMk { get; set; }

    public string? WartTerminNr { get; set; }

    public DateTime? TerminVon { get; set; }

    public DateTime? TerminBis { get; set; }

    public DateTime? Wvdatum { get; set; }

    public bool Private { get; set; }

    public bool InternExtern { get; set; }

    public int? Bstatus { get; set; }

    public int? Btyp { get; set; }

    public int? TerminSerieId { get; set; }

    public string? Createuser { get; set; }

    public DateTime? Createdate { get; set; }

    public string? Edituser { get; set; }

    public DateTime? Editdate { get; set; }

    public int? Raz { get; set; }

    /// <summary>
    /// SyncItemId and SyncDate hold the sync state for this appointment. Both are null until set.
    /// </summary>
    public string? SyncItemId { get; set; }

    public DateTime? SyncDate { get; set; }

    public int? Idserie { get; set; }

    public bool? AusSerieEntfernt { get; set; }

    public int? PictureIndex { get; set; }

    public bool? KundenTerminErinnerungAktiv { get; set; }

    public short? KundenTerminErinnerungArt { get; set; }

    public string? KundenTerminErinnerungEmpfaenger { get; set; }

    public DateTime? KundenTerminErinnerungDatum { get; set; }

    public string? KundenTerminErinnerungErfolgreichVersendet { get; set; }

    public short? Weiterverarbeitet { get; set; }

    public short? FarbkennzeichnungIconIndex { get; set; }

    public string? FarbkennzeichnungBeschreibung { get; set; }

    public short? FolgeTermin { get; set; }

    public bool? FremdTermin { get; set; }

    public long? FkAnsprechpartnerId { get; set; }

    public short? Anlagenart { get; set; }
    /// <summary>
    /// Has no initializer, so it is null on a new object until someone assigns it.
    /// </summary>
    public ICollection<MontStrgPer>? MontStrgPers { get; set; }

}

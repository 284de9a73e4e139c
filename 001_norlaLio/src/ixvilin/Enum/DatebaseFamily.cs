/*
 * Enumerates the ixvilin data families. Their implicit int values follow declaration order, so
 * Adressen is 0 and ArtikeldatenbankSql is 25. Inserting or reordering members shifts every later
 * value, which matters wherever these numbers are stored or compared.
 */
using System;

namespace norlaLio.ixvilin.Enum
{
    /// <summary>
    /// Zuordnungsmöglichkeiten der ixvilin Datenfamilien
    /// </summary>
    public enum DatebaseFamily
    {
        Adressen,
        Projekt,
        Regie,
        Journal,
        Grunddaten,
        Bestelldaten,
        Barverkauf,
        BarverkaufProtokoll,
        Wartung,
        Geschichte,
        Termindaten,
        Archivdaten,
        Preisspiegel,
        Hauptlager,
        HauptlagerProtokoll,
        Referenzdaten,
        Personal,
        Bautagebuch,
        Geraete,
        Eingangsrechnungsbuch,
        Aktivitaetenmanagement,
        Montageauftragsjournal,
        Artikelverzeichnis,
        Benutzerdaten,
        Katalogssteuerdatei,
        ArtikeldatenbankSql
    }
}

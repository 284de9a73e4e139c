-- Stand-in for the ixvilin SQL Server database (SQLite, file ixvilin.db): the tables the service's six contexts map, with seed rows for a run.
-- Like the real database it has no foreign keys. Dates are TEXT 'yyyy-MM-dd HH:mm:ss'; 1900-01-01 is the "no date" value.

-- UserContext
CREATE TABLE "logBenutzer" (
    "id" INTEGER PRIMARY KEY,
    "Anmeldekuerzel" TEXT NOT NULL,
    "Vorname" TEXT NULL,
    "Nachname" TEXT NULL,
    "useSync" INTEGER NOT NULL,
    "syncEmailAdresse" TEXT NULL,
    "ExchangeSyncState" TEXT NULL
);
CREATE UNIQUE INDEX "IX_logBenutzer" ON "logBenutzer" ("Anmeldekuerzel");

CREATE TABLE "logFirmen" (
    "firmenID" INTEGER PRIMARY KEY,
    "firmenKuerzel" TEXT NOT NULL,
    "firmenBezeichnung" TEXT NULL,
    "Bild" BLOB NULL
);
CREATE UNIQUE INDEX "IX_logFirmen" ON "logFirmen" ("firmenKuerzel");

CREATE TABLE "logFirmenZugang" (
    "ID" INTEGER PRIMARY KEY,
    "BenutzerID" INTEGER NOT NULL,
    "FirmenID" INTEGER NOT NULL
);

CREATE TABLE "logGrunddaten" (
    "GrdFeld" TEXT NOT NULL PRIMARY KEY,
    "GrdInhalt" TEXT NULL
);

-- TerminContext
CREATE TABLE "MontStrg" (
    "TerminID" INTEGER PRIMARY KEY,
    "Art" TEXT NULL,
    "Typ" TEXT NULL,
    "Status" TEXT NULL,
    "TypNr" TEXT NULL,
    "PersNr" TEXT NULL,
    "TerminArt" TEXT NULL,
    "WV" INTEGER NULL DEFAULT 0,
    "Kurzbezeichnung" TEXT NULL,
    "Beschreibung" TEXT NULL,
    "TerminDauertermin" TEXT NULL,
    "Relation" INTEGER NULL DEFAULT 0,
    "Adresse" TEXT NULL,
    "WartMK" INTEGER NULL DEFAULT 0,
    "WartTerminNr" TEXT NULL,
    "TerminVon" TEXT NULL,
    "TerminBis" TEXT NULL,
    "WVDatum" TEXT NULL,
    "upsize_ts" BLOB NULL
);

CREATE TABLE "MontStrgTermine" (
    "TerminID" INTEGER PRIMARY KEY,
    "Art" TEXT NULL,
    "Typ" TEXT NOT NULL DEFAULT 'O',
    "Status" TEXT NULL,
    "TypNr" TEXT NULL,
    "TerminArt" TEXT NULL,
    "WV" INTEGER NOT NULL,
    "Kurzbezeichnung" TEXT NULL,
    "Beschreibung" TEXT NULL,
    "TerminDauertermin" TEXT NULL,
    "Adresse" TEXT NULL,
    "WartMK" INTEGER NULL,
    "WartTerminNr" TEXT NULL,
    "TerminVon" TEXT NULL,
    "TerminBis" TEXT NULL,
    "WVDatum" TEXT NULL,
    "Private" INTEGER NOT NULL,
    "InternExtern" INTEGER NOT NULL,
    "BStatus" INTEGER NULL,
    "BTyp" INTEGER NULL,
    "TerminSerieID" INTEGER NULL,
    "Createuser" TEXT NULL,
    "Createdate" TEXT NULL,
    "Edituser" TEXT NULL,
    "Editdate" TEXT NULL,
    "RAZ" INTEGER NULL DEFAULT 0,
    "syncItemID" TEXT NULL,
    "SyncDate" TEXT NULL,
    "IDSerie" INTEGER NULL,
    "ausSerieEntfernt" INTEGER NULL,
    "PictureIndex" INTEGER NULL,
    "KundenTerminErinnerungAktiv" INTEGER NULL DEFAULT 0,
    "KundenTerminErinnerungArt" INTEGER NULL DEFAULT 0,
    "KundenTerminErinnerungEmpfaenger" TEXT NULL,
    "KundenTerminErinnerungDatum" TEXT NULL,
    "KundenTerminErinnerungErfolgreichVersendet" TEXT NULL,
    "weiterverarbeitet" INTEGER NULL DEFAULT 0,
    "FarbkennzeichnungIconIndex" INTEGER NULL DEFAULT -1,
    "FarbkennzeichnungBeschreibung" TEXT NULL,
    "FolgeTermin" INTEGER NULL DEFAULT 0,
    "FremdTermin" INTEGER NULL DEFAULT 0,
    "fkAnsprechpartnerID" INTEGER NULL,
    "Anlagenart" INTEGER NULL DEFAULT 2
);

-- fkTerminID and PersNr stay nullable as in ixvilin (the model makes them required as the
-- principal key of office365SyncTermine).
CREATE TABLE "MontStrgPers" (
    "ID" INTEGER PRIMARY KEY,
    "fkTerminID" INTEGER NULL,
    "PersNr" TEXT NULL,
    "PersArt" INTEGER NULL
);

CREATE TABLE "syncTermine" (
    "Id" INTEGER PRIMARY KEY,
    "AlvedorTerminId" INTEGER NULL,
    "Benutzer" TEXT NULL,
    "SyncTerminId" TEXT NULL,
    "SyncItemId" TEXT NULL,
    "SyncExtendedId" TEXT NULL,
    "SyncDate" TEXT NULL,
    "Role" INTEGER NULL,
    "Deleted" INTEGER NULL
);

-- As create_table.sql makes it on SQL Server. Benutzer must stay nullable: removing a participant
-- sets AlvedorTerminId and Benutzer of its sync rows to NULL until the service writes them back.
CREATE TABLE "office365SyncTermine" (
    "Id" INTEGER PRIMARY KEY,
    "AlvedorTerminId" INTEGER NULL,
    "Benutzer" TEXT NULL,
    "RemoteEventId" TEXT NULL,
    "ICalUId" TEXT NULL,
    "SyncDate" TEXT NULL,
    "Deleted" INTEGER NULL,
    "OnLineMeeting" INTEGER NULL,
    "RemoteManagedMeeting" INTEGER NULL,
    "EventHash" INTEGER NULL
);

-- GrunddatenContext
CREATE TABLE "GrdFelde" (
    "Id" INTEGER PRIMARY KEY,
    "GrdNummer" TEXT NULL,
    "GrdInhalt" TEXT NULL,
    "upsize_ts" BLOB NULL,
    "Benutzer" TEXT NULL,
    "Mandant" TEXT NULL,
    "Typ" INTEGER NULL,
    "Zeitstempel" TEXT NULL
);

CREATE TABLE "ServiceLog" (
    "ServiceName" TEXT NOT NULL,
    "Machine" TEXT NOT NULL,
    "MachineIpAdresses" TEXT NOT NULL,
    "AssemblyName" TEXT NULL,
    "Directory" TEXT NULL,
    "Timestamp" TEXT NOT NULL,
    "ProcessId" INTEGER NULL,
    "OS" TEXT NULL,
    "UserName" TEXT NULL,
    "AvailableDiskSpace" INTEGER NULL,
    "Version" TEXT NULL,
    "MemoryUsage" INTEGER NULL,
    "LogDirectory" TEXT NULL,
    "InfoText" TEXT NULL,
    "HeartBeatIntervalMinutes" INTEGER NULL,
    "Busy" INTEGER NULL,
    "ExecutingMandant" TEXT NULL,
    "LogLevel" TEXT NULL,
    "LogLevelLines" INTEGER NOT NULL,
    "LogLevelErrors" INTEGER NOT NULL,
    "LogLevelFatals" INTEGER NOT NULL,
    "LogLevelWarnings" INTEGER NOT NULL,
    "UpTimeSeconds" INTEGER NULL,
    PRIMARY KEY ("ServiceName", "Machine", "MachineIpAdresses")
);

-- PersonalContext (money columns as TEXT, how EF Core SQLite stores decimal)
CREATE TABLE "Personal" (
    "PersonalNr" INTEGER PRIMARY KEY,
    "Name" TEXT NULL,
    "Strasse" TEXT NULL,
    "Plz" TEXT NULL,
    "Ort" TEXT NULL,
    "Telefon" TEXT NULL,
    "Geburtstag" TEXT NULL,
    "Anstellung" TEXT NULL,
    "Stundensatz" TEXT NULL DEFAULT '0.0',
    "Insgemeinkosten" REAL NULL DEFAULT 0.0,
    "GesStundensatz" TEXT NULL DEFAULT '0.0',
    "StdKorrFaktor" REAL NULL DEFAULT 1.0,
    "PersBild" BLOB NULL,
    "PersSozVersNr" TEXT NULL,
    "PersZusHinweis" TEXT NULL,
    "Konv2Euro" INTEGER NULL,
    "upsize_ts" BLOB NULL,
    "Austritt" TEXT NULL,
    "LohnGruppe" TEXT NULL,
    "StammKST" INTEGER NULL,
    "ArbZeitGruppe" TEXT NULL,
    "UserErfasst" TEXT NULL,
    "DatumErfasst" TEXT NULL,
    "UserAenderung" TEXT NULL,
    "DatumAenderung" TEXT NULL,
    "AdrKuerzel" TEXT NULL,
    "PersBemerkung1" TEXT NULL,
    "PersBemerkung2" TEXT NULL,
    "PersBemerkung3" TEXT NULL,
    "PersBemerkung4" TEXT NULL,
    "PersBemerkung5" TEXT NULL,
    "PersRestUrlaub" REAL NULL,
    "PersJahresUrlaub" REAL NULL,
    "PersUeberstundenVorjahr" REAL NULL,
    "PersUeberstundenAktivjahr" REAL NULL,
    "fkRegelarbeitszeit" INTEGER NULL,
    "BenutzerID" TEXT NULL,
    "PersArtikelNr" TEXT NULL,
    "NullOK" INTEGER NULL DEFAULT 0,
    "mobDeviceID" TEXT NULL,
    "MobMonteurLager" TEXT NULL,
    "SortIDX" TEXT NULL,
    "BlueZone" INTEGER NULL DEFAULT 0,
    "BlueZoneStartAdresse" INTEGER NULL DEFAULT 0,
    "Abteilung" INTEGER NULL DEFAULT 0,
    "StammLohnartID" INTEGER NULL,
    "Email" TEXT NULL,
    "Unproduktiv" INTEGER NOT NULL
);

-- MontageauftragsJournalContext
CREATE TABLE "Montjourn" (
    "MontJournId" INTEGER PRIMARY KEY,
    "TerminId" INTEGER NULL,
    "Status" INTEGER NULL
);

CREATE TABLE "MontJournMobLog" (
    "Id" INTEGER PRIMARY KEY,
    "FkMontJournId" INTEGER NOT NULL
);

-- AdressContext
CREATE TABLE "AdrAdressen" (
    "AdrNrGes" TEXT NOT NULL PRIMARY KEY,
    "AdrNrA" TEXT NULL,
    "AdrNrN" INTEGER NULL,
    "Name" TEXT NULL,
    "Vorname" TEXT NULL,
    "Zusatz" TEXT NULL,
    "Strasse" TEXT NULL,
    "StrassePstf" TEXT NULL,
    "Ort" INTEGER NULL,
    "OrtPstf" INTEGER NULL,
    "Hinweis" TEXT NULL,
    "BriefanredeId" INTEGER NULL,
    "Kontakt1" INTEGER NULL,
    "Kontakt2" INTEGER NULL,
    "Kontakt3" INTEGER NULL
);

CREATE TABLE "AdrKontakte" (
    "KontaktId" INTEGER PRIMARY KEY,
    "AdrNrGes" TEXT NULL,
    "Kontaktart" INTEGER NOT NULL,
    "Kontakt" TEXT NULL,
    "KontaktName" TEXT NULL,
    "Bemerkung" TEXT NULL,
    "TelNrN" TEXT NULL,
    "AnsprechpartnerId" INTEGER NULL,
    "KontaktartTyp" INTEGER NOT NULL
);

CREATE TABLE "AdrOrte" (
    "OrtId" INTEGER PRIMARY KEY,
    "Land" TEXT NULL,
    "PLZ" TEXT NULL,
    "PLZN" TEXT NULL,
    "Ort" TEXT NULL
);

CREATE TABLE "AdrAnsprechpartner" (
    "AnsprechpartnerId" INTEGER PRIMARY KEY,
    "AdrNrGes" TEXT NULL,
    "Nachname" TEXT NULL,
    "Vorname" TEXT NULL,
    "Zusatz" TEXT NULL,
    "Bemerkung" TEXT NULL,
    "Anrede" INTEGER NULL
);

CREATE TABLE "AdrAnreden" (
    "AnredeId" INTEGER PRIMARY KEY,
    "Anrede" TEXT NULL
);

-- Seed rows. Two sync users: AB has a Personal row (participant PersNr '1', PersArt 1),
-- BK has none (participant PersNr 'BK', PersArt 0).
INSERT INTO "logBenutzer" VALUES
    (1, 'AB', 'Anna', 'Berger', 5, 'anna.berger@example.com', NULL),
    (2, 'BK', 'Bernd', 'Koch', 5, 'bernd.koch@example.com', NULL);

INSERT INTO "Personal" ("PersonalNr", "Name", "BenutzerID", "Email", "Unproduktiv") VALUES
    (1, 'Berger', 'AB', 'anna.berger@example.com', 0);

-- Company address (GLOBAL_FIRMA) and a customer with contacts and a contact person
INSERT INTO "GrdFelde" ("Id", "GrdNummer", "GrdInhalt", "Typ") VALUES (1, 'GLOBAL_FIRMA', 'FIRMA', 0);

INSERT INTO "AdrOrte" VALUES (1, 'D', '70173', '70173', 'Stuttgart'), (2, 'D', '80331', '80331', 'München');

INSERT INTO "AdrAdressen" ("AdrNrGes", "AdrNrA", "Name", "Vorname", "Strasse", "Ort", "Kontakt1", "Kontakt2", "Kontakt3") VALUES
    ('FIRMA', 'FIRMA', 'Muster Haustechnik GmbH', NULL, 'Werkstraße 1', 1, 1, NULL, NULL),
    ('SCHMIDT', 'SCHMIDT', 'Schmidt', 'Petra', 'Lindenweg 5', 2, 2, 3, NULL);

INSERT INTO "AdrKontakte" ("KontaktId", "AdrNrGes", "Kontaktart", "Kontakt", "KontaktName", "AnsprechpartnerId", "KontaktartTyp") VALUES
    (1, 'FIRMA', 0, '0711 123450', 'Telefon', NULL, 1),
    (2, 'SCHMIDT', 0, '089 5550101', 'Telefon', NULL, 0),
    (3, 'SCHMIDT', 2, 'petra.schmidt@example.com', 'E-Mail', NULL, 0),
    (4, 'SCHMIDT', 4, '0170 5550102', 'Mobil', 1, 0);

INSERT INTO "AdrAnreden" VALUES (1, 'Herr'), (2, 'Frau');

INSERT INTO "AdrAnsprechpartner" ("AnsprechpartnerId", "AdrNrGes", "Nachname", "Vorname", "Anrede") VALUES
    (1, 'SCHMIDT', 'Schmidt', 'Jonas', 1);

-- Appointments in the sync window: 1 shared by AB and BK at the customer with contact person and
-- reminder, 2 internal without address (company address), 3 maintenance of BK, 4 phone call of AB
-- that the old sync service synced, 5 all-day holiday of AB
INSERT INTO "MontStrgTermine" ("TerminID", "Art", "Typ", "Status", "TypNr", "TerminArt", "WV", "Kurzbezeichnung",
    "Beschreibung", "TerminDauertermin", "Adresse", "WartMK", "WartTerminNr", "TerminVon", "TerminBis", "WVDatum",
    "Private", "InternExtern", "BStatus", "BTyp", "TerminSerieID", "Createuser", "Createdate", "Edituser", "Editdate",
    "SyncDate", "IDSerie", "ausSerieEntfernt", "PictureIndex", "KundenTerminErinnerungDatum", "fkAnsprechpartnerID") VALUES
    (1, 'M', 'P', '1', 'P-1001', 'F', 1, 'Heizung Inbetriebnahme', 'Bitte Werkzeugkoffer mitnehmen', '0', 'SCHMIDT', 0, NULL,
     datetime('now', 'localtime', 'start of day', '+1 day', '+9 hours'), datetime('now', 'localtime', 'start of day', '+1 day', '+11 hours'),
     datetime('now', 'localtime', 'start of day', '+1 day', '+9 hours', '-15 minutes'),
     0, 0, 0, 0, 0, 'AB', datetime('now', 'localtime', 'start of day', '-1 day', '+8 hours'), NULL, '1900-01-01 00:00:00',
     '1900-01-01 00:00:00', 0, 0, 99, '1900-01-01 00:00:00', 1),
    (2, 'M', 'O', '1', NULL, 'F', 0, 'Teambesprechung', NULL, '0', NULL, 0, NULL,
     datetime('now', 'localtime', 'start of day', '+2 days', '+14 hours'), datetime('now', 'localtime', 'start of day', '+2 days', '+15 hours'),
     '1900-01-01 00:00:00', 0, 1, 0, 0, 0, 'AB', datetime('now', 'localtime', 'start of day', '-1 day', '+8 hours'), NULL, '1900-01-01 00:00:00',
     '1900-01-01 00:00:00', 0, 0, 99, '1900-01-01 00:00:00', -1),
    (3, 'M', 'W', '1', NULL, 'F', 0, 'Wartung Heizung', NULL, '0', 'SCHMIDT', 1, 'W-2001',
     datetime('now', 'localtime', 'start of day', '+3 days', '+8 hours'), datetime('now', 'localtime', 'start of day', '+3 days', '+12 hours'),
     '1900-01-01 00:00:00', 0, 0, 0, 0, 0, 'BK', datetime('now', 'localtime', 'start of day', '-1 day', '+8 hours'), NULL, '1900-01-01 00:00:00',
     '1900-01-01 00:00:00', 0, 0, 99, '1900-01-01 00:00:00', -1),
    (4, 'M', 'T', '1', NULL, 'F', 0, 'Rückruf Angebot', NULL, '0', 'SCHMIDT', 0, NULL,
     datetime('now', 'localtime', 'start of day', '+1 day', '+13 hours'), datetime('now', 'localtime', 'start of day', '+1 day', '+13 hours', '+30 minutes'),
     '1900-01-01 00:00:00', 0, 0, 0, 0, 0, 'AB', datetime('now', 'localtime', 'start of day', '-2 days', '+8 hours'), NULL, '1900-01-01 00:00:00',
     '1900-01-01 00:00:00', 0, 0, 99, '1900-01-01 00:00:00', -1),
    (5, 'M', 'U', '1', NULL, 'F', 0, 'Urlaub', NULL, '0', NULL, 0, NULL,
     datetime('now', 'localtime', 'start of day', '+7 days'), datetime('now', 'localtime', 'start of day', '+7 days', '+23 hours', '+59 minutes'),
     '1900-01-01 00:00:00', 0, 0, 0, 0, 0, 'AB', datetime('now', 'localtime', 'start of day', '-1 day', '+8 hours'), NULL, '1900-01-01 00:00:00',
     '1900-01-01 00:00:00', 0, 0, 99, '1900-01-01 00:00:00', -1);

INSERT INTO "MontStrgPers" VALUES
    (1, 1, '1', 1), (2, 1, 'BK', 0), (3, 2, '1', 1), (4, 3, 'BK', 0), (5, 4, '1', 1), (6, 5, '1', 1);

-- The old sync service's row for appointment 4 of AB
INSERT INTO "syncTermine" VALUES
    (1, 4, 'AB', '040000008200E00074C5B7101A82E00800000000OLD0000000000000000000000000004',
     'AAMkAGOldSyncServiceItem4', NULL, datetime('now', 'localtime', '-1 day'), 0, 0);

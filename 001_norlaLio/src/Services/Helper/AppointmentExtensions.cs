/*
 * Translates appointments between the local model and Microsoft Graph events in both directions.
 * MapToRemoteEvent builds an event from a local appointment, with GetBody writing local details as
 * plain text below a fixed marker line and SetIcon attaching an icon property. MapFromRemoteEvent
 * fills a new or existing local entity from a remote event, with GetZusatzInfo and
 * DecodeBodyContent turning the body back into text cut at that marker, so written-out local
 * details are not read back in. EqualsRemoteEventPayload compares a remote payload hash with the
 * stored one.
 */
using ralleMex.Models;
using norlaLio.Models.Enum;
using norlaLio.Services.Dto;
using norlaLio.Services.Enum;
using Microsoft.Extensions.Logging;
using System.Globalization;
using System.Text;
using Microsoft.Graph.Models;
using ChangeType = norlaLio.Services.Enum.ChangeType;

namespace norlaLio.Services.Helper
{
    internal static class AppointmentExtensions
    {
        /// <summary>
        /// Computes the remote hash from the event's current payload JSON on each call and compares
        /// it with the value already stored on the local record; both are logged at debug level.
        /// </summary>
        public static bool EqualsRemoteEventPayload(this DtoLocalSyncedAppointment localAppointment, DtoExtendetGraphEvent remoteEvent, ILogger logger)
        {
            var remoteHash = remoteEvent.GetPayloadHashCode();
            var localHash = localAppointment.PayloadHashCode;
            logger.LogDebug("Local Hash= {l}, remote Hash = {r}", localHash, remoteHash);
            return remoteHash == localHash;
        }
        public static DtoExtendetGraphEvent MapToRemoteEvent(this DtoLocalAppointment local)
        {
            var app = new DtoExtendetGraphEvent(local.TerminId)
            {
                Subject = local.Betreff,
                Start = new() { DateTime = local.Beginn.ToString("O", CultureInfo.CurrentCulture), TimeZone = TimeZoneInfo.Local.Id },
                End = new() { DateTime = local.Ende.ToString("O", CultureInfo.CurrentCulture), TimeZone = TimeZoneInfo.Local.Id },
                Sensitivity = local.IsPrivate ? Sensitivity.Private : Sensitivity.Normal,
                Body = GetBody(local)
            };
            // A synced appointment carries the remote id so the result refers to the existing
            // remote event; for any other appointment Id stays null.
            if (local is DtoLocalSyncedAppointment sync)
            {
                app.Id = sync.RemoteId;
            }
            app.IsAllDay = IsAllDay(local);
            // An all-day range from 00:00 to 23:59 is sent as midnight to the midnight after the
            // last day, e.g. a one-day appointment ends at 00:00 of the next day;
            // MapFromRemoteEvent subtracts the minute again.
            if (app.IsAllDay.Value)
            {
                app.Start.DateTime = local.Beginn.Date.ToString("O", CultureInfo.CurrentCulture);
                app.End.DateTime = local.Ende.Date.AddDays(1).ToString("O", CultureInfo.CurrentCulture);
            }
            
            // A reminder is sent only for appointments that still lie in the future and have a
            // reminder with minutes set; otherwise it is switched off with 0 minutes, so the
            // result depends on when the mapping runs.
            if (local.Beginn > DateTime.Now && local.IsReminderSet && local.ReminderMinutesBeforeStart.HasValue)
            {
                app.ReminderMinutesBeforeStart = local.ReminderMinutesBeforeStart.Value;
                app.IsReminderOn = true;
            }
            else
            {
                app.ReminderMinutesBeforeStart = 0;
                app.IsReminderOn = false;
            }

            // Known appointment types each get a fixed icon; any other type gets the maintenance
            // icon only when a maintenance order number is present, and otherwise no icon property
            // at all.
            switch (local.TerminTyp)
            {
                case TerminTyp.Wartung:
                    SetIcon(app, Icons.Document1);
                    break;
                case TerminTyp.Urlaub:
                    SetIcon(app, Icons.Plane);
                    break;
                case TerminTyp.Krank:
                    SetIcon(app, Icons.FirstAid);
                    break;
                case TerminTyp.Telefonat:
                    SetIcon(app, Icons.Group);
                    break;
                case TerminTyp.Schule:
                    SetIcon(app, Icons.Books);
                    break;
                default:
                {
                    if (!string.IsNullOrEmpty(local.WartungsAuftragsnummer))
                    {
                        SetIcon(app, Icons.Document1);
                    }
                    break;
                }
            }            
            return app;
        }

        /// <summary>
        /// Creates the property list when needed and appends an entry with a fixed legacy property
        /// id whose value is the icon's enum ordinal as text, e.g. Icons.Plane gives "2"; each call
        /// adds a new entry.
        /// </summary>
        private static void SetIcon(this DtoExtendetGraphEvent graphEvent, Icons icon)
        {
            graphEvent.SingleValueExtendedProperties ??= new();
            graphEvent.SingleValueExtendedProperties.Add(new SingleValueLegacyExtendedProperty()
            {
                  Id = "Integer {11000e07-b51b-40d6-af21-caa85edab1d0} Id 0x27",
                  Value = ((int)icon).ToString(),
            });
        }

        /// <summary>
        /// True when Beginn is exactly midnight and Ende is exactly 23:59:00 on its own date, e.g.
        /// 00:00 to 23:59 of one day, or 00:00 on one day to 23:59 two days later; an end of
        /// 23:59:30 does not count.
        /// </summary>
        private static bool IsAllDay(this DtoLocalAppointment local)
        {
            return local.Beginn == local.Beginn.Date
                   && local.Ende == local.Ende.Date.AddDays(1).AddMinutes(-1);
        }

        /// <summary>
        /// Builds the plain-text body: trimmed extra info, then the marker line, an optional
        /// restore message, address block, contact person and other participants. The marker text
        /// must match the one GetZusatzInfo searches for, since everything from it on is dropped
        /// when the body is read back.
        /// </summary>
        private static ItemBody GetBody(DtoLocalAppointment alvedorTermin)
        {
            var text = new StringBuilder();
            var omPunctualMeeting = false;
            var isSharedEvent = false;
            if(alvedorTermin is DtoLocalSyncedAppointment dto)
            {
                omPunctualMeeting = dto.IsOnlineMeeting;
                isSharedEvent = dto.IsOnlineSharedEvent;
            }
            
            if (!string.IsNullOrEmpty(alvedorTermin.Zusatzinfo?.Trim()))
            {
                text.AppendLine(alvedorTermin.Zusatzinfo.Trim());
            }
            // && binds tighter than ||, so the marker is written when there is an address or a
            // contact person, or when there are participants and the appointment is not an online
            // meeting.
            if (alvedorTermin.Adresse != null || alvedorTermin.Ansprechpartner != null || !alvedorTermin.AppointmentParticipants.IsNullOrEmpty() && !omPunctualMeeting)
            {
                text.AppendLine("----- ALVEDOR Zusatzinfos: -----");
            }
            if(alvedorTermin is DtoLocalSyncedAppointmentToRestoreRemote restore)
            {
                text.AppendLine(restore.Message);
            }
            if (alvedorTermin.Adresse != null)
            {
                if (!string.IsNullOrEmpty(alvedorTermin.Vorgangsnummer))
                {
                    text.AppendLine("Vorgangsnummer: " + alvedorTermin.Vorgangsnummer);
                }
                if (!string.IsNullOrEmpty(alvedorTermin.WartungsAuftragsnummer))
                {
                    text.AppendLine("Wartungsauftragsnummer: " + alvedorTermin.WartungsAuftragsnummer);
                }
                text.AppendLine("Adresskürzel: " + alvedorTermin.Adresskuerzel);
                
                text.AppendLine($"Name: {alvedorTermin.Adresse.Name} {alvedorTermin.Adresse.Vorname}");
                text.AppendLine("Adresse: " + alvedorTermin.Adresse.Strasse + ", " + alvedorTermin.Adresse.Postleitzahl + " " + alvedorTermin.Adresse.Ort);
                // An address contact is listed only when its value is neither empty nor "-1".
                if (alvedorTermin.Adresse.Kontakt1 != null && !string.IsNullOrEmpty(alvedorTermin.Adresse.Kontakt1.Kontaktwert) && !alvedorTermin.Adresse.Kontakt1.Kontaktwert.Equals("-1"))
                {
                    text.AppendLine("Kontakt1: " + alvedorTermin.Adresse.Kontakt1.Kontaktbezeichnung + ": " + alvedorTermin.Adresse.Kontakt1.Kontaktwert);
                }
                if (alvedorTermin.Adresse.Kontakt2 != null && !string.IsNullOrEmpty(alvedorTermin.Adresse.Kontakt2.Kontaktwert) && !alvedorTermin.Adresse.Kontakt2.Kontaktwert.Equals("-1"))
                {
                    text.AppendLine("Kontakt2: " + alvedorTermin.Adresse.Kontakt2.Kontaktbezeichnung + ": " + alvedorTermin.Adresse.Kontakt2.Kontaktwert);
                }
                if (alvedorTermin.Adresse.Kontakt3 != null && !string.IsNullOrEmpty(alvedorTermin.Adresse.Kontakt3.Kontaktwert) && !alvedorTermin.Adresse.Kontakt3.Kontaktwert.Equals("-1"))
                {
                    text.AppendLine("Kontakt3: " + alvedorTermin.Adresse.Kontakt3.Kontaktbezeichnung + ": " + alvedorTermin.Adresse.Kontakt3.Kontaktwert);
                }
            }
            if (alvedorTermin.Ansprechpartner != null)
            {
                text.AppendLine("Ansprechpartner:");
                text.AppendLine($"{alvedorTermin.Ansprechpartner.Anrede} {alvedorTermin.Ansprechpartner.Vorname} {alvedorTermin.Ansprechpartner.Nachname}");
                // Unlike the address contacts, every entry of the contact person is listed without
                // filtering.
                foreach (DtoKontakt item in alvedorTermin.Ansprechpartner.Kontakte)
                {
                    text.AppendLine($"{item.Kontaktbezeichnung}: {item.Kontaktwert}");
                }
            }
            // Participants are listed only for appointments that are neither online meetings nor
            // shared events.
            if (!alvedorTermin.AppointmentParticipants.IsNullOrEmpty() && !omPunctualMeeting && !isSharedEvent)
            {
                text.AppendLine("Sonstige Terminteilnehmer:");
                foreach (DtoAlvedorUser item in alvedorTermin.AppointmentParticipants)
                {
                    // Prefers the user short name and falls back to the personnel number;
                    // participants with neither are skipped, and a name is appended when present,
                    // e.g. identifier "ABC" and name "N" give the line "ABC: N".
                    var identifier = !string.IsNullOrEmpty(item.BenutzerKuerzel) ? item.BenutzerKuerzel : item.Personalnummer;
                    if (!string.IsNullOrEmpty(identifier))
                    {
                        text.Append(identifier);
                        if (!string.IsNullOrEmpty(item.Name))
                        {
                            text.Append(": " + item.Name);
                        }
                        text.AppendLine("");
                    }
                }
            }
            return new ItemBody
            {
                ContentType = BodyType.Text,
                Content = text.ToString()
            };
        }

        /// <summary>
        /// With no entity, creates one with fixed defaults and creation data from the user; with an
        /// existing entity, overwrites only the fields set below and keeps the rest. Start and end
        /// are converted to local time.
        /// </summary>
        public static MontStrgTermine MapFromRemoteEvent(this DtoExtendetGraphEvent remote, DtoTerminSyncUser user, MontStrgTermine? entity = null)
        {
            entity ??= new()
            {
                Createdate = DateTime.Now,
                Createuser = user.BenutzerKuerzel,
                Art = "M",
                Status = "1",
                TerminArt = "F",
                TerminDauertermin = "0",
                Typ = TerminTyp.Sonstige,
                WartMk = 0,
                Bstatus = 0,
                Btyp = 0,
                TerminSerieId = 0,
                Idserie = 0,
                AusSerieEntfernt = false,
                PictureIndex = 99,
                FarbkennzeichnungBeschreibung = String.Empty,
                FkAnsprechpartnerId = -1,
                Raz = 0,
                KundenTerminErinnerungAktiv = false,
                KundenTerminErinnerungArt = 0,
                Weiterverarbeitet = 0,
                FarbkennzeichnungIconIndex = -1,
                FolgeTermin = 0,
                FremdTermin = false,
                Anlagenart = 2,//Anlage from remoteEvent

            };

            entity.Kurzbezeichnung = remote.Subject?.Trim();
            entity.TerminVon = remote.Start.ToDateTime().ToLocalTime();
            entity.TerminBis = remote.End.ToDateTime().ToLocalTime();
            // Privacy is taken from the remote sensitivity only for events that are not online
            // meetings and have either no attendees or none besides the user; in all other cases
            // the entity keeps its current Private value.
            if(!(remote.IsOnlineMeeting ?? false))
            {
                if (!remote.Attendees.IsNullOrEmpty())
                {
                    if (!remote.HasOtherAttendees(user))
                    {
                        entity.Private = remote.IsPrivate();
                    }
                }
                else
                {
                    entity.Private = remote.IsPrivate();
                }
            }
            entity.Beschreibung = remote.GetZusatzInfo(user);
            if (remote.IsAllDay ?? false)
            {
                // Reverses the all-day end from MapToRemoteEvent: a remote end at midnight after
                // the last day becomes 23:59 of that day, and the start is cut to its date.
                entity.TerminVon = entity.TerminVon.Value.Date;
                entity.TerminBis = entity.TerminBis.Value.AddMinutes(-1);
            }
            // Edit date and user are set only when the change type is Updated.
            if (remote.ChangeType == ChangeType.Updated)
            {
                entity.Editdate = DateTime.Now;
                entity.Edituser = user.BenutzerKuerzel;
            }

            // A local reminder is set only for future starts with reminder on and minutes given,
            // on events without online meeting and attendees; e.g. a 10:00 start with 15 minutes
            // gives 09:45. The early return skips the reset below.
            if (entity.TerminVon > DateTime.Now)
            {
                if ((remote.IsReminderOn ?? false) && remote.ReminderMinutesBeforeStart != null)
                {
                    if (!(remote.IsOnlineMeeting ?? false) && remote.Attendees.IsNullOrEmpty())
                    {
                        entity.Wv = true;
                        entity.Wvdatum = entity.TerminVon.Value.AddMinutes(remote.ReminderMinutesBeforeStart.Value * -1);
                        return entity;
                    }
                }
            }
            entity.Wv = false;
            entity.Wvdatum = Constants.MontStrgTermineDefaultDate;

            return entity;
        }
        private static bool IsPrivate(this DtoExtendetGraphEvent remote) => remote.Sensitivity == Sensitivity.Private;

        /// <summary>
        /// Returns empty text for a missing body and plain text unchanged. HTML is entity-decoded,
        /// parsed, stripped of style, meta, script, link and head elements, and then walked in
        /// document order over text nodes and links, one line each.
        /// </summary>
        private static string DecodeBodyContent(this DtoExtendetGraphEvent remote)
        {
            if (remote.Body?.Content == null || string.IsNullOrEmpty(remote.Body.Content))
            {
                return "";
            }
            if (remote.Body.ContentType == BodyType.Text)
            {
                return remote.Body.Content;
            }
            string decodedHtml = System.Web.HttpUtility.HtmlDecode(remote.Body.Content);
            var doc = new HtmlAgilityPack.HtmlDocument();
            doc.LoadHtml(decodedHtml);

            string[] tagsToRemove = { "style", "meta", "script", "link", "head" };

            foreach (var tag in tagsToRemove)
            {
                var nodes = doc.DocumentNode.SelectNodes("//" + tag);
                if (nodes != null)
                {
                    foreach (var node in nodes)
                    {
                        node.Remove();
                    }
                }
            }

            StringBuilder textBuilder = new StringBuilder();

            // SelectNodes returns null when nothing matches, e.g. for empty markup; that counts as
            // no text nodes and no links.
            var linkAndTextNodes = doc.DocumentNode.SelectNodes("//text() | //a") ?? Enumerable.Empty<HtmlAgilityPack.HtmlNode>();
            var linkNodes = linkAndTextNodes.Where(n => n.NodeType == HtmlAgilityPack.HtmlNodeType.Element && n.Name == "a").ToList();
            // A text node is skipped when its text equals any link's text, so link text is not
            // written twice; a link is written as its href, only when its text is not blank. An
            // online meeting's join link becomes a fixed German line plus the join URL.
            foreach (var node in linkAndTextNodes)//when text already in link don't add it
            {
                if(node.NodeType == HtmlAgilityPack.HtmlNodeType.Text && linkNodes.All(a => a.InnerText != node.InnerText))
                {
                    string text = node.InnerText;
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        textBuilder.AppendLine(text);
                    }
                }
                else if (node?.NodeType == HtmlAgilityPack.HtmlNodeType.Element
                        && node.Name == "a")
                {
                    var text = node.InnerText;
                    var href = node.GetAttributeValue("href", string.Empty);
                    if (remote.IsOnlineMeeting ?? false)
                    {
                        if (remote.OnlineMeeting?.JoinUrl == href)
                        {
                            textBuilder.AppendLine("Jetzt an der Bresprechung teilnehmen");
                            textBuilder.AppendLine(remote.OnlineMeeting?.JoinUrl);
                            continue;
                        }
                    }
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        textBuilder.AppendLine(href);
                    }
                }
            }
            return textBuilder.ToString().Trim();
        }
        /// <summary>
        /// Gives the text for the local description: the decoded body cut at the marker line
        /// written by GetBody. Online meetings, and events with attendees other than the user as
        /// HasOtherAttendees reports, count as managed online and get a fixed German hint
        /// prepended.
        /// </summary>
        private static string GetZusatzInfo(this DtoExtendetGraphEvent remote, DtoTerminSyncUser user)
        {
            bool omTermin = false;
            string hint = "Achtung! Dieser Termin ist ein Online verwalteter Termin. Führen Sie Änderungen bitte nur In Office365 durch.";

            if ((remote.IsOnlineMeeting ?? false) || !remote.Attendees.IsNullOrEmpty() && remote.HasOtherAttendees(user) && !(remote.IsOnlineMeeting ?? false))
            {
                omTermin = true;
            }
            if (remote.Body?.Content == null || string.IsNullOrEmpty(remote.Body.Content))
            {
                return omTermin ? hint : "";
            }
            string targetText = DecodeBodyContent(remote);
            //remove from "----- ALVEDOR Zusatzinfos: -----" to end
            int index = targetText.IndexOf("----- ALVEDOR Zusatzinfos: -----", StringComparison.Ordinal);
            // Marker found after the start keeps the trimmed text before it, marker at the very
            // start leaves nothing, no marker keeps the whole trimmed text.
            targetText = index > 0 ? targetText.Substring(0, index).Trim() : index == 0 ? "" : targetText.Trim();
            // The hint is added only when the text does not already contain it, ignoring case, so
            // repeated round trips do not stack copies of it.
            if (omTermin && !targetText.Contains(hint, StringComparison.OrdinalIgnoreCase))
            {
                targetText = Environment.NewLine + hint + Environment.NewLine + targetText;
            }
            return targetText;

        }

        /// <summary>
        /// Members take implicit values 0 to 32 in the order written, and SetIcon sends these
        /// numbers, so inserting or reordering members changes what is sent; e.g. Document1 is 3,
        /// Group 10 and Books 24.
        /// </summary>
        private enum Icons
        {
            Cat, Dog, Plane,
            Document1, FirstAid, Trophy, Home, Pill, Luggage,
            Cup, Group, Timer, Music, Shopping, Car, Star, Document2,
            Person, Balloon, ForkKnife, Heart, Soccer, Movie,
            Chart, Books, Cake, Tv, Travel, PackageDelivery,
            Promotion, Event, Hotel, CreditCard
        }
    }
}

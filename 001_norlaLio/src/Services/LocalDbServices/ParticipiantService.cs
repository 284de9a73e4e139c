/*
 * Fills in the participant lists of appointments. Participant rows for the given appointment ids
 * become User2Termin objects, and rows that carry a personal number are mapped to a login short
 * name through the personnel table. Each short name is then resolved to a display name, first from
 * the user accounts and otherwise from the personnel table. Finally each appointment receives its
 * participants other than its own user, and only the passed appointment objects are changed.
 */
using ralleMex.Models;
using norlaLio.Models.Context.Contracts;
using norlaLio.Services.Contracts;
using norlaLio.Services.Dto;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Globalization;

namespace norlaLio.Services.LocalDbServices;

public class ParticipiantService : IParticipiantService
{
    private readonly ILogger<ParticipiantService> _logger;

    private readonly ITerminContext _terminContext;

    private readonly IUserContext _userContext;

    private readonly IPersonalContext _personalContext;

    public ParticipiantService(ILogger<ParticipiantService> logger, ITerminContext terminContext, IUserContext userContext, IPersonalContext personalContext)
    {
        _logger = logger;

        _terminContext = terminContext;
        _userContext = userContext;
        _personalContext = personalContext;
    }

    /// <summary>
    /// An empty input matches no participant rows, so nothing is changed. Appointments without
    /// other participants keep their existing AppointmentParticipants value.
    /// </summary>
    public async Task TryPatchParticipiantsAsync(IEnumerable<DtoLocalAppointment> localAppointments)
    {
        _logger.LogTrace("{Method}({param1})", nameof(TryPatchParticipiantsAsync), localAppointments);

        /*
         * die zutrefenden Teilnehmern der neuen Termine aus BNP lesen
         */
        var user2Termins = await _terminContext.MontStrgPers
                                               .Where(p => p.FkTerminId != null && (localAppointments.Select(a => a.TerminId).ToList()).Contains(p.FkTerminId.Value))
                                               .Select(x => new User2Termin(x.FkTerminId.Value, x.PersNr, x.PersArt))
                                               .ToListAsync();

        /*
         * die korrekten ALVEDOR-Anmeldekürzels holen
         */
        var repairables = await _personalContext.Personals
                                                .Where(pt => user2Termins.Select(m => m.PersNr).ToList().Contains((int?)pt.PersonalNr))
                                                .Select(x => new { x.BenutzerId, x.PersonalNr })
                                                .ToListAsync();

        // Rows whose personal number failed to parse or matched no personnel record keep a null
        // short name and are skipped by the name loop below.
        foreach (var pt in repairables)
        {
            // Every participant row with this PersonalNr gets the login short name, also when the
            // same person sits on several appointments.
            foreach (var user2Termin in user2Termins.Where(x => x.PersNr == pt.PersonalNr))
            {
                // This BenutzerId becomes the short name used both for the name lookups and for
                // the comparison with the appointment owner.
                user2Termin.AnmeldeKuerzel = pt.BenutzerId;
            }
        }

        /*
         * dann den Benutzer noch um den Namen anreichern
         */
        foreach (var user2Termin in user2Termins)
        {
            if (string.IsNullOrEmpty(user2Termin.AnmeldeKuerzel))
            {
                _logger.LogDebug("Terminteilnehmer mit PersNr '{persnr}' hat kein Anmeldekürzel. Überspringe dessen Bearbeitung.", user2Termin.PersNr);
                continue;
            }

            // fr alveDor-Benutzer stehen die Namensdetails im Benutzerkonto
            var name = await _userContext.LogBenutzers
                                         .Where(b => b.Anmeldekuerzel == user2Termin.AnmeldeKuerzel)
                                         .Select(b => new { b.Vorname, b.Nachname })
                                         .FirstOrDefaultAsync();
            user2Termin.SetName(name?.Vorname, name?.Nachname);

            // This is checked after the account lookup, so an account with an empty first and last
            // name also falls through to the personnel table.
            if (user2Termin.IsNameMissing)
            {
                // FHs hingegen finden die Benutzerkennung nur in der Personal-Tabelle
                var shortName = await _personalContext.Personals
                                                      .Where(b => b.BenutzerId == user2Termin.AnmeldeKuerzel)
                                                      .Select(b => b.Name)
                                                      .FirstOrDefaultAsync();
                // Without a first name the personnel name is stored as is, so (null, "Berg") gives
                // "Berg". A null result leaves Name null.
                user2Termin.SetName(null, shortName);
            }
        }

        /*
         * neu bekommene Termine durchlaufen und die Teilnehmer anhängen
         */
        foreach (var appointment in localAppointments)
        {
            // Drops the appointment's own user by comparing short names, so the owner is not
            // listed as a participant.
            var teilnehmerInnen = user2Termins.Where(x => x.TerminId == appointment.TerminId)
                                              .Where(x => x.AnmeldeKuerzel != appointment.User?.BenutzerKuerzel)
                                              .ToList();
            if (teilnehmerInnen.IsNullOrEmpty())
            {
                continue;
            }

            // The list is replaced rather than appended to, so any participants set before this
            // call are discarded.
            appointment.AppointmentParticipants = new List<DtoAlvedorUser>();
            foreach (var user in teilnehmerInnen)
            {
                appointment.AppointmentParticipants.Add(new DtoAlvedorUser { BenutzerKuerzel = user.AnmeldeKuerzel, Name = user.Name });
            }
        }
    }

    private class User2Termin
    {
        /// <summary>
        /// For persArt 1 the text is a personal number, so "42" gives PersNr 42 and leaves
        /// AnmeldeKuerzel null, while text that does not parse leaves both null. Any other persArt,
        /// null included, takes the text as the login short name and leaves PersNr null.
        /// </summary>
        public User2Termin(int terminId, string kuerzelPersNr, int? persArt)
        {
            TerminId = terminId;

            switch (persArt)
            {
                case 1:
                    if (int.TryParse(kuerzelPersNr, NumberStyles.Integer, CultureInfo.InvariantCulture, out int persnr))
                    {
                        PersNr = persnr;
                    }
                    else
                    {
                        PersNr = null;
                    }
                    break;
                default:
                    AnmeldeKuerzel = kuerzelPersNr;
                    break;
            };
        }

        public string? Name { get; set; }

        public int TerminId { get; set; }

        public string? AnmeldeKuerzel { get; set; }

        public int? PersNr { get; set; }

        public bool IsNameMissing => string.IsNullOrEmpty(Name);

        /// <summary>
        /// Joins first and last name with a space, so ("Anna", "Berg") gives "Anna Berg". Without a
        /// first name only the last name is kept.
        /// </summary>
        public void SetName(string? vorName, string? name) =>
            Name = string.IsNullOrEmpty(vorName) ? name : $"{vorName} {name}";
    }
}

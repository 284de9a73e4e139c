/*
 * Builds the list of users whose appointments are synchronized and stores each user's delta link
 * back on their user record. LoadTerminSyncUsersAsync is the entry point: it loads flagged users
 * through LoadAllTerminSyncUsersAsync, which fills in personnel numbers from the personal context.
 * It then drops every user whose sync address is shared with another user. When a Mandant is
 * configured, it also keeps only users allowed in that Mandant whose allowed Mandanten all resolve
 * to one Termindaten connection string, using MandantenHaveDifferentTerminDbs.
 * UpdateDeltaLinkAsync is independent of the load path and writes through the same user context.
 */
using norlaLio.ixvilin.Contracts;
using norlaLio.ixvilin.Enum;
using norlaLio.Config.Contracts;
using norlaLio.Models.Context.Contracts;
using norlaLio.Services.Contracts;
using norlaLio.Services.Dto;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace norlaLio.Services.LocalDbServices;

public class SyncUserService : ISyncUserService
{
    #region Fields

    private readonly ILogger<SyncUserService> _logger;
    private readonly IUserContext _userCtx;
    private readonly IPersonalContext _personalCtx;
    /// <summary>
    /// Supplies the configured Mandant; a null or empty value switches the whole service into the
    /// non-Mandant path.
    /// </summary>
    private readonly IIxviLinConfiguration _ixviLinConfiguration;
    /// <summary>
    /// Resolves a connection string per database family and Mandant, used only when comparing the
    /// Termin databases of a user's Mandanten.
    /// </summary>
    private readonly IBnSettingsXmlReader _bnSettingsXmlReader;

    #endregion //Fields

    #region Constructor

    public SyncUserService(ILogger<SyncUserService> logger, IUserContext userCtx, IPersonalContext personalCtx, IIxviLinConfiguration ixviLinConfiguration, IBnSettingsXmlReader bnSettingsXmlReader)
    {
        _logger = logger;
        _userCtx = userCtx;
        _personalCtx = personalCtx;
        _ixviLinConfiguration = ixviLinConfiguration;
        _bnSettingsXmlReader = bnSettingsXmlReader;
    }

    #endregion //Constructors

    #region Methods

    /// <summary>
    /// Looks up the first user whose Anmeldekuerzel equals BenutzerKuerzel, copies
    /// Office365DeltaLink into ExchangeSyncState and saves. It expects such a user to exist,
    /// because the result is dereferenced without a check.
    /// </summary>
    public async Task UpdateDeltaLinkAsync(DtoTerminSyncUser user)
    {
        _logger.LogTrace("{Method}({param1})", nameof(UpdateDeltaLinkAsync), user);
        _logger.LogDebug("Update {user} Deltalink auf '{deltalink}'", user.BenutzerKuerzel, user.Office365DeltaLink);

        var userToUpdate = await _userCtx.LogBenutzers.FirstOrDefaultAsync(x => x.Anmeldekuerzel == user.BenutzerKuerzel);
        userToUpdate.ExchangeSyncState = user.Office365DeltaLink;

        await _userCtx.SaveChangesAsync();
    }

    public async Task<IEnumerable<DtoTerminSyncUser>> LoadTerminSyncUsersAsync()
    {
        _logger.LogTrace("{Method}", nameof(LoadTerminSyncUsersAsync));

        // This single flag controls both how users are loaded (with or without joining Firmen) and
        // whether the Mandant filtering below runs.
        var mandantSystem = !string.IsNullOrEmpty(_ixviLinConfiguration.Mandant);

        var users = (await LoadAllTerminSyncUsersAsync(mandantSystem)).ToList();

        #region Doppelte eMail-Adressen aussortieren

        var doublicateMailGroups = users.GroupBy(x => x.eMailAddress, StringComparer.OrdinalIgnoreCase).ToList();

        if (doublicateMailGroups.Any(x => x.Count() > 1))
        {
            _logger.LogError("Es gibt mehrere Benutzer mit der gleichen eMail-Adresse!");
            var groups = doublicateMailGroups.Where(x => x.Count() > 1);
            foreach (var group in groups)
            {
                _logger.LogError("eMail-Adresse: '{email}' wird verwendet von: {users}. Für diese Benutzer wird keine Synchronisation durchgeführt.",
                                 group.Key, string.Join(", ", group.Select(x => x.BenutzerKuerzel)));
                // Removes every member of a duplicate group, not just the extra ones. Two users
                // sharing an address are therefore both left unsynchronized.
                users.RemoveAll(user => user.eMailAddress.Equals(group.Key, StringComparison.OrdinalIgnoreCase));
            }
        }

        #endregion //Doppelte eMail-Adressen aussortieren

        // Without a Mandant, ZugelasseneMandanten is null for every user, so the deduplicated list
        // is returned as it is.
        if (!mandantSystem)
        {
            _logger.LogDebug("{Count} Terminsyncuser gefunden", users.Count);
            _logger.LogDebug(string.Join(", ", users.Select(u => $"Kürzel: {u.BenutzerKuerzel}, PersNr: {u.Personalnummer}, Sync-eMail: {u.eMailAddress}")));
            return users;
        }

        var usersInMandant = new List<DtoTerminSyncUser>();
        foreach (var user in users)
        {
            if (user.ZugelasseneMandanten == null || user.ZugelasseneMandanten.Count == 0)
            {
                _logger.LogWarning("{User} darf sich in keinem Mandanten anmelden und wird nicht synchronisiert!", user.BenutzerKuerzel);
                continue;
            }
            // A user with exactly one allowed Mandant skips the database comparison and only needs
            // that Mandant to match the configured one.
            if (user.ZugelasseneMandanten.Count > 1)
            {
                //prüfen, ob die zugelassenen Mandanten alle dieselbe Datenbank für Termindaten haben
                var haveDifferentTerminDbs = MandantenHaveDifferentTerminDbs(user);
                if (haveDifferentTerminDbs)
                {
                    _logger.LogWarning("{User} darf sich in Mandanten mit unterschiedlichen Termindatenbanken anmelden und wird nicht synchronisiert!", user.BenutzerKuerzel);
                    continue;
                }
                _logger.LogDebug("{User} darf sich in mehreren Mandanten mit gleicher TerminDatenbank anmelden. Synchronisation erlaubt.", user.BenutzerKuerzel);
            }
            // The comparison uses the current culture and ignores case. For example, allowed
            // ["ABC", "DEF"] sharing one Termin database, with configured Mandant "abc", is kept.
            if (user.ZugelasseneMandanten.Contains(_ixviLinConfiguration.Mandant, StringComparer.CurrentCultureIgnoreCase))
            {
                usersInMandant.Add(user);
                continue;
            }
            _logger.LogWarning("{User} darf sich nicht in Mandant '{_Mandant}' anmelden und wird nicht synchronisiert!", user.BenutzerKuerzel, _ixviLinConfiguration.Mandant);
        }

        _logger.LogDebug("{Count} allowed Terminsyncusers for Mandant '{_Mandant}'", usersInMandant.Count, _ixviLinConfiguration.Mandant);
        _logger.LogDebug(string.Join(", ", usersInMandant.Select(u => $"Kürzel: {u.BenutzerKuerzel}, PersNr: {u.Personalnummer}, Sync-eMail: {u.eMailAddress}")));
        return usersInMandant;
    }

    /// <summary>
    /// Returns true as soon as a Mandant's non-empty Termindaten connection string differs,
    /// ignoring case, from those already seen. Mandanten with an empty string are ignored. Returns
    /// false if at least one string was found and all match. For example, A→"cs1", B→"" and C→"CS1"
    /// give false.
    /// </summary>
    private bool MandantenHaveDifferentTerminDbs(DtoTerminSyncUser user)
    {
        _logger.LogTrace("{Method}({param1})", nameof(MandantenHaveDifferentTerminDbs), user);
        var connectionstrings = new List<String>();
        foreach (var mandant in user.ZugelasseneMandanten)
        {
            var connectionstring = _bnSettingsXmlReader.ReadConnectionstring(DatebaseFamily.Termindaten.ToString(), mandant);
            if (!string.IsNullOrEmpty(connectionstring))
            {
                // Every string added matches the first one, so this effectively compares each new
                // string against the first non-empty one.
                if (connectionstrings.Any() && !connectionstrings.Contains(connectionstring, StringComparer.CurrentCultureIgnoreCase))
                {
                    return true;
                }
                connectionstrings.Add(connectionstring);
            }
        }

        // If no Mandant yielded a connection string, the method reports true, so the caller
        // excludes the user rather than syncing without a known database.
        if (connectionstrings.Any()) return false;

        _logger.LogCritical("Für {User} und seine erlaubten Mandanten wurden keine Connectionstrings in der bnSettings.xml gefunden!", user.BenutzerKuerzel);
        return true;
    }

    private async Task<IEnumerable<DtoTerminSyncUser>> LoadAllTerminSyncUsersAsync(bool mandantSystem)
    {
        _logger.LogTrace("{Method}({param1})", nameof(LoadAllTerminSyncUsersAsync), mandantSystem);

        // Base filter shared by both paths: UseSync must equal 5 and a sync address must be
        // present.
        var queryUsers = _userCtx.LogBenutzers
                                 .Where(u => u.UseSync == 5)
                                 .Where(u => !string.IsNullOrEmpty(u.SyncEmailAdresse));

        _logger.LogDebug("Mandantsystem:{mandantSystem}", mandantSystem);


        if (mandantSystem)
        {
            // Inner joins user → FirmenZugang (by BenutzerId) → Firmen (by FirmenId), then groups
            // by user. A user with no access row drops out here entirely. Allowed Mandanten are
            // the distinct FirmenKuerzel values of the group.
            var usersLinkedWithFirmen = await queryUsers
                                              .Join(
                                                    _userCtx.LogFirmenZugangs,
                                                    benutzer => benutzer.Id,
                                                    zugang => zugang.BenutzerId,
                                                    (benutzer, zugang) => new { benutzer, zugang })
                                              .Join(
                                                    _userCtx.LogFirmen,
                                                    bz => bz.zugang.FirmenId,
                                                    firma => firma.FirmenId,
                                                    (bz, firma) => new { bz.benutzer, bz.zugang, firma })
                                              .GroupBy(x => x.benutzer)
                                              .Select(g => new DtoTerminSyncUser
                                              {
                                                  eMailAddress = g.Key.SyncEmailAdresse,
                                                  BenutzerKuerzel = g.Key.Anmeldekuerzel,
                                                  Office365DeltaLink = g.Key.ExchangeSyncState,
                                                  ZugelasseneMandanten = g
                                                                          .Select(x => x.firma.FirmenKuerzel)
                                                                          .Distinct()
                                                                          .ToList()
                                              })
                                              .ToListAsync();

            await PatchPresonalnummernKorrespondierendeUserAsync(usersLinkedWithFirmen);

            return usersLinkedWithFirmen;
        }

        // Non-Mandant projection; ZugelasseneMandanten stays null, which the caller relies on only
        // in the Mandant path.
        var users = await queryUsers.Select(u => new DtoTerminSyncUser
                               {
                                   eMailAddress = u.SyncEmailAdresse,
                                   BenutzerKuerzel = u.Anmeldekuerzel,
                                   Office365DeltaLink = u.ExchangeSyncState,
                                   ZugelasseneMandanten = null
                               }).ToListAsync();

        await PatchPresonalnummernKorrespondierendeUserAsync(users);

        return users;
    }

    /// <summary>
    /// Loads all matching Personal rows in a single query keyed by the users' Kuerzel, then matches
    /// them in memory with case-sensitive ==. Users without a match keep their existing
    /// Personalnummer.
    /// </summary>
    private async Task PatchPresonalnummernKorrespondierendeUserAsync(List<DtoTerminSyncUser> users)
    {
        _logger.LogTrace("{Method}({param1})", nameof(PatchPresonalnummernKorrespondierendeUserAsync), users);
        var pers = await _personalCtx.Personals.Where(p => users.Select(u => u.BenutzerKuerzel).Contains(p.BenutzerId)).ToListAsync();
        foreach (var user in users)
        {
            // If several Personal rows share a BenutzerId, the first one loaded wins.
            var last = pers.FirstOrDefault(p => p.BenutzerId == user.BenutzerKuerzel);
            if (last != null)
            {
                user.Personalnummer = last.PersonalNr.ToString();
            }
        }
    }

    #endregion //Methods
}

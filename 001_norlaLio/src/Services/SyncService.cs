/*
 * Runs one synchronization pass of appointments between the local data and Office 365. Sync first
 * asks the migration helper whether the required table exists and aborts if it does not. Otherwise
 * it loads all sync users and resets invalid delta links for every one of them. It then processes
 * users one at a time: local changes are pushed to Office 365, remote changes are pulled and
 * applied locally, and the user's delta link is saved. Errors are caught at several levels and
 * logged, so Sync itself does not throw.
 */
using norlaLio.Services.Contracts;
using Microsoft.Extensions.Logging;

namespace norlaLio.Services
{
    /// <inheritdoc/>
    internal class SyncService : ISyncService
    {
        private readonly ILogger<SyncService> _logger;
        private readonly IOffice365SyncUpAdapter _office365SyncUpAdapter;
        private readonly IOffice365SyncDownAdapter _office65SyncDownAdapter;
        private readonly ISyncUserService _syncUserService;
        private readonly ILocalAppointmentService _localAppointmentService;
        private readonly IDeltalinkService _deltalinkService;
        private readonly ILocalAppointmentUpdateService _localAppointmentUpdateService;
        private readonly IOffice365MigrationHelper _migrationHelper;

        /// <summary>
        /// Konstruktor zur Initialisierung der Instanz
        /// </summary>
        public SyncService(ILogger<SyncService> logger, IOffice365SyncUpAdapter office365SyncUpAdapter, IOffice365SyncDownAdapter office65SyncDownAdapter, ISyncUserService syncUserService, ILocalAppointmentService localAppointmentService, ILocalAppointmentUpdateService localAppointmentUpdateService, IOffice365MigrationHelper migrationHelper, IDeltalinkService deltalinkService)
        {
            _logger = logger;
            _office365SyncUpAdapter = office365SyncUpAdapter;
            _office65SyncDownAdapter = office65SyncDownAdapter;
            _syncUserService = syncUserService;
            _localAppointmentService = localAppointmentService;
            _localAppointmentUpdateService = localAppointmentUpdateService;
            _migrationHelper = migrationHelper;
            _deltalinkService = deltalinkService;
        }

        /// <inheritdoc/>
        public async Task Sync()
        {
            _logger.LogInformation("Sync gestarted");

            try
            {
                // A missing table stops the whole pass before any user is loaded.
                if (!await IsDatabaseUpToDateAsync())
                {
                    _logger.LogError("Sync start abgebrochen. Bitte prüfen Sie die Datenbank!");
                    return;
                }

                await SyncAsync();

                _logger.LogInformation("Sync abgeschlossen");
            }
            catch (Exception e)
            {
                // Catches whatever escapes the inner handlers, such as a failed delta-link reset
                // or delta-link save. Either one ends the pass for all remaining users.
                _logger.LogCritical(e, "Sync fehlgeschlagen");
            }
        }

        private async Task<bool> IsDatabaseUpToDateAsync()
        {
            _logger.LogTrace("{Method}()", nameof(IsDatabaseUpToDateAsync));

            return await _migrationHelper.TableExistsAsync();
        }

        private async Task SyncAsync()
        {
            _logger.LogTrace("{Method}()", nameof(SyncAsync));

            var users = new List<Dto.DtoTerminSyncUser>();

            try
            {
                // If loading fails, the pass ends without touching any delta link.
                users = (await _syncUserService.LoadTerminSyncUsersAsync()).ToList();
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Fehler beim Laden der User");
                return;
            }

            // Invalid delta links are reset for all users before any appointment sync starts,
            // rather than interleaved per user.
            foreach (var user in users)
            {
                await _deltalinkService.ResetInvalidDeltalinksAsync(user);
            }

            await SyncAppointmentsAsync(users);
        }

        private async Task SyncAppointmentsAsync(IEnumerable<Dto.DtoTerminSyncUser> users)
        {
            _logger.LogTrace("{Method}({param1})", nameof(SyncAppointmentsAsync), users);

            foreach (var user in users)
            {
                // Both sync directions catch their own errors, so the delta link is saved even
                // when one of them failed. An exception from UpdateDeltaLinkAsync is not caught
                // here and leaves the loop.
                _logger.LogInformation("Starte Sync für {user}.", user.BenutzerKuerzel);

                // Änderungen im E-Plaza an Office365 übergeben
                await SyncLocalChangesAsync(user);

                // Änderungen von Office 365 abholen
                await SyncRemoteChangesAsync(user);

                // Delta-Link speichern
                await _syncUserService.UpdateDeltaLinkAsync(user);

                _logger.LogInformation("Sync für {user} abgeschlossen.", user.BenutzerKuerzel);
            }
        }

        private async Task SyncRemoteChangesAsync(Dto.DtoTerminSyncUser user)
        {
            _logger.LogTrace("{Method}({param1})", nameof(SyncRemoteChangesAsync), user);

            try
            {
                // Neue/geänderte Termine von Office365 laden
                var remoteAppointments = await _office65SyncDownAdapter.GetRemoteChangesAsync(user);

                // When the adapter reports no remote changes, nothing further is done on the
                // remote side for this user.
                if (remoteAppointments.IsNullOrEmpty())
                {
                    return;
                }

                _logger.LogInformation("{events} Änderungen für {user} in Office365 gefunden.", remoteAppointments.Count, user.BenutzerKuerzel);
                
                // Änderungen in IxviLin übernehmen
                var (toRecover, createdAppointmentskwpTerminIdZuordnung)
                    = await _localAppointmentUpdateService.UpdateEventsAsync(user, remoteAppointments);

                // KTR die bei Konflikt wiederhergestellt werden müssen an Office365 übergeben
                if (!toRecover.IsNullOrEmpty())
                {
                    // Recovered appointments go through the same push-and-save sequence as local
                    // changes in SyncLocalChangesAsync.
                    var (events, appointments) = await _office365SyncUpAdapter.SyncLocalChangesUpAsync(user, toRecover);
                    await _localAppointmentService.SaveSyncedEventsAsync(user, events, appointments, false);
                }

                // neu angelegte ALVEDOR-Termins-IDs speichern
                if (!createdAppointmentskwpTerminIdZuordnung.IsNullOrEmpty())
                {
                    await _office365SyncUpAdapter.SaveAlvedorTerminIdAsync(user, createdAppointmentskwpTerminIdZuordnung);
                }
            }
            catch (Exception exception)
            {
                // The error is logged for this user and direction only; the caller continues with
                // the delta-link save.
                _logger.LogError(exception, "Fehler beim Synchronisieren nach IxviLin");
            }
        }

        private async Task SyncLocalChangesAsync(Dto.DtoTerminSyncUser user)
        {
            _logger.LogTrace("{Method}({param1})", nameof(SyncLocalChangesAsync), user);

            try
            {
                // Neue/geänderte Termine von ALVEDOR laden
                var localAppointments = await _localAppointmentService.LoadChangesAsync(user);

                // With no local changes, nothing is pushed and nothing is saved for this user.
                if (localAppointments.IsNullOrEmpty())
                {
                    return;
                }

                _logger.LogInformation("{events} lokale Änderungen bei {user}", localAppointments.Count, user.BenutzerKuerzel);

                // Änderungen an Office365 übertragen
                var (events, appointments)
                    = await _office365SyncUpAdapter.SyncLocalChangesUpAsync(user, localAppointments);

                // Events and appointments returned by the push are stored locally, so they can be
                // matched again on later passes.
                await _localAppointmentService.SaveSyncedEventsAsync(user, events, appointments, false);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Fehler beim Synchronisieren nach Office 365");
            }
        }
    }
}

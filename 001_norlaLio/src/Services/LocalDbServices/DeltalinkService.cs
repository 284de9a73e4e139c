/*
 * Checks a sync user's stored Graph delta link and clears it when it does not start like a users
 * delta link. ResetInvalidDeltalinksAsync tests the link against a fixed prefix and, when one is
 * configured, a prefix built from the Graph base address. If the link fails, it hands the user to
 * TryResetDeltalinkAsync, which nulls the link on the DTO and saves it through the sync user
 * service.
 */
using System;
using System.Threading.Tasks;
using norlaLio.Config.Contracts;
using norlaLio.Services.Contracts;
using norlaLio.Services.Dto;
using Microsoft.Extensions.Logging;

namespace norlaLio.Services.LocalDbServices
{
    public class DeltalinkService : IDeltalinkService
    {
        private readonly ILogger<DeltalinkService> _logger;
        private readonly ISyncUserService _syncUserService;
        private readonly IAzureIdentityConfiguration _azureIdentityConfiguration;

        // Gültiger deltalink setzt sich zusammen aus: https://graph.microsoft.com/v1.0/users/XY/calendarview/delta?$select=...
        // oder aus der konfigurierten Graph-Adresse (AzureIdentity:GraphBaseUrl) und /users/XY/...
        private static readonly string[] ValidDeltalinkPrefixes = new[]
        {
            "https://graph.microsoft.com/v1.0/users/",
        };

        public DeltalinkService(ILogger<DeltalinkService> logger, ISyncUserService syncUserService, IAzureIdentityConfiguration azureIdentityConfiguration)
        {
            _logger = logger;
            _syncUserService = syncUserService;
            _azureIdentityConfiguration = azureIdentityConfiguration;
        }

        /// <summary>
        /// Returns false for a missing or valid link. Returns true once an invalid link has been
        /// passed to the reset, even if that reset failed, because TryResetDeltalinkAsync catches
        /// and only logs its exceptions.
        /// </summary>
        public async Task<bool> ResetInvalidDeltalinksAsync(DtoTerminSyncUser user)
        {
            _logger.LogTrace("{Method}({param1})", nameof(ResetInvalidDeltalinksAsync), user);

            _logger.LogDebug("Prüfe User {user}", user.BenutzerKuerzel);

            if (string.IsNullOrEmpty(user.Office365DeltaLink))
            {
                _logger.LogWarning("User {user} hat keinen Deltalink", user.BenutzerKuerzel);
                return false;
            }

            // A link counts as valid if, after trimming, it starts with a Graph v1.0 users path or
            // the users path of the configured Graph address, ignoring case. A valid link is left
            // untouched and the method reports false, meaning nothing was reset.
            var prefixes = string.IsNullOrEmpty(_azureIdentityConfiguration.GraphBaseUrl)
                ? ValidDeltalinkPrefixes
                : ValidDeltalinkPrefixes.Append(_azureIdentityConfiguration.GraphBaseUrl.TrimEnd('/') + "/users/").ToArray();
            // Trim runs inside the check, so a whitespace-only link passes the empty test above,
            // becomes empty here, matches no prefix and is reset. A configured base ending in a
            // slash is trimmed first, so '.../v1.0/' yields '.../v1.0/users/' rather than a double
            // slash.
            if (Array.Exists(prefixes, prefix => user.Office365DeltaLink.Trim().StartsWith(prefix,
                    StringComparison.CurrentCultureIgnoreCase)))
            {
                return false;
            }

            _logger.LogError("Deltalink von {user} ist ungültig! Setze deltalink [ExchangeSyncState] zurück. Deltalink: '{link}'",
                user.BenutzerKuerzel, user.Office365DeltaLink);

            await TryResetDeltalinkAsync(user);

            return true;
        }

        /// <summary>
        /// The link is cleared on the passed object before saving. After a failed update, the
        /// caller's DTO therefore already holds null while the stored value may still be the old
        /// one, and the failure is only logged.
        /// </summary>
        public async Task TryResetDeltalinkAsync(DtoTerminSyncUser user)
        {
            _logger.LogTrace("{Method}({param1})", nameof(TryResetDeltalinkAsync), user);

            try
            {
                user.Office365DeltaLink = null;
                await _syncUserService.UpdateDeltaLinkAsync(user);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Konnte Deltalink nicht zurücksetzen!");
            }
        }
    }
}

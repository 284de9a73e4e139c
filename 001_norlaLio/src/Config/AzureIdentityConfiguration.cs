/*
 * Carries Azure identity settings as plain settable strings: the tenant, the client id and secret,
 * and the Graph base URL.
 */
using norlaLio.Config.Contracts;

namespace norlaLio.Config
{
    public class AzureIdentityConfiguration : IAzureIdentityConfiguration
    {
        public string TenantId { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string GraphBaseUrl { get; set; }
    }
}

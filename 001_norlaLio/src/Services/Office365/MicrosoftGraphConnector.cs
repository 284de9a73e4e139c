using Azure.Identity;
using norlaLio.Config.Contracts;
using norlaLio.Middleware;
using norlaLio.Services.Contracts;
using Microsoft.Extensions.Logging;
using Microsoft.Graph;

namespace norlaLio.Services.Office365
{
    /// <summary>
    /// Verbindet sich mit Microsoft Graph über die App-Registrierung aus AzureIdentity.
    /// </summary>
    public class MicrosoftGraphConnector : IMicrosoftGraphConnector
    {
        private static readonly string[] Scopes = { "https://graph.microsoft.com/.default" };

        private readonly IAzureIdentityConfiguration _azureIdentityConfiguration;
        private readonly ILogger<MicrosoftGraphConnector> _logger;

        public MicrosoftGraphConnector(IAzureIdentityConfiguration azureIdentityConfiguration, ILogger<MicrosoftGraphConnector> logger)
        {
            _azureIdentityConfiguration = azureIdentityConfiguration;
            _logger = logger;
        }

        /// <summary>
        /// Every call creates a new client; the caller disposes it. AzureIdentity:GraphBaseUrl, when
        /// set, replaces the SDK's default address. With Trace enabled, requests and responses are
        /// logged.
        /// </summary>
        public Task<GraphServiceClient> ConnectAsync()
        {
            _logger.LogTrace("{Method}()", nameof(ConnectAsync));
            var credential = new ClientSecretCredential(_azureIdentityConfiguration.TenantId,
                _azureIdentityConfiguration.ClientId, _azureIdentityConfiguration.ClientSecret);
            var handlers = GraphClientFactory.CreateDefaultHandlers();
            if (_logger.IsEnabled(LogLevel.Trace))
            {
                handlers.Add(new HttpRequestHandler(_logger));
                handlers.Add(new HttpResponseHandler(_logger));
            }
            var httpClient = GraphClientFactory.Create(handlers);
            var baseUrl = string.IsNullOrEmpty(_azureIdentityConfiguration.GraphBaseUrl) ? null : _azureIdentityConfiguration.GraphBaseUrl;
            return Task.FromResult(new GraphServiceClient(httpClient, credential, Scopes, baseUrl));
        }
    }
}

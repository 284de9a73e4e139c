/*
 * Handler that forwards the request first and then logs the response headers and the body text.
 * Unlike the request handler, it logs every header value unmasked.
 */
using Microsoft.Extensions.Logging;

namespace norlaLio.Middleware;

public class HttpResponseHandler : DelegatingHandler
{
    private readonly ILogger _logger;

    public HttpResponseHandler(ILogger logger)
    {
        _logger = logger;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        var response = await base.SendAsync(request, cancellationToken);
        // Post-Processing
        _logger.LogInformation("Response headers:");
        // Content headers such as Content-Type sit on response.Content.Headers and are not part of
        // this loop.
        foreach (var header in response.Headers)
        {
            _logger.LogInformation($"{header.Key}: {string.Join(',', header.Value)}");
        }

        if (response.Content != null)
        {
            _logger.LogInformation("");
            _logger.LogInformation("Response body:");
            var content = await response.Content.ReadAsStringAsync(cancellationToken);
            _logger.LogInformation(content);
        }

        return response;
    }
}

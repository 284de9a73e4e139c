/*
 * HTTP pipeline handler that logs each outgoing request before forwarding it. It logs the method
 * and URI, every request header, and the body text when there is one. The value of an
 * Authorization header, matched in any letter case, is replaced by ***.
 */
using Microsoft.Extensions.Logging;

namespace norlaLio.Middleware;

public class HttpRequestHandler : DelegatingHandler
{
    private readonly ILogger _logger;

    public HttpRequestHandler(ILogger logger)
    {
        _logger = logger;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        // Pre-Processing
        _logger.LogInformation($"Request: {request.Method} {request.RequestUri}");
        _logger.LogInformation("Request headers:");
        // Only request.Headers are listed here. Content headers such as Content-Type sit on
        // request.Content.Headers and are not logged.
        foreach (var header in request.Headers)
        {
            var value = string.Equals(header.Key, "Authorization", StringComparison.OrdinalIgnoreCase)
                ? "***"
                : string.Join(',', header.Value);
            _logger.LogInformation($"{header.Key}: {value}");
        }

        if (request.Content != null)
        {
            _logger.LogInformation("Request body:");
            var content = await request.Content.ReadAsStringAsync(cancellationToken);
            _logger.LogInformation(content);
        }
        
        return await base.SendAsync(request, cancellationToken);
    }
}

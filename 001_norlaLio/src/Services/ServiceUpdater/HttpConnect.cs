/*
 * Downloads a file over HTTP with the injected HttpClient and streams it to disk. AuthorizeBasic
 * puts a Basic authorization header on that client's default headers, so the header applies to
 * every later request the same client sends, including GetFileAsync.
 */
using norlaLio.Services.ServiceUpdater.Contracts;
using Microsoft.Extensions.Logging;
using System.Net.Http.Headers;
using System.Text;

namespace norlaLio.Services.ServiceUpdater
{
    internal class HttpConnect : IHttpConnect
    {
        private readonly ILogger<HttpConnect> _logger;
        private readonly HttpClient _httpClient;

        private const int Buffersize = 4096;

        /// <summary>
        /// Erstellt ein Objekt der Klasse <see cref="HttpConnect"/>.
        /// </summary>
        /// <param name="logger"> Logger.</param>
        public HttpConnect(ILogger<HttpConnect> logger, HttpClient httpClient)
        {
            _logger = logger;
            _httpClient = httpClient;
        }

        /// <summary>
        /// Builds the header value as "Basic " plus the Base64 form of the ASCII bytes of a fixed
        /// "user:password" string. The header stays on the client until it is replaced.
        /// </summary>
        public void AuthorizeBasic()
        {
            // Trick 17: base64-Encode the username and password together
            byte[] authBytes = Encoding.ASCII.GetBytes("<UPDATE_USER>:<UPDATE_PASSWORD>");
            _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
                "Basic", Convert.ToBase64String(authBytes));
        }

        /// <inheritdoc />
        public async Task GetFileAsync(string url, string sourceDirectory, string sourceFilename, string targetFilename)
        {
            _logger.LogTrace("{Method} ({url}, {sourceDirectory}, {sourceFilename}, {targetFilename})", nameof(GetFileAsync), url, sourceDirectory, sourceFilename, targetFilename);

            var sourceFile = url + sourceDirectory + "/" + sourceFilename;

            _httpClient.Timeout = TimeSpan.FromMinutes(3);

            using var request = new HttpRequestMessage(HttpMethod.Get, sourceFile);
            using var response = await _httpClient.SendAsync(request).ConfigureAwait(false);

            // Only status 200 counts as success. Any other status, including other 2xx codes,
            // throws before a file is created.
            if (response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                throw new Exception("Updater konnte nicht von '" + sourceFile + "' heruntergeladen werden! " + response.ReasonPhrase);
            }

            await using var responseStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            // FileMode.Create truncates an existing target file, and the stream is opened for
            // asynchronous writes with a 4096-byte buffer.
            await using var fileStream = new FileStream(targetFilename, FileMode.Create, FileAccess.Write, FileShare.None, Buffersize, true);
            await responseStream.CopyToAsync(fileStream).ConfigureAwait(false);
        }
    }
}

/*
 * HTTP contract that downloads a file given a url, source directory and source filename to a
 * target filename, and sets up basic authorization.
 */
using System.Net.Http;

namespace norlaLio.Services.ServiceUpdater.Contracts;

public interface IHttpConnect
{
    Task GetFileAsync(string url, string sourceDirectory, string sourceFilename, string targetFilename);
    void AuthorizeBasic();
}

/*
 * Contract that asynchronously yields a connected GraphServiceClient for Microsoft Graph calls.
 */
using System.Threading.Tasks;
using Microsoft.Graph;

namespace norlaLio.Services.Contracts;

public interface IMicrosoftGraphConnector
{
    Task<GraphServiceClient> ConnectAsync();
}

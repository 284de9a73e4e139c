/*
 * Internal contract that resolves the name of this Windows service.
 */
namespace norlaLio.Services.ServiceUpdater.Contracts;

internal interface IWindowsServiceHelper
{
    string ResolveMyServiceName();
}

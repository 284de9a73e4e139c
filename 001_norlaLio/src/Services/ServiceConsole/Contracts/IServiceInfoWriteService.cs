/*
 * Contract for writing service status: its own information with a byte heartbeat interval, a busy
 * flag that defaults to true, or an idle state.
 */
using System.Threading.Tasks;
using norlaLio.Services.ServiceUpdater.Contracts;

namespace norlaLio.Services.ServiceConsole.Contracts;

public interface IServiceInfoWriteService
{
    Task WriteMyInformationAsync(byte heartBeatInterval);

    Task WriteBusyInformationAsync(bool busy = true);

    Task WriteIdleInformationAsync();
}

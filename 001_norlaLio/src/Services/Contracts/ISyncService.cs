/*
 * Internal contract with a single async Sync entry point.
 */
using System.Threading.Tasks;

namespace norlaLio.Services.Contracts;

interface ISyncService
{
    Task Sync();
}

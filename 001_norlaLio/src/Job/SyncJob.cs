/*
 * Quartz job that marks the service busy, runs one sync, logs any sync exception as critical and
 * then marks the service idle. DisallowConcurrentExecution keeps Quartz from overlapping runs of
 * the same job.
 */
using Microsoft.Extensions.Logging;
using norlaLio.Services.Contracts;
using norlaLio.Services.ServiceConsole.Contracts;
using Quartz;

namespace norlaLio.Job;

[DisallowConcurrentExecution]
internal class SyncJob : IJob
{
    private readonly ILogger<SyncJob> _logger;
    private readonly ISyncService _syncService;
    private readonly IServiceInfoWriteService _serviceConsoleWriteService;

    public SyncJob(ILogger<SyncJob> logger,
        ISyncService syncService,
        IServiceInfoWriteService serviceConsoleWriteService)
    {
        _logger = logger;
        _syncService = syncService;
        _serviceConsoleWriteService = serviceConsoleWriteService;
    }

    public async Task Execute(IJobExecutionContext context)
    {
        await _serviceConsoleWriteService.WriteBusyInformationAsync(true);
        // Catching here lets the idle status still be written after a failed sync, and the
        // exception does not reach Quartz.
        try
        {
            await _syncService.Sync();
        }
        catch (Exception e)
        {
            _logger.LogCritical(e, "Sync fehlgeschlagen");
        }
        await _serviceConsoleWriteService.WriteIdleInformationAsync();
    }
}

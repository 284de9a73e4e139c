using norlaLio.Services.ServiceConsole.Contracts;
using Quartz;

namespace norlaLio.Job;

/// <summary>
/// Schreibt alle 5 Minuten die Serviceinformationen (Heartbeat) in die ServiceLog-Tabelle.
/// </summary>
[DisallowConcurrentExecution]
internal class HeartbeatJob : IJob
{
    /// <summary>
    /// Interval of the trigger, also written as the heartbeat interval.
    /// </summary>
    internal const byte IntervalInMinutes = 5;

    private readonly IServiceInfoWriteService _serviceInfoWriteService;

    public HeartbeatJob(IServiceInfoWriteService serviceInfoWriteService)
    {
        _serviceInfoWriteService = serviceInfoWriteService;
    }

    public async Task Execute(IJobExecutionContext context)
    {
        await _serviceInfoWriteService.WriteMyInformationAsync(IntervalInMinutes);
    }
}

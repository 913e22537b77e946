using AlraNix.Agent.Services;
using Microsoft.Extensions.Logging;

namespace AlraNix.Agent.Service.Workers.Jobs
{
    /// <summary>
    /// Scheduled job bound to the Zabbix asset synchronisation type; all logic lives in the base
    /// class.
    /// </summary>
    public class ZabbixSyncJob : WorkerRunJobs<ZabbixSyncJob>
    {
        public ZabbixSyncJob(ILogger<ZabbixSyncJob> logger, IEventLogger eventLogger) : base(logger, AlraNix.Agent.Services.MonitoringJobService.TypeJobEnum.zabbixSyncJob, eventLogger)
        {}
    }
}

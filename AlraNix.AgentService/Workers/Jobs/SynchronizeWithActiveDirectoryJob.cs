/*
 * Binds the generic job worker base to the Active Directory synchronization job type by passing
 * that enum value, its typed logger and the event logger.
 */
using AlraNix.Agent;
using AlraNix.Agent.Services;
using Microsoft.Extensions.Logging;

namespace AlraNix.Agent.Service.Workers.Jobs
{
    public class SynchronizeWithActiveDirectoryJob : WorkerRunJobs<SynchronizeWithActiveDirectoryJob>
    {
        public SynchronizeWithActiveDirectoryJob(ILogger<SynchronizeWithActiveDirectoryJob> logger, IEventLogger eventLogger) : base(logger, AlraNix.Agent.Services.MonitoringJobService.TypeJobEnum.synchronizeWithActiveDirectoryJob, eventLogger)
        {}
    }
}

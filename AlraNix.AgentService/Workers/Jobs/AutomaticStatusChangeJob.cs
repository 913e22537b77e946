/*
 * Binds the generic job worker base to the automatic status change job type by passing that enum
 * value with its typed logger and event logger.
 */
using AlraNix.Agent;
using AlraNix.Agent.Services;
using Microsoft.Extensions.Logging;

namespace AlraNix.Agent.Service.Workers.Jobs
{
    public class AutomaticStatusChangeJob : WorkerRunJobs<AutomaticStatusChangeJob>
    {
        public AutomaticStatusChangeJob(ILogger<AutomaticStatusChangeJob> logger, IEventLogger eventLogger) : base(logger, AlraNix.Agent.Services.MonitoringJobService.TypeJobEnum.automaticStatusChangeJob, eventLogger)
        {}
    }
}

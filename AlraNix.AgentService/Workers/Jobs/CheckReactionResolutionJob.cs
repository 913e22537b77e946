/*
 * Binds the generic job worker base to the reaction resolution check job type by passing that enum
 * value with its typed logger and event logger.
 */
using AlraNix.Agent;
using AlraNix.Agent.Services;
using Microsoft.Extensions.Logging;

namespace AlraNix.Agent.Service.Workers.Jobs
{
    public class CheckReactionResolutionJob : WorkerRunJobs<CheckReactionResolutionJob>
    {
        public CheckReactionResolutionJob(ILogger<CheckReactionResolutionJob> logger, IEventLogger eventLogger) : base(logger, AlraNix.Agent.Services.MonitoringJobService.TypeJobEnum.checkReactionResolutionJob, eventLogger)
        {}
    }
}

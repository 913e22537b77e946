/*
 * Binds the generic job worker base to the automatic escalation check job type by passing that
 * enum value, its typed logger and the event logger.
 */
using AlraNix.Agent;
using AlraNix.Agent.Services;
using Microsoft.Extensions.Logging;

namespace AlraNix.Agent.Service.Workers.Jobs
{
    public class CheckAutomaticEscalationJob : WorkerRunJobs<CheckAutomaticEscalationJob>
    {
        public CheckAutomaticEscalationJob(ILogger<CheckAutomaticEscalationJob> logger, IEventLogger eventLogger) : base(logger, AlraNix.Agent.Services.MonitoringJobService.TypeJobEnum.checkAutomaticEscalationJob, eventLogger)
        {}
    }
}

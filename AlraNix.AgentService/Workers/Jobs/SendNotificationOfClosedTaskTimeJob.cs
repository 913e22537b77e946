/*
 * Binds the generic job worker base to the closed task time notification job type by passing that
 * enum value, its typed logger and the event logger.
 */
using AlraNix.Agent;
using AlraNix.Agent.Services;
using Microsoft.Extensions.Logging;

namespace AlraNix.Agent.Service.Workers.Jobs
{
    public class SendNotificationOfClosedTaskTimeJob : WorkerRunJobs<SendNotificationOfClosedTaskTimeJob>
    {
        public SendNotificationOfClosedTaskTimeJob(ILogger<SendNotificationOfClosedTaskTimeJob> logger, IEventLogger eventLogger) : base(logger, AlraNix.Agent.Services.MonitoringJobService.TypeJobEnum.sendNotificationOfClosedTaskTimeJob, eventLogger)
        {}
    }
}

using AlraNix.Domain;

namespace AlraNix.Agent.Services
{
    /// <summary>
    /// Runs one job of the agent against one database in a loop, pausing by the job's setting
    /// (AutomaticStatusChange_Time s, SendReactionAndResolutionNotification_Time min,
    /// CheckAutomaticEscalation_Time min, SendNotificationOfClosedTaskTime days, ADSync_Time and
    /// ZabbixSync_Time min). A value of 0 or less turns the job off. IsActive is false once the loop ends.
    /// </summary>
    public class MonitoringJobService
    {
        public enum TypeJobEnum
        {
            automaticStatusChangeJob,
            checkAutomaticEscalationJob,
            checkReactionResolutionJob,
            sendNotificationOfClosedTaskTimeJob,
            synchronizeWithActiveDirectoryJob,
            zabbixSyncJob
        }

        private readonly string _connectionString;
        private readonly ILogger _logger;
        private readonly IEventLogger _eventLogger;
        private readonly IConfiguration _appSettings;
        private readonly TypeJobEnum _typeJob;
        private int _closedTaskCounter;

        public bool IsActive { get; private set; }

        public MonitoringJobService(string connectionString, ILogger logger, IEventLogger eventLogger, IConfiguration appSettings, TypeJobEnum typeJob)
        {
            _connectionString = connectionString;
            _logger = logger;
            _eventLogger = eventLogger;
            _appSettings = appSettings;
            _typeJob = typeJob;
        }

        private int Setting(string key, int defaultValue) => int.TryParse(_appSettings[key], out var v) ? v : defaultValue;

        private TimeSpan Period => _typeJob switch
        {
            TypeJobEnum.automaticStatusChangeJob => TimeSpan.FromSeconds(Setting("AutomaticStatusChange_Time", 60)),
            TypeJobEnum.checkReactionResolutionJob => TimeSpan.FromMinutes(Setting("SendReactionAndResolutionNotification_Time", 1)),
            TypeJobEnum.checkAutomaticEscalationJob => TimeSpan.FromMinutes(Setting("CheckAutomaticEscalation_Time", 1)),
            TypeJobEnum.sendNotificationOfClosedTaskTimeJob => TimeSpan.FromDays(Setting("SendNotificationOfClosedTaskTime", 0)),
            TypeJobEnum.synchronizeWithActiveDirectoryJob => TimeSpan.FromMinutes(Setting("ADSync_Time", 1)),
            _ => TimeSpan.FromMinutes(Setting("ZabbixSync_Time", 1))
        };

        public async Task StartMonitoring(CancellationToken cancellationToken)
        {
            IsActive = true;
            try
            {
                while (!cancellationToken.IsCancellationRequested && Period > TimeSpan.Zero)
                {
                    await RunOnce();
                    await Task.Delay(Period, cancellationToken);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{Job} {Database}", _typeJob, _connectionString);
                _eventLogger.Log($"Ошибка задания агента {_typeJob}", $"Agent job error {_typeJob}", ex.ToString(), ex.ToString(), EventLogType.InternalError, _connectionString);
                await Task.Delay(TimeSpan.FromMinutes(1), CancellationToken.None);
            }
            finally
            {
                IsActive = false;
            }
        }

        /// <summary>Runs the job once against the database.</summary>
        public async Task RunOnce()
        {
            using var agent = new AlraNixAgent(_connectionString, _logger);
            await agent.InitAsync();
            switch (_typeJob)
            {
                case TypeJobEnum.automaticStatusChangeJob:
                    // The agent counts its passes to run its hourly check; the count outlives the agent.
                    agent.SendNotificationOfClosedTaskTime = _closedTaskCounter;
                    await agent.AutomaticStatusChange();
                    _closedTaskCounter = agent.SendNotificationOfClosedTaskTime;
                    await agent.UpdateTransactions();
                    break;
                case TypeJobEnum.checkReactionResolutionJob:
                    await agent.CheckReactionResolutionDate();
                    break;
                case TypeJobEnum.checkAutomaticEscalationJob:
                    await agent.CheckAutomaticEscalation();
                    break;
                case TypeJobEnum.sendNotificationOfClosedTaskTimeJob:
                    agent.SendNotificationOfClosedTaskTime = Setting("SendNotificationOfClosedTaskTime", 0);
                    await agent.SendNotificationsOfClosedTaskAsync();
                    break;
                case TypeJobEnum.synchronizeWithActiveDirectoryJob:
                    agent.SynchronizeWithActiveDirectory(false);
                    break;
                case TypeJobEnum.zabbixSyncJob:
                    agent.ZabbixSync(false);
                    break;
            }
        }
    }
}

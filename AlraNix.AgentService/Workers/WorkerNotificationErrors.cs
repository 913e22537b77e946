using AlraNix.Agent.Services;

namespace AlraNix.Agent.Service.Workers
{
    /// <summary>
    /// Once a day, within 15 minutes of NotificationErrorsSendTime ("HH:mm", default 09:00), mails
    /// EmailWarning when the event log of a database holds at least EmailWarningCount errors over
    /// the EmailWarningCountType period.
    /// </summary>
    public class WorkerNotificationErrors : AlraNixAgentServiceWorkerRunJobs<WorkerNotificationErrors>
    {
        public WorkerNotificationErrors(ILogger<WorkerNotificationErrors> logger, IEventLogger eventLogger) : base(logger, eventLogger) { }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            var sendTime = TimeSpan.TryParse(_appSettings["NotificationErrorsSendTime"], out var t) ? t : new TimeSpan(9, 0, 0);
            _ = int.TryParse(_appSettings["EmailWarningCount"], out var count);
            _ = int.TryParse(_appSettings["EmailWarningCountType"], out var dateType);
            var next = DateTime.MinValue;
            while (!stoppingToken.IsCancellationRequested)
            {
                var at = DateTime.Today.Add(sendTime);
                if (DateTime.Now >= next && Math.Abs((DateTime.Now - at).TotalMinutes) <= 15)
                {
                    foreach (var connectionString in _connectionStrings)
                    {
                        try
                        {
                            using var agent = new AlraNixAgent(connectionString, _logger);
                            if (agent.SendNotificationErrors(count, dateType))
                                SendMail(_appSettings["EmailWarning"], $"Warning from AlraNix Agent on server {Environment.MachineName} database {new Npgsql.NpgsqlConnectionStringBuilder(connectionString).Database}",
                                    "В логе событий обнаружено большое количество сообщений об ошибках. Это может говорить о проблемах в системе. Проверьте системный лог, при необходимости обратитесь в поддержку.");
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Error count check failed for {Database}", connectionString);
                        }
                    }
                    next = DateTime.Now.AddHours(20);
                }
                await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken);
            }
        }
    }
}

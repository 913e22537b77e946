using AlraNix.Agent.Services;
using AlraNix.Domain.Mail;

namespace AlraNix.Agent.Service.Workers
{
    /// <summary>
    /// Sends the notification mail and SMS of every database each SendNotifications_Time seconds,
    /// and turns due task reminders into mail every 30 minutes. With SleepTime (s) a database that
    /// had nothing to send sleeps for SleepTime plus a random part of it.
    /// </summary>
    public class WorkerSendNotifications : AlraNixAgentServiceWorkerRunJobs<WorkerSendNotifications>
    {
        private static readonly TimeSpan RemindTimeSpan = TimeSpan.FromMinutes(30);

        public WorkerSendNotifications(ILogger<WorkerSendNotifications> logger, IEventLogger eventLogger) : base(logger, eventLogger) { }

        private int Setting(string key, int defaultValue) => int.TryParse(_appSettings[key], out var v) ? v : defaultValue;

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            var states = _connectionStrings.ToDictionary(c => c, c => new UpdateDateNotification());
            var random = new Random();
            while (!stoppingToken.IsCancellationRequested)
            {
                var sendTime = Setting("SendNotifications_Time", 10);
                var sleepTime = Setting("SleepTime", 0);
                foreach (var (connectionString, state) in states)
                {
                    if (sendTime <= 0 || (DateTime.Now - state.LastNotificationSendTime).TotalSeconds < sendTime) continue;
                    if (sleepTime > 0 && state.IsActive == false && DateTime.Now < state.DateForWakeUp) continue;
                    try
                    {
                        using var agent = new AlraNixAgent(connectionString, _logger);
                        await agent.InitAsync();
                        if (state.LastReminderSendTime == default) state.LastReminderSendTime = DateTime.Now;
                        var fireReminder = state.LastReminderSendTime <= DateTime.Now;
                        var older = Setting("OldNotification_Time", 3);
                        var count = Setting("CountOfFailedMailConnections", 0);
                        var mailResult = false;
                        try
                        {
                            mailResult = await agent.SendNotificationAndRemind(older <= 0 ? 3 : older, count <= 0 ? null : count, fireReminder);
                        }
                        catch (ElvetixSmtpClient.RuEnException ex)
                        {
                            SendErrorEmail(ex.MessageEn, connectionString, "SendNotifications");
                        }
                        if (fireReminder)
                        {
                            var next = DateTime.Now.Add(RemindTimeSpan);
                            state.LastReminderSendTime = next.AddSeconds(-next.Second);
                        }
                        var smsResult = agent.SendSmsNotification(older <= 0 ? 3 : older);
                        state.LastNotificationSendTime = DateTime.Now;
                        if (sleepTime > 0)
                        {
                            state.IsActive = mailResult || smsResult;
                            state.DateForWakeUp = state.IsActive == true ? null : DateTime.Now.AddSeconds(sleepTime + random.Next(sleepTime));
                            state.DateForNextCheck = state.IsActive == true ? DateTime.Now.AddDays(1) : null;
                        }
                    }
                    catch (Exception ex)
                    {
                        SendErrorEmail($"{ex.Message}\n{ex.StackTrace}", connectionString, "send notifications");
                    }
                }
                await Task.Delay(1000, stoppingToken);
            }
        }
    }
}

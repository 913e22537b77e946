using AlraNix.Agent.Services;
using AlraNix.Domain.Models;
using AlraNix.Helpers;
using MailKit.Net.Smtp;
using MimeKit;

namespace AlraNix.Agent.Service.Workers
{
    /// <summary>
    /// Base of the agent's workers: the databases (every connection string of "ConnectionStrings"),
    /// the "AppSettings" section, the slow-run/error log and the error mail.
    /// </summary>
    public abstract class AlraNixAgentServiceWorkerRunJobs<TWorker> : BackgroundService where TWorker : class
    {
        protected readonly ILogger<TWorker> _logger;
        protected readonly IEventLogger _eventLogger;
        protected readonly IList<string> _connectionStrings;
        protected readonly IConfiguration _appSettings;

        protected AlraNixAgentServiceWorkerRunJobs(ILogger<TWorker> logger, IEventLogger eventLogger)
        {
            _logger = logger;
            _eventLogger = eventLogger;
            _appSettings = ConfigurationHelper.AppSettings;
            _connectionStrings = ConfigurationHelper.Configuration.GetSection("ConnectionStrings").GetChildren()
                .Select(c => c.Value).Where(v => !string.IsNullOrWhiteSpace(v)).Distinct().ToList();
        }

        /// <summary>Writes a row to the event log of the logRunJobsConnectionString database, when one is set.</summary>
        protected async Task LogRunJob(string ru, string en)
        {
            _logger.LogWarning("{Worker}: {Message}", GetType().Name, en);
            if (string.IsNullOrWhiteSpace(_appSettings["logRunJobsConnectionString"])) return;
            using var logDc = new AlraNixDataContext(_appSettings["logRunJobsConnectionString"], true);
            logDc.EventLog.Add(new EventLog
            {
                Date = DateTime.Now, TypeId = (int)Domain.EventLogType.InternalError,
                Name_RU = "Тест работы " + GetType().Name + ", " + ru, Name_EN = "Тест работы " + GetType().Name + ", " + ru,
                Description_RU = en, Description_EN = en
            });
            await logDc.SubmitChangesAsync();
        }

        /// <summary>Mails an error of the agent to ErrorEmails; not between 04:55 and 05:20.</summary>
        protected void SendErrorEmail(string body, string connectionString, string threadName)
        {
            var database = connectionString == null ? "" : new Npgsql.NpgsqlConnectionStringBuilder(connectionString).Database;
            _logger.LogError("{Thread} {Database}: {Body}", threadName, database, body);
            var now = DateTime.Now.TimeOfDay;
            if (now > new TimeSpan(4, 55, 0) && now < new TimeSpan(5, 20, 0)) return;
            SendMail(_appSettings["ErrorEmails"], $"Error from AlraNix Agent thread {threadName} on server {Environment.MachineName} database {database}", body);
        }

        /// <summary>
        /// Mails the agent's own messages through AgentSmtpHost/AgentSmtpPort (AgentSmtpLogin,
        /// AgentSmtpPassword, from AgentSmtpFrom); nothing when the host or the address is not set.
        /// </summary>
        protected void SendMail(string to, string subject, string body)
        {
            if (string.IsNullOrWhiteSpace(to) || string.IsNullOrWhiteSpace(_appSettings["AgentSmtpHost"])) return;
            try
            {
                var message = new MimeMessage { Subject = subject, Body = new TextPart("plain") { Text = body } };
                message.From.Add(MailboxAddress.Parse(_appSettings["AgentSmtpFrom"] ?? "agent@localhost"));
                foreach (var address in to.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
                    message.To.Add(MailboxAddress.Parse(address.Trim()));
                using var client = new SmtpClient();
                client.Connect(_appSettings["AgentSmtpHost"], int.TryParse(_appSettings["AgentSmtpPort"], out var port) ? port : 25, MailKit.Security.SecureSocketOptions.Auto);
                if (!string.IsNullOrEmpty(_appSettings["AgentSmtpLogin"]))
                    client.Authenticate(_appSettings["AgentSmtpLogin"], _appSettings["AgentSmtpPassword"]);
                client.Send(message);
                client.Disconnect(true);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Agent mail not sent");
            }
        }
    }

    /// <summary>The last run of each job of one database.</summary>
    public class UpdateDates
    {
        public DateTime LastAutomaticStatusChangeTime, LastUpdateReactionAndResolutionOverdueTime, LastClearNotificationTime, LastClearLogTime,
            LastClearImportMailsTime, LastClearTaskFileTime, LastClearTaskRemindTime, LastSiteCheckTime, LastSendSubscribeNotificationTime,
            LastNotificationErrorsTime, LastNotificationOfClosedTask, LastAutomaticEscalationTime, LastGenerateRepeatedTaskTime;
    }

    /// <summary>The notification state of one database: last sends, and whether it sleeps (SleepTime).</summary>
    public class UpdateDateNotification
    {
        public DateTime LastNotificationSendTime { get; set; }
        public DateTime LastReminderSendTime { get; set; }
        public bool? IsActive { get; set; }
        public DateTime? DateForNextCheck { get; set; }
        public DateTime? DateForWakeUp { get; set; }
    }
}

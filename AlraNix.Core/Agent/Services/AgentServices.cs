using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AlraNix.Domain;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Mail;
using AlraNix.Domain.Models;
using AlraNix.Helpers;
using MimeKit;
using Task = AlraNix.Domain.Models.Task;

namespace AlraNix.Agent.Services
{
    public interface IEventLogger
    {
        void Log(string name, string description = null, int type = 0);
        void Log(string nameRU, string nameEN, string descriptionRU, string descriptionEN, int type = 0, string connectionString = null);
        void Log(string nameRU, string nameEN, string descriptionRU, string descriptionEN, EventLogType type, string connectionString = null) =>
            Log(nameRU, nameEN, descriptionRU, descriptionEN, (int)type, connectionString);
        void AddDebugLog(string message, string connectionString, int? accountId);
        void SendDebugLog();
    }
}

namespace AlraNix.Agent
{
    public interface ITaskEmailService
    {
        Task<string> GetLanguage(ElvetixMimeMessage email, string defaultLang);
        Task<User> GetUserByEmailSender(string email);
        Task<Task> GetTaskByEmailSubject(TaskHelper.SelfSystemNumberTemplateChecker selfSystemNumberTemplateChecker, string subject);
        EvaluationSettings GetEvaluationInfoSetFromMail(string subject);
        System.Threading.Tasks.Task<TaskStatus> AddComment(Task task, ImportMail importMail, EmailReader emailReader, ElvetixMimeMessage email, TaskHelper.ExternalSystemNumberTemplateChecker externalSystemNumberTemplateChecker);
        System.Threading.Tasks.Task<TaskStatus> SetEvaluationAndCloseTicket(Task task, ImportMail importMail, EvaluationSettings evaluationSettings);
        System.Threading.Tasks.Task<TaskStatus> CreateTask(ImportMail importMail, EmailReader emailReader, ElvetixMimeMessage email, TaskHelper.ExternalSystemNumberTemplateChecker externalSystemNumberTemplateChecker);
        Task<ImportMail> SaveMailToDb(EmailReader emailReader, MimeMessage email, DateTime dateOlder, string name = "Оригинал письма.");
    }

    /// <summary>The mails read in one pass, and the uids that could not be read.</summary>
    public class EmailOperationsResult
    {
        public Queue<MimeMessage> Queue { get; } = new();
        public Dictionary<uint, Exception> Errors { get; } = new();
    }

    /// <summary>An evaluation sent back in a mail subject ("setEv:" + statusId|evaluationId|taskId|userId).</summary>
    public class EvaluationSettings
    {
        public int UserId { get; set; }
        public int TaskId { get; set; }
        public int EvaluateId { get; set; }
        public int StatusId { get; set; }
        public string ParseError { get; set; }
    }

    /// <summary>Settings of the agent's own database (table Settings) and of its configuration.</summary>
    public class AgentSettingsService : Domain.Services.ISettingsService
    {
        private readonly AlraNixDataContext _dc;
        public AgentSettingsService(AlraNixDataContext dc) => _dc = dc;

        public string GetFromDatabase(string key) => _dc.Settings.Where(s => s.Key == key).Select(s => s.Value).FirstOrDefault();
        public TProperty GetFromDatabase<TProperty>(string key) => Convert<TProperty>(GetFromDatabase(key));
        public string GetFromConfiguration(string key) => ConfigurationHelper.AppSettings?[key];
        public TProperty GetFromConfiguration<TProperty>(string key) => Convert<TProperty>(GetFromConfiguration(key));

        private static TProperty Convert<TProperty>(string value)
        {
            try { return (TProperty)ConvertHelpers.ConvertSimpleType(System.Globalization.CultureInfo.InvariantCulture, value, typeof(TProperty)); }
            catch (Exception) { return default; }
        }
    }

    public static class MailTextExtensions
    {
        /// <summary>The date cut down to a whole number of the given ticks (e.g. TimeSpan.TicksPerMinute).</summary>
        public static DateTime Truncate(this DateTime date, long ticks) => new(date.Ticks - date.Ticks % ticks, date.Kind);

        private static readonly Regex Breaks = new(@"<\s*(br|/p|/div|/tr|/li|/h\d)\b[^>]*>", RegexOptions.IgnoreCase);
        private static readonly Regex Drop = new(@"<(style|script|head)\b.*?</\1\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex Tags = new(@"<[^>]+>");

        /// <summary>
        /// The plain text of an HTML mail body (the text part when there is no HTML). For a reply,
        /// the quoted lines ("&gt; ...") are left out.
        /// </summary>
        public static System.Threading.Tasks.Task<string> GetTextBody(this string html, string textBody, bool isReply)
        {
            var text = string.IsNullOrWhiteSpace(html) ? textBody ?? "" : WebUtility.HtmlDecode(Tags.Replace(Breaks.Replace(Drop.Replace(html, ""), "\n"), ""));
            var lines = text.Replace("\r\n", "\n").Split('\n').Select(l => l.TrimEnd());
            if (isReply) lines = lines.Where(l => !l.StartsWith(">"));
            return System.Threading.Tasks.Task.FromResult(Regex.Replace(string.Join("\n", lines), @"\n{3,}", "\n\n").Trim());
        }
    }
}

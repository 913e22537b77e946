/*
 * Polls one mail import account in a loop and turns each fetched message into a new ticket, a
 * comment on an existing ticket or a ticket evaluation, logging every message it rejects.
 * StartWatching reloads the account on each pass from a fresh data context and refreshes an OAuth
 * token that is about to expire. It then fetches the messages newer than a configured number of
 * days and passes them one at a time through TaskEmailService. After a pass it may hold an IMAP
 * IDLE session through Idle. Idle races the server's idle call against IdleAsync, a one-second
 * polling loop that stops on time limits, a stop flag, cancellation or a change to the account's
 * settings. The two loops share IsActive, _stopIdle, lastIdling and messageCount, and an account
 * that passes 24 hours without its last-success time being reset is disabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using MimeKit;
using AlraNix.Domain;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Mail;
using AlraNix.Domain.Models;
using AlraNix.Domain.Services;
using static AlraNix.Domain.Helpers.TaskHelper;
using AlraNix.Domain.Exceptions;
using System.Threading;
using AlraNix.Common.Helpers;
using Task = System.Threading.Tasks.Task;

namespace AlraNix.Agent.Services.Impl.Mail
{
    public class MailWatcher : IDisposable
    {
        /// <summary>
        /// Host shutdown token, checked at the loop boundaries in StartWatching, in the message
        /// queue loop and in IdleAsync.
        /// </summary>
        private CancellationToken _stoppingToken;

        /// <summary>
        /// Reads four integer settings once; the watcher must be constructed again for changed
        /// values to take effect.
        /// </summary>
        public MailWatcher(string connectionString, Microsoft.Extensions.Logging.ILogger logger, IEventLogger eventLogger, Microsoft.Extensions.Configuration.IConfiguration appSettings, CancellationToken stoppingToken)
        {
            _connectionString = connectionString;
            _appSettings = appSettings;
            _eventLogger = eventLogger;
            _logger = logger;

            // TryParse writes 0 when a key is missing or not a number, so timeout, update time and
            // global delay then stay 0.
            Int32.TryParse(_appSettings["OldMail_Time"], out mailOlder);
            Int32.TryParse(_appSettings["EmailTimeout"], out timeout);
            Int32.TryParse(_appSettings["UpdateTime"], out updateTime);
            Int32.TryParse(_appSettings["GlobalDelay"], out globalDelay);

            // A missing, zero or negative OldMail_Time becomes 3 days; for example "-1" gives
            // mailOlder = 3.
            mailOlder = mailOlder <= 0 ? 3 : mailOlder;
            _stoppingToken = stoppingToken;
        }

        /// <summary>
        /// Runs until IsActive is cleared or the stopping token is cancelled, normally waiting 10
        /// seconds between passes; useMsg is handed unchanged to EmailReader and TaskEmailService.
        /// </summary>
        public async Task StartWatching(int accountId, bool useMsg)
        {
            IsActive = true;
            string accountName = "";
            // Starts at the current time, so the 24-hour disable check below can fire no sooner
            // than a day after watching begins.
            var lastSuccessDt = DateTime.Now;

            // Read from the DefaultLanguage setting on the first pass and then kept, with "ru"
            // when the setting row is missing; later edits to the setting are not picked up by a
            // running loop.
            string defaultLanguage = null;
            var isIdleImap = false;

            _eventLogger.AddDebugLog($"StartWatching - {DateTime.Now}", _connectionString, accountId);

            // Task.Delay(int) takes milliseconds, so an unset GlobalDelay means no delay.
            await Task.Delay(globalDelay);
            while (IsActive && !_stoppingToken.IsCancellationRequested)
            {
                try
                {
                    ImportMailAccount account = null;
                    // A new context on every pass means the account row, its flags and its tokens
                    // are always read fresh from the database.
                    using (var dc = new AlraNixDataContext(_connectionString))
                    {
                        // Cleared at the start of each pass so that IDLE is only entered when this
                        // pass's own checks turn it on.
                        isIdleImap = false;

                        if (defaultLanguage == null)
                        {
                            var settingDefaultLanguage = await dc.Settings.FirstOrDefaultAsync(s => s.Key == "DefaultLanguage");
                            defaultLanguage = settingDefaultLanguage != null ? settingDefaultLanguage.Value : "ru";
                        }

                        // A disabled account is handled the same way as a missing one: the loop
                        // stops.
                        account = await dc.ImportMailAccounts.FirstOrDefaultAsync(s => s.Id == accountId && !s.Disable);

                        // Keeps the last known name for the log messages below when the account
                        // can no longer be loaded.
                        accountName = account?.Name ?? accountName;

                        if (account == null)
                        {
                            IsActive = false;
                            // The continue re-checks the loop condition, which is now false, so
                            // the loop ends after this 1-second wait without the usual 10-second
                            // delay.
                            await Task.Delay(1000);
                            continue;
                        }

                        // Written and saved on every pass before any mail work starts, so the row
                        // shows when the watcher last reached this account.
                        account.LastUpdate = DateTime.Now;
                        await dc.SaveChangesAsync();

                        // lastSuccessDt is reset at the end of every pass that does not throw, and
                        // by most exceptions in the outer catch; only an unbroken run of passes
                        // failing with the marker text checked there lets it age past 24 hours.
                        if ((DateTime.Now - lastSuccessDt).TotalHours > 24)
                        {
                            account.Disable = true;

                            _eventLogger.Log(
                                $"Ошибка с доступностью аккаунта {accountName} (id={accountId}). Отключен",
                                $"Ошибка с доступностью аккаунта {accountName} (id={accountId}). Отключен",
                                $"Ошибка с доступностью аккаунта {accountName} (id={accountId}). Отключен. Проверьте корректные данные, после этого включите заново.",
                                $"Ошибка с доступностью аккаунта {accountName} (id={accountId}). Отключен. Проверьте корректные данные, после этого включите заново.",
                                EventLogType.Error,
                                _connectionString
                            );

                            _eventLogger.Log(
                                $"Ошибка с доступностью аккаунта {accountName} (id={accountId}). {_connectionString}"
                            );

                            // Saves Disable = true; the continue then leaves the loop without the
                            // trailing delay.
                            await dc.SaveChangesAsync();
                            IsActive = false;
                            continue;
                        }

                        // IDLE is allowed only when the account asks for it and its type is plain
                        // IMAP or an OAuth type; failures later in the pass can still clear it.
                        isIdleImap = account.IsIdleImap && (account.TypeId == (int)MailConnectType.IMAP || EmailReader.IsOAuthByType(account.TypeId));

                        // Both lists are rebuilt on every pass, so stopListLastDate = MinValue
                        // makes the first processed message of each pass load the stop list, and
                        // the 30-minute throttle applies only within one pass.
                        var stopList = new List<string>();
                        var stopListLastDate = DateTime.MinValue;

                        if (EmailReader.IsOAuthByType(account.TypeId) && account.RefreshToken != null)
                        {
                            // Refreshes once the token is within 5 minutes of expiry: a token
                            // expiring at 12:00 is refreshed at any pass after 11:55.
                            if (account.ExpiresToken != null && account.ExpiresToken.Value.AddMinutes(-5) < DateTime.Now)
                            {

                                _eventLogger.AddDebugLog($"Старый токен, обновляем - {DateTime.Now}. old ExpiresToken: {account.ExpiresToken}", _connectionString, accountId);

                                await new OAuthAuthorizationService().RefreshToken(account);
                                // Persists what RefreshToken changed on the tracked account before
                                // the reader connects with it.
                                await dc.SubmitChangesAsync();

                                _eventLogger.AddDebugLog($"Старый токен, обновили - {DateTime.Now}. old ExpiresToken: {account.ExpiresToken}", _connectionString, accountId);
                            }
                        }

                        // The reader is disposed at the end of the pass, before Idle opens its own
                        // IMAP client.
                        using (var emailReader = new EmailReader(account, useMsg, timeout))
                        {
                            // Cut-off is midnight today minus mailOlder days: with mailOlder = 3,
                            // a pass at any hour on the 10th gives midnight at the start of the
                            // 7th.
                            var dateOlder = DateTime.Now.Date - new TimeSpan(mailOlder, 0, 0, 0);                            

                            // Загружаем списки шаблонов для определения принадлежности писем к тикетам
                            SelfSystemNumberTemplateChecker selfSystemNumberTemplateChecker =
                                new SelfSystemNumberTemplateChecker(dc);
                            // Both template checkers are built once per pass and shared by every
                            // message in the queue.
                            ExternalSystemNumberTemplateChecker externalSystemNumberTemplateChecker =
                                new ExternalSystemNumberTemplateChecker(dc);

                            // Returns a queue of parsed messages and a map of per-message download
                            // errors keyed by message number.
                            var emailResult = emailReader.GetEmailBundle(dateOlder, dc);
                            // Saved for Idle, which only starts idling if the server still reports
                            // this same inbox count.
                            messageCount = emailReader.InboxMessageCount;
                            if (emailResult.Errors.Any())
                            {
                                foreach (var mailError in emailResult.Errors)
                                {
                                    _eventLogger.Log(
                                        $"Профиль: \"{account.Name.GetFirstSubstring(30)}\" (id={account.Id}); письмо: \"{mailError.Key}\"",
                                        $"Profile \"{account.Name.GetFirstSubstring(30)}\" (id={account.Id}); email: \"{mailError.Key}\"",
                                        $"Ошибка загрузки письма №{mailError.Key}. Аккаунт {account.Name} (id={account.Id}). Ошибка {mailError.Value?.ToString() + Environment.NewLine + emailReader.GetLog()}",
                                        $"Error downloading email #{mailError.Key}. Account {account.Name} (id={account.Id}). Error {mailError.Value?.ToString() + Environment.NewLine + Environment.NewLine + emailReader.GetLog()}",
                                        EventLogType.Error,
                                        _connectionString
                                    );
                                    // Any download error turns IDLE off so the next pass polls
                                    // again after the normal 10-second delay.
                                    isIdleImap = false;
                                }
                            }
                            else
                            {
                                // Also reset after the pass completes, so a pass with download
                                // errors but no exception still counts as a success.
                                lastSuccessDt = DateTime.Now;
                            }

                            // A queue larger than 90 may mean more mail is waiting, so the pass
                            // ends with a normal poll instead of IDLE.
                            if (emailResult.Queue.Count > 90) // IDLE IMAP не дает почты больше 100 писем. +10 на всякий
                            {
                                isIdleImap = false;
                            }
                            var isNewMails = emailResult.Queue.Count > 0;

                            if (isNewMails)
                            {
                                _eventLogger.AddDebugLog($"Пришли письма, обрабатываем - {DateTime.Now}. Кол-во:{emailResult.Queue.Count}, всего в Inbox: {emailReader.InboxMessageCount}", _connectionString, accountId);
                            }

                            // Messages are handled one at a time; cancellation stops the loop
                            // after the current message and leaves the rest of this queue
                            // unprocessed.
                            while (emailResult.Queue.Count > 0 && !_stoppingToken.IsCancellationRequested)
                            {
                                var email = emailResult.Queue.Dequeue();

                                // elvetixEmail supplies the parsed sender address used by the stop
                                // list and in every log line below.
                                ElvetixMimeMessage elvetixEmail = (ElvetixMimeMessage)email;
                                // Declared outside the try so the ImportMailException handler can
                                // attach a log entry to the saved row; it is set back to null when
                                // a message succeeds.
                                ImportMail importMail = null;
                                try
                                {
                                    // New task services for each message, all on the pass's shared
                                    // data context dc.
                                    var taskService = new TaskService(new AgentSettingsService(dc), null,
                                        new TaskAutoAssignService(), null);
                                    using var taskEmailService =
                                        new TaskEmailService(dc, _connectionString, account, useMsg, taskService);

                                    var isComment = false;
                                    // A subject that matches a ticket number only yields a comment
                                    // when the account allows comments from replies; otherwise
                                    // task is cleared and the message follows the new-ticket path.
                                    var task = await taskEmailService.GetTaskByEmailSubject(selfSystemNumberTemplateChecker, email.Subject);
                                    var evaluationSetting = taskEmailService.GetEvaluationInfoSetFromMail(email.Subject);
                                    if (task != null && (account.CreateTaskCommentFromReply))
                                    {
                                        isComment = true;
                                    }
                                    else
                                    {
                                        task = null;
                                    }

                                    // The message's own language is set agent-wide before resource
                                    // strings are looked up; each message sets it again here, and
                                    // success restores the default below.
                                    string language = await taskEmailService.GetLanguage((ElvetixMimeMessage)email, defaultLanguage);

                                    AlraNixAgent.SetLanguage(language);

                                    // For a comment the heading carries the message date in
                                    // dd.MM.yyyy HH:mm form, for example 07.03.2024 09:15;
                                    // otherwise the heading for the original message is used.
                                    var subjectComment = isComment
                                        ? string.Format(ResourceHelper.GeneralResource("Notificationrule.CommentFrom"),
                                            email.Date.ToString("dd.MM.yyyy HH:mm"))
                                        : ResourceHelper.GeneralResource("Notificationrule.MessageOriginal");

                                    // The mail is stored before any rejection check, so rejected
                                    // messages still have a row that the log entry can be linked
                                    // to.
                                    var importMailRow = await taskEmailService.SaveMailToDb(
                                        emailReader, email, dateOlder, subjectComment);
                                    importMail = importMailRow;

                                    // Rejects messages dated before the cut-off computed for this
                                    // pass.
                                    if (importMail.Date.Value < dateOlder)
                                    {
                                        throw new ImportMailException(
                                            $"Ошибка при обработке письма \"{email.Subject}\": Письмо отправлено слишком давно",
                                            $"Error parsing email \"{email.Subject}\": Email send date is too old",
                                            EventLogType.Warning
                                        );
                                    }

                                    // An Auto-Submitted header equal to "auto-replied" (the first
                                    // and third checks ignore case) marks an automatic reply,
                                    // which never creates a ticket.
                                    if (email.Headers[HeaderId.AutoSubmitted]?.ToLower() == "auto-replied"
                                        || email.Headers["Auto-Submitted"] == "auto-replied"
                                        || email.Headers[HeaderId.Autosubmitted]?.ToLower() == "auto-replied")
                                    {
                                        throw new ImportMailException(
                                            $"Заявка не создана. Письмо распознано как автоответ. From: {elvetixEmail.FromEmail}, subject: {email.Subject}",
                                            $"Ticket has not been created. Email recognized as auto replay. From: {elvetixEmail.FromEmail}, Subject: {email.Subject}",
                                            EventLogType.Warning
                                        );
                                    }

                                    // Reloads the stop list at most every 30 minutes within a
                                    // pass, adding to the existing entries.
                                    if (stopListLastDate.AddMinutes(30) < DateTime.Now)
                                    {
                                        stopListLastDate = DateTime.Now;

                                        if (await dc.Smtps.AnyAsync(x => !x.IsArchive))
                                        {
                                            stopList.Add((await dc.Smtps.FirstAsync()).EmailFrom);
                                        }

                                        // Adds the distinct sender addresses configured on
                                        // services.
                                        stopList.AddRange(
                                            await dc.Services.Where(e => e.EmailFrom != null).Select(e => e.EmailFrom)
                                                .Distinct().ToListAsync());
                                    }

                                    // Mail from a listed sender, or mail the reader classifies as
                                    // a service message, is rejected instead of becoming a ticket.
                                    if (stopList.Contains(elvetixEmail.FromEmail) ||
                                        (emailReader.IsServiceEmail(email)))
                                    {
                                        throw new ImportMailException(
                                            $"Заявка не создана. Письмо распознано как служебное. From: {elvetixEmail.FromEmail}, subject: {email.Subject}",
                                            $"Ticket has not been created. Email recognized as a service email. From: {elvetixEmail.FromEmail}, Subject: {email.Subject}",
                                            EventLogType.Warning
                                        );
                                    }

                                    // Проверяем, не было ли письмо обработано ранее
                                    if (dc.ImportMails.Any(im => im.MailAccountId == account.Id && im.Id != importMail.Id &&
                                        im.Date == importMail.Date && im.Subject == importMail.Subject &&
                                        im.From_Mail == importMail.From_Mail && (im.Processed ?? false))
                                    )
                                    {
                                        // A duplicate is another processed row for the same
                                        // account with the same date, subject and sender; only the
                                        // row saved above is excluded from the match.
                                        throw new ImportMailException(
                                            $"Ошибка при обработке письма \"{email.Subject}\": Данное письмо уже обрабатывалось. Если вы используете почтовый сервер MS Exchange, то данная ошибка может возникать при пометке писем в качестве задачи и препятствует дублированию одинаковых заявок и комментариев",
                                            $"Error parsing email \"{email.Subject}\": This letter is already being processed. If you use MS Exchange mail server, this error can occur when you mark messages as a tasks and prevents the duplication of the same tickets or comments",
                                            EventLogType.Warning
                                        );
                                    }
                                    // Only failures inside this block are sent back to the sender;
                                    // the earlier rejections (old, auto-reply, service, duplicate)
                                    // are only logged.
                                    try
                                    {
                                        TaskStatus taskStatusInfo = default;
                                        if (task != null)
                                        {
                                            // Marks the matched ticket as changed by the agent
                                            // before an evaluation or comment is applied.
                                            task.CreateByAgent = true;

                                            if (evaluationSetting != null)
                                            {
                                                // A parse error in the evaluation data found in the
                                                // subject rejects the message before the ticket is
                                                // checked.
                                                if (!string.IsNullOrEmpty(evaluationSetting.ParseError))
                                                {
                                                    throw new ImportMailException(
                                                        "Оценка не поставлена. Ошибка обработки данных. From: " +
                                                        elvetixEmail.FromEmail + ", subject: " +
                                                        email.Subject,
                                                        "Ticket evaluation is not setted. Processing data error. From: " +
                                                        elvetixEmail.FromEmail + ", Subject: " +
                                                        email.Subject,
                                                        EventLogType.Warning
                                                    );
                                                }

                                                // An evaluation is applied only when the ticket
                                                // status is fixed, the evaluating user created the
                                                // ticket, no evaluation exists yet and the ticket id
                                                // from the subject equals the matched ticket; for
                                                // example a ticket that already has an EvaluationId
                                                // is rejected.
                                                if (!(task.Status.IsFixed && task.CreatorId == evaluationSetting.UserId &&
                                                      (!task.EvaluationId.HasValue &&
                                                       task.Id == evaluationSetting.TaskId)))
                                                {
                                                    throw new ImportMailException(
                                                        "Оценка не поставлена. Неподходящая заявка, либо оценка уже выставлялась. From: " +
                                                        elvetixEmail.FromEmail + ", subject: " +
                                                        email.Subject,
                                                        "Ticket evaluation is not setted. Ticket is not correct or evaluation already exist. From: " +
                                                        elvetixEmail.FromEmail + ", Subject: " +
                                                        email.Subject,
                                                        EventLogType.Warning
                                                    );
                                                }

                                                taskStatusInfo = await taskEmailService.SetEvaluationAndCloseTicket(task,
                                                    importMail, evaluationSetting);
                                            }
                                            else
                                            {
                                                // A reply to a ticket in a final status opens a new
                                                // ticket; any other status gets a comment.
                                                taskStatusInfo = task.Status.IsFinal ? await taskEmailService.CreateTaskForCommentToClosedTask(task, importMail, emailReader, elvetixEmail, externalSystemNumberTemplateChecker) : await taskEmailService.AddComment(task, importMail,
                                                    emailReader, elvetixEmail, externalSystemNumberTemplateChecker);
                                            }
                                        }
                                        else if (evaluationSetting == null)
                                        {
                                            // With no ticket match and no evaluation data, a
                                            // ticket is created only if the account allows it;
                                            // otherwise an error status is produced and turned
                                            // into an exception below.
                                            taskStatusInfo = account.CreateTask
                                                ? await taskEmailService.CreateTask(importMail, emailReader, elvetixEmail,
                                                    externalSystemNumberTemplateChecker)
                                                : new TaskStatus
                                                {
                                                    ErrorRu =
                                                        "Ошибка при импорте писем. Заявка не была создана, проверьте настройки",
                                                    ErrorEn = "Can't create task. Please check settings.",
                                                    EventLogType = EventLogType.Error
                                                };
                                        }

                                        // Converts an error reported in the returned status into
                                        // an ImportMailException so it takes the same
                                        // reply-and-log path.
                                        if (!string.IsNullOrEmpty(taskStatusInfo.ErrorRu))
                                            throw new ImportMailException(taskStatusInfo.ErrorRu, taskStatusInfo.ErrorEn,
                                                EventLogType.Error);
                                    }
                                    catch (ImportMailException exception)
                                    {
                                        // Reports the failure to the sender in the message's
                                        // language, then rethrows so the handler below logs it.
                                        AlraNixAgent.ReturnImportMailErrorToSender(account, _connectionString, exception, language, email);
                                        throw;
                                    }

                                    // Restores the default language and clears importMail, so
                                    // nothing is attached to a log entry for a message that
                                    // succeeded.
                                    AlraNixAgent.SetLanguage(defaultLanguage);
                                    importMail = null;
                                }
                                catch (ImportMailException imEx)
                                {
                                    // Логируем ошибку
                                    var log_id = AlraNixAgent.Log(
                                        $"Профиль: \"{account.Name.GetFirstSubstring(30)}\" (id={account.Id}); отправитель: \"{elvetixEmail.FromEmail}\"",
                                        $"Profile \"{account.Name.GetFirstSubstring(30)}\" (id={account.Id}); sender: \"{elvetixEmail.FromEmail}\"",
                                        imEx.ExceptionMessageRu,
                                        imEx.ExceptionMessageEn,
                                        imEx.EventLogType,
                                        _connectionString);

                                    // Если логирование прошло успешно, ставим у письма id лога - это нужно для важных ошибок, что бы показывать их в импортах.
                                    if (importMail != null && importMail.Id > 0 && log_id > 0)
                                    {
                                        // The row and the log entry are loaded through a separate
                                        // context, and the link is saved only when both are found.
                                        using (var dataContext = new AlraNixDataContext(_connectionString))
                                        {
                                            var mail = await dataContext.ImportMails
                                                                        .FirstOrDefaultAsync(x => x.Id == importMail.Id);

                                            var log = await dataContext.EventLog
                                                                       .FirstOrDefaultAsync(x => x.Id == log_id);
                                            if (mail != null && log != null)
                                            {
                                                // Setting both the navigation and LogId keeps the
                                                // row's foreign key in step with the linked entry.
                                                mail.EventLog = log;
                                                mail.LogId = log_id;
                                                await dataContext.SubmitChangesAsync();
                                            }
                                        }
                                    }
                                }
                                catch (Exception exception)
                                {
                                    // Any other failure disables IDLE for this pass and is logged
                                    // together with the reader's log; it is not reported to the
                                    // sender.
                                    isIdleImap = false;

                                    _eventLogger.Log(
                                        $"Профиль: \"{account.Name.GetFirstSubstring(30)}\" (id={account.Id}); отправитель: \"{elvetixEmail.FromEmail}\"",
                                        $"Profile \"{account.Name.GetFirstSubstring(30)}\" (id={account.Id}); sender: \"{elvetixEmail.FromEmail}\"",
                                        $"Ошибка обработки письма {email.Subject ?? "Без названия"}. Аккаунт {account.Name} (id={account.Id}). Ошибка {exception + Environment.NewLine + emailReader.GetLog()}",
                                        $"Error parsing email {email.Subject ?? "Without name"}. Account {account.Name} (id={account.Id}). Error {exception + Environment.NewLine + Environment.NewLine + emailReader.GetLog()}",
                                        EventLogType.Error,
                                        _connectionString
                                    );
                                }
                            }

                            // Closes the debug entry opened when the pass found new mail.
                            if (isNewMails)
                            {
                                _eventLogger.AddDebugLog($"Обработали - {DateTime.Now}. всего в Inbox: {emailReader.InboxMessageCount}", _connectionString, accountId);
                            }
                        }
                    }

                    // Idle runs after the reader and the pass's data context are disposed, and
                    // only when no download, overflow or processing error cleared isIdleImap.
                    if (isIdleImap && account != null)
                    {
                        await Idle(account, _stoppingToken);
                    }

                    // Reached only when the whole pass, IDLE included, finished without an
                    // exception.
                    lastSuccessDt = DateTime.Now;
                }
                catch (Exception exception)
                {
                    // Exceptions whose message lacks the checked marker text still reset the
                    // success time, so only marker failures move the account toward the 24-hour
                    // disable.
                    if (!exception.Message.Contains("MailBee."))
                    {
                        lastSuccessDt = DateTime.Now;
                    }
                    _eventLogger.Log(
                        $"Ошибка получения почты из ящика для аккаунта {accountName} (id={accountId}).",
                        $"Error retrieving emails from account {accountName} (id={accountId})",
                        $"Ошибка получения почты из ящика для аккаунта {accountName} (id={accountId}). Ошибка: {exception.Message}",
                        $"Error retrieving emails from account {accountName} (id={accountId}). Error {exception.Message}",
                        EventLogType.Error,
                        _connectionString
                    );
                }

                // Fixed 10-second wait between passes, including after an IDLE session ends.
                await Task.Delay(10000);
            }

            _eventLogger.AddDebugLog($"Завершение Watching - {DateTime.Now}", _connectionString, accountId);
            // A final 10-second pause after the loop ends before the task completes.
            await Task.Delay(10000);
        }

        /// <summary>
        /// Opens the inbox read-only with its own client and idles only if the inbox count still
        /// equals the one saved by the last fetch; if it differs the method returns at once so the
        /// next pass fetches the new mail. Every exception is logged, and the result is always
        /// true.
        /// </summary>
        private async Task<bool> Idle(ImportMailAccount account, CancellationToken cancellationToken)
        {
            try
            {
                using (var imap = new ElvetixImapClient(1500000))
                {
                    // lastIdling starts IdleAsync's 10-minute limit; lastIdleTime only shows up in
                    // its debug lines.
                    lastIdling = DateTime.Now;
                    lastIdleTime = DateTime.Now;

                    // Cleared before idling so that IdleAsync's loop can run; it is set again in
                    // the finally block below.
                    _stopIdle = false;

                    _eventLogger.AddDebugLog($"Запуск IDLE для {account.Name} - {DateTime.Now}. всего в Inbox: {messageCount}", _connectionString, account.Id);

                    try
                    {
                        await imap.OpenAsync(MailKit.FolderAccess.ReadOnly, account);
                        if (messageCount == imap.MessageCount)
                        {
                            // Limits the server idle call to 10 minutes.
                            CancellationTokenSource cancel = new CancellationTokenSource(new TimeSpan(0, 10, 0));
                            try
                            {
                                // Whichever finishes first ends the wait: the server idle call
                                // when the server reports a change or the token fires, or
                                // IdleAsync when one of its stop conditions holds.
                                await Task.WhenAny(new List<Task> {
                                    imap.ImapIdleAsync(cancel.Token),
                                    IdleAsync(imap, account.Id, account.Changed)
                                });
                            }
                            finally
                            {
                                // Cancelling stops the server idle call, and _stopIdle = true
                                // makes IdleAsync leave its loop at its next one-second check, so
                                // neither task keeps running after the race.
                                cancel.Cancel();
                                cancel.Dispose();
                                _stopIdle = true;
                            }
                            // Short pause before the client is disposed and control returns to
                            // StartWatching.
                            await Task.Delay(1000);
                        }
                    }
                    catch (Exception exception)
                    {
                        // Open or idle failures are logged here and the method still returns true,
                        // so StartWatching goes on with its normal delay and next pass.
                        WriteToLogHelper.Log($"Imap:{exception.Message}", $"Imap:{exception.Message}", exception.Message + " \n " + exception.InnerException?.Message, $"{exception.Message} \n {exception.InnerException?.Message}\n {exception.InnerException?.StackTrace}", EventLogType.Error, _connectionString);
                    }
                    _eventLogger.AddDebugLog($"Завершение IDLE для {account.Name} - {DateTime.Now}.", _connectionString, account.Id);
                    return true;
                }
            }
            catch (Exception exception)
            {
                // Catches failures from constructing or disposing the client, which are written
                // only to the debug log.
                _eventLogger.AddDebugLog($"Ошибка IDLE для {account.Name} - {DateTime.Now}: {exception.Message}, {exception.InnerException?.Message} \n{exception.StackTrace}", _connectionString, account.Id);
            }

            return true;
        }

        /// <summary>
        /// Checks its stop conditions every second and checks the account settings once a minute;
        /// any exception ends it quietly, which also completes the race in Idle.
        /// </summary>
        private async Task IdleAsync(ElvetixImapClient imap, int accountId, DateTime? accountChanged)
        {
            var dt = DateTime.Now;
            // Without a Changed value the comparison uses the time this loop started, so an
            // account edited after that time ends the idle.
            accountChanged = accountChanged ?? DateTime.Now;
            var lastSettingTime = DateTime.Now;

            using (var dataContext = new AlraNixDataContext(_connectionString))
            {
                try
                {
                    // lastIdling is set just before this method starts, so the 10-minute limit
                    // always ends the loop before the 25-minute one.
                    while (IsActive && !_stopIdle && dt.AddMinutes(25) > DateTime.Now && lastIdling.AddMinutes(10) > DateTime.Now
                        && !_stoppingToken.IsCancellationRequested)
                    {
                        await Task.Delay(1000);
                        _eventLogger.AddDebugLog($"IDLE. lastIdle - {lastIdleTime}, MessageCount:{imap.MessageCount}, IsConnected: {imap.IsConnected}", _connectionString, accountId);

                        // Queries the database at most once a minute rather than on every
                        // one-second tick.
                        if (lastSettingTime.AddMinutes(1) < DateTime.Now)
                        {
                            lastSettingTime = DateTime.Now;

                            // проверка на изменение настроек
                            if (!await dataContext.ImportMailAccounts.AnyAsync(s =>
                                        s.Id == accountId &&
                                        (s.Changed == null || s.Changed <= accountChanged.Value)
                                    ))
                            {
                                // Stops when the account row is gone or its Changed time is later
                                // than the one loaded for this pass: if it was loaded as 10:00 and
                                // saved again at 10:05, the next check breaks here, Idle cancels
                                // the server call and the next pass reloads the account.
                                break;
                            }
                        }
                    }
                }
                catch
                {
                    
                }
            }
        }

        /// <summary>
        /// Only clears IsActive; both loops exit at their next condition check, after any delay
        /// already running.
        /// </summary>
        public void Dispose()
        {
            IsActive = false;
        }

        private string _connectionString;
        /// <summary>
        /// Set by StartWatching and cleared by a missing or disabled account, the 24-hour disable
        /// or Dispose; both loops read it.
        /// </summary>
        private bool IsActive { get; set; }
        /// <summary>
        /// Age limit in days for fetched mail, at least 1 after the constructor.
        /// </summary>
        private int mailOlder;
        /// <summary>
        /// Passed unchanged to every EmailReader this watcher creates.
        /// </summary>
        private int timeout;
        private int updateTime;
        /// <summary>
        /// Milliseconds to wait before the first pass.
        /// </summary>
        private int globalDelay;
        private Microsoft.Extensions.Configuration.IConfiguration _appSettings;
        private Microsoft.Extensions.Logging.ILogger _logger;
        private IEventLogger _eventLogger;

        private DateTime lastIdleTime = DateTime.MinValue;
        /// <summary>
        /// Start of the current IDLE session; IdleAsync stops 10 minutes after it.
        /// </summary>
        private DateTime lastIdling = DateTime.MinValue;
        /// <summary>
        /// Inbox count from the latest fetch, compared by Idle with the count on the idle
        /// connection.
        /// </summary>
        private int messageCount = 0;
        /// <summary>
        /// Raised when Idle's race ends so that IdleAsync stops; cleared before each idle session.
        /// </summary>
        private bool _stopIdle = false;
    }
}

/*
 * Turns incoming mail messages into ticket changes. SaveMailToDb records each message as an
 * ImportMail row and filters out duplicates. CreateTask, AddComment,
 * CreateTaskForCommentToClosedTask and SetEvaluationAndCloseTicket then find or create the
 * sender's user and either open a new ticket, add a comment (with an optional status and
 * evaluation taken from the subject), or apply an evaluation. New tickets take the path
 * GetRuleAndCreateTask → private CreateTask → CreateTaskFromMail, which fills in executors,
 * observers, coordinators and attachments. Changes to the ticket go through the shared context.
 * ImportMail status updates and log entries are written through short-lived contexts built from
 * the connection string, so they are committed on their own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

using AlraNix.Common.Helpers;
using AlraNix.Domain;
using AlraNix.Domain.Exceptions;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Mail;
using AlraNix.Domain.Models;
using AlraNix.Domain.Notifications;
using AlraNix.Domain.Security;
using AlraNix.Domain.Services;
using AlraNix.Domain.ViewModels;
using AlraNix.Security;
using AlraNix.Web.Toolkit;

using Microsoft.EntityFrameworkCore;

using MimeKit;
using MimeKit.Text;

using Task = AlraNix.Domain.Models.Task;

namespace AlraNix.Agent
{
    /// <summary>
    /// Сервис работы с почтой.
    /// </summary>
    public class TaskEmailService : ITaskEmailService, IDisposable
    {
        /// <summary>
        /// Код исключения по таймауту.
        /// </summary>
        private const int SqlTimeoutException = -2;
        /// <summary>
        /// Регулярное выражение для подстановки id в письмо.
        /// </summary>
        private const string IdRegex = @"[#№][\d]+";
        /// <summary>
        /// Регулярное выражение для подстановки id в письмо, но теперь с префиксом сервиса.
        /// </summary>
        private const string FullIdRegex = @"[#№]([^-]+)-([\d]+)";
        /// <summary>
        /// Контекст данных.
        /// </summary>
        private AlraNixDataContext _context;
        /// <summary>
        /// Строка для подключения к базе.
        /// </summary>
        private string _connectionString;
        /// <summary>
        /// Сервис почтового аккаунта.
        /// </summary>
        private ImportMailAccount _account;
        /// <summary>
        /// Использовать только msg для писем.
        /// </summary>
        private readonly bool _useMsg;
        /// <summary>
        /// Сервис заявок для вспомогательных методов при разборе писем.
        /// </summary>
        private readonly ITaskService _taskService;

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="context">Контекст данных.</param>
        /// <param name="connectionString">Строка для подключения к базе.</param>
        /// <param name="account">Аккаунт для считывания почтовых писем.</param>
        /// <param name="useMsg">Использовать только msg для писем.</param>
        public TaskEmailService(AlraNixDataContext context, string connectionString, ImportMailAccount account, bool useMsg, ITaskService taskService)
        {
            // The shared context is used by every public entry point. A SubmitChangesAsync call on
            // it commits whatever it tracks, including changes made by the caller. The account
            // supplies the defaults, flags and limits that the import paths read.
            _context = context;
            _connectionString = connectionString;
            _account = account;
            _useMsg = useMsg;
            _taskService = taskService;
        }

        /// <summary>
        /// Устанавливает текущий язык агента.
        /// </summary>
        /// <param name="lang">Язык текста.</param> 
        private void SetLanguage(string lang)
        {
            // Both the formatting culture and the resource culture are switched, and only for the
            // current thread. The code is lowercased first, so "RU" and "ru" both resolve to the
            // same specific culture, ru-RU.
            System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.CreateSpecificCulture(lang.ToLower());
            System.Threading.Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.CreateSpecificCulture(lang.ToLower());
        }

        /// <summary>
        /// Устанавливает язык агента по умолчанию или смотрит в настройку, что менялась.
        /// </summary>
        private void SetLanguage()
        {
            // When the DefaultLanguage setting row is missing, the code falls back to "ru". The
            // private CreateTask relies on this overload to restore the thread culture after a
            // resource lookup done in the creator's language.
            var dLang = _context.Settings.FirstOrDefault((s => s.Key == "DefaultLanguage"));
            var lang = dLang != null ? dLang.Value : "ru";
            SetLanguage(lang);
        }

        /// <summary>
        /// Определение языка пользователя.
        /// </summary>
        /// <param name="email">Письмо.</param>
        /// <param name="defaultLang">Текущий язык по умолчанию.</param>
        public async Task<string> GetLanguage(ElvetixMimeMessage email, string defaultLang)
        {
            // Only an active, non-archived user with a matching address counts here. A sender
            // unknown to the service gets the caller's language, or the configured default.
            var user = await GetUserByEmailSender(email.FromEmail);
            if (user == null)
            {
                // Callers in this class pass the current thread culture name, so the setting
                // lookup below runs only when null is passed.
                if (defaultLang != null)
                    return defaultLang;

                var dLang = await _context.Settings.FirstOrDefaultAsync(s => s.Key == "DefaultLanguage");
                return dLang != null ? dLang.Value : "ru";
            }
            // For a known sender, the language comes from the user record through
            // User.GetLanguage. The default is then ignored.
            return user.GetLanguage(_context);
        }

        /// <summary>
        /// Возвращает пользователя с заданным email или создает нового, если подключенный аккаунт допускает новых пользователей.
        /// </summary>
        /// <param name="account">Почтовый аккаунт.</param>
        /// <param name="email">Email пользователя.</param>
        public async Task<User> GetUserByEmailSender(ImportMailAccount account, string email)
        {
            var user = await _context.Users.FirstOrDefaultAsync(u => (u.Email != null) && (u.Email != "") && (u.Email.ToUpper() == email.ToUpper()) && (!u.IsArchive));
            // No user is created here. An unknown sender gets the account's DefaultUser only when
            // the account accepts unregistered senders and does not create users itself. Otherwise
            // the result is null, and ValidateUser later rejects it.
            return user ?? ((account.CreateFromUnregUsers && !account.CreateUser) ? account.DefaultUser : null);
        }

        /// <summary>
        /// Возвращает пользователя с заданным email или создает нового, если подключенный аккаунт допускает новых пользователей.
        /// </summary>
        /// <param name="email">Email пользователя.</param>
        public async Task<User> GetUserByEmailSender(string email)
        {
            // This is a plain lookup with no account fallback. AddComment and GetLanguage use it
            // to learn whether the sender is a real, active user.
            return await _context.Users.FirstOrDefaultAsync(u => (u.Email != null) && (u.Email != "") && (u.Email.ToUpper() == email.ToUpper()) && (!u.IsArchive));
        }

        /// <summary>
        /// Возвращает пользователя с заданным email или пользователя по умолчанию для текущего аккаунта.
        /// </summary>
        /// <param name="account">Почтовый аккаунт.</param>
        /// <param name="task">Заявка.</param>
        /// <param name="email">Email пользователя.</param>
        /// <returns>Пользователь с указанным email или пользователья по умолчанию.</returns>
        private async Task<User> GetUserByEmailSender(ImportMailAccount account, Task task, string email)
        {
            // Unlike the two-argument overload, this one falls back to account.DefaultUser
            // whatever the account flags are. The result is therefore null only when no default
            // user is configured.
            return await _context.Users.FirstOrDefaultAsync(u => (u.Email != null) && (u.Email != "") && (u.Email.ToUpper() == email.ToUpper()) && !u.IsArchive) ?? account.DefaultUser;
        }
        /// <summary>
        /// Проверяет возможность создания задачи/коментирования.
        /// </summary>
        /// <param name="user">Пользователь.</param>
        /// <param name="email">Email пользователя.</param>
        /// <param name="task">Задача для комментирования.</param>
        public async System.Threading.Tasks.Task ValidateUser(User user, string email, Task task)
        {
            // Rejects the message when no user could be resolved. Which text is thrown depends on
            // whether the address exists in the Users table at all.
            if ((user == null) && (!string.IsNullOrEmpty(email)))
            {
                // This query has no archive filter, while the lookups above skip archived users.
                // So this branch is reached when the address belongs only to archived accounts.
                if (await _context.Users.AnyAsync(x => x.Email.ToUpper() == email.ToUpper()))
                {
                    var text = "Заявку создать невозможно";
                    // The Russian text names the ticket only when a saved ticket (positive Id) was
                    // passed, that is, on the comment paths.
                    if ((task != null) && (task.Id > 0))
                        text = $"Комментарий к заявке #{task.Id} добавить невозможно";
                    throw new ImportMailException($"Пользователь на сервисе не найден. Пользователь по умолчанию не задан, пользователь по умолчанию для аккаунта {_account.Name} не определен. {text}.",
                        $@"The service user is not found. The default user is not specified, the default user account for {_account.Name} is not defined. Application can not be created.");
                }
                throw new ImportMailException($@"Пользователь с адресом {email} не найден, пользователь по умолчанию для аккаунта {_account.Name} не определен. Заявку создать невозможно.",
                    $"User with the address {email} not found, the user's default account {_account.Name} is not defined. Ticket can not be created.");
            }
            // Reached when the user is null and the email is null or empty, so the message shows
            // an empty address.
            if (user == null)
                throw new ImportMailException($@"Пользователь с адресом {email} не найден, пользователь по умолчанию для аккаунта {_account.Name} не определен. Заявку создать невозможно.", $"User with the address {email} not found, the user's default account {_account.Name} is not defined. Ticket can not be created.");
        }
        /// <summary>
        /// Получить исполнителей из поля CC входящего письма.
        /// </summary>
        /// <param name="service">Сервис</param>
        /// <param name="ccAddresses">Адреса из поля CC.</param>
        private int[] GetParticipantsByEmailCCAddresses(Service service, IEnumerable<string> ccAddresses)
        {
            // Null means there is no CC field to use. An empty array can still be returned when CC
            // addresses exist but none belong to a service member.
            if (ccAddresses == null || ccAddresses.Any() == false)
                return null;

            var addresses = ccAddresses.Select(ccAddress => ccAddress.Trim().ToLower()).ToList();

            // Only users linked to this service, with an email, and not archived or deleted on the
            // service, become participants. CreateTaskFromMail then saves them as observers.
            var executorIds = _context.ServiceUserSimplyViews
                .Where(u =>
                    u.ServiceId == service.Id
                    && !string.IsNullOrEmpty(u.User.Email)
                    && addresses.Contains(u.User.Email.Trim().ToLower())
                    && !u.IsArchive
                    && !u.IsDeleted)
                .Select(u => u.UserId)
                .ToArray();

            return executorIds;
        }

        /// <summary>
        /// Получить возможных исполнителей из поля TO входящего письма.
        /// </summary>
        /// <param name="accountAddress">Адрес почтового аккаунта.</param>
        /// <param name="email">ElvetixMimeMessage письмо.</param>
        /// <param name="service">Сервис</param>
        private int[] GetPossibleExecutorsFromMailTo(string accountAddress, ElvetixMimeMessage email, Service service)
        {
            var toAddresses = email.To.Where(cc => !cc.Address.ToLower().Contains(accountAddress.ToLower())).Select(cc => cc.Address).ToList();
            if (toAddresses.Any() == false)
                return null;

            // The address list is normalized to trimmed lowercase to match the normalized stored
            // emails in the query below.
            var addresses = toAddresses.Select(toad => toad.Trim().ToLower()).ToList();

            // Unlike the CC lookup, this query also requires the service role to be of the
            // Executor type. Addressed users who only hold other roles on the service are
            // therefore ignored.
            var executorIds = _context.ServiceUserSimplyViews
                .Where(u =>
                    u.ServiceId == service.Id
                    && u.Role.TypeId == (int)AlraNix.Domain.Enums.RoleType.Executor // 1 - исполнитель
                    && !string.IsNullOrEmpty(u.User.Email)
                    && addresses.Contains(u.User.Email.Trim().ToLower())
                    && !u.IsArchive
                    && !u.IsDeleted)
                .Select(u => u.UserId)
                .ToArray();

            return executorIds;
        }

        /// <summary>
        /// Создает пользователя по его Email.
        /// </summary>
        /// <param name="account">Почтовый аккаунт.</param>
        /// <param name="email">Email пользователя.</param>
        private async Task<User> CreateUserByEmail(ImportMailAccount account,
            ElvetixMimeMessage email)
        {
            // The result stays null when no company can be determined. Nothing is saved in that
            // case, and the caller's ValidateUser throws.
            User user = null;
            // The domain is the text after the first '@'. An address without '@' makes the index
            // throw, and both callers wrap that into an ImportMailException.
            var emailDomain = email.FromEmail.Split('@')[1];

            // Login uniqueness is on only when a UniqueLogin setting has the value TRUE in any
            // letter case.
            var uniqueLogin = await _context.Settings.AnyAsync(s => s.Key == "UniqueLogin" && s.Value.ToUpper() == "TRUE");
            // An existing user with this email is reused, and so is one with this login when
            // uniqueness is on. An archived match aborts creation with an ArgumentException
            // instead of creating a second account.
            var oldUser = await _context.Users.FirstOrDefaultAsync(u => u.Email == email.FromEmail || (uniqueLogin && u.Login == email.FromEmail));
            if (oldUser != null)
            {
                if (oldUser.IsArchive)
                    throw new ArgumentException(ResourceHelper.GeneralResource("User.IsArchiveDescription"));
                return oldUser;
            }
            // When login uniqueness is enforced, the address is refused if any account already
            // uses it as a login.
            if (uniqueLogin)
            {
                var oldUserTwo = await _context.Users.AnyAsync(u => u.Login == email.FromEmail);
                if (oldUserTwo)
                    throw new ArgumentException(ResourceHelper.GeneralResource("User.UniqueLogin"));
            }

            // The plain password is kept only in a local variable for the welcome notification
            // below. The stored user gets the value produced by RequestHelper.MD5Encode.
            var password = PasswordGenerator.Generate();

            // A company's Domain field may list several domains separated by commas.
            // SDF_SplitString splits it inside the query, and each part is compared trimmed and
            // uppercased against the sender's domain.
            var users = _context.Companies.Where(c => c.Domain != null && _context.SDF_SplitString(c.Domain, ',').Any(d => d.part.Trim().ToUpper() == emailDomain.Trim().ToUpper()));


            // Only the fields needed for the choice are loaded. Ordering is done in memory.
            var t = await users.Select(x => new { x.Id, x.Domain, x.ServiceDeskPath }).ToListAsync();
            // When several companies match, the one with the shortest Domain string wins, with
            // ties broken alphabetically. For example, for a sender at a.com, a company with
            // Domain "a.com" (5 characters) beats one with "a.com,b.com".
            var domain = t.
                OrderBy(c => c.Domain.Length).
                ThenBy(c => c.Domain).
                FirstOrDefault();

            int? companyId = null;
            var serviceDeskPath = string.Empty;
            // A matching company always wins. The account's own company is used only when no
            // company matched and the account has CreateUserByCompany set.
            if (t.Any())
            {
                if (domain != null)
                {
                    companyId = domain.Id;
                    serviceDeskPath = domain.ServiceDeskPath;
                }
            }
            else
            {
                if (account.CreateUserByCompany)
                {
                    companyId = account.Company.Id;
                    serviceDeskPath = account.Company.ServiceDeskPath;
                }
            }

            if (companyId.HasValue)
            {
                // When the DefaultDetectManagerRule setting is missing or not numeric, TryParse
                // leaves managerRule at 0.
                int.TryParse(await _context.Settings.Where(s => s.Key == "DefaultDetectManagerRule").Select(s => s.Value).FirstOrDefaultAsync(), out int managerRule);
                // The login and the email are both the sender address. RoleId falls back to 0 when
                // the account has no role configured.
                user = new User
                {
                    RoleId = account.RoleId.GetValueOrDefault(0),
                    CompanyId = companyId.Value,
                    Login = email.FromEmail,
                    Name = !string.IsNullOrEmpty(email.FromDisplayName) && !email.FromDisplayName.Contains("utf-8") ? email.FromDisplayName : email.FromEmail.Replace('@', '_'),
                    Password = RequestHelper.MD5Encode(password),
                    Email = email.FromEmail,
                    ServiceDeskPath = serviceDeskPath,
                    Comments = string.Format("Создан автоматически по Email от {0}\nCreated automaticaly by Email from {0}", DateTime.Now),
                    DetectManagerRule = managerRule
                };

                // The name is cut to 100 characters. The display name is used only when it is
                // present and does not contain "utf-8". Otherwise the address with '@' turned into
                // '_' is used, for example user_example.com.
                if (user.Name.Length > 100)
                    user.Name = user.Name.Substring(0, 100);

                // The user is saved at once, so that the notification built below and the later
                // lookups in the callers can see it with a real Id.
                _context.Users.Add(user);
                await _context.SubmitChangesAsync();
            }


            // The welcome mail is queued only for a newly created user. Reused users return
            // earlier, before this point.
            if (user != null && account.NotifyUser)
            {
                var letter = new AlraNix.Domain.Notifications.NotificationUserMail(_context, user, password);

                // A notification is queued only when the generated letter has a subject, a
                // recipient and a body. Otherwise the user exists, but no mail is produced.
                if (!string.IsNullOrEmpty(letter.Subject) &&
                    !string.IsNullOrEmpty(letter.Recipient) &&
                    !string.IsNullOrEmpty(letter.Body))
                {
                    // The mail is not sent here. It is stored as a Notification row with no sent
                    // date, which leaves delivery to whatever processes that table.
                    var notification = new Notification
                    {
                        Recipient = letter.Recipient,
                        Subject = letter.Subject,
                        Body = letter.Body,
                        DeadlineDate = null,
                        SentDate = null,
                        TaskId = null,
                        InsertDate = DateTime.Now,
                        ReactionDate = null
                    };

                    _context.Notifications.Add(notification);

                    await _context.SubmitChangesAsync();
                }
            }

            return user;
        }

        /// <summary>
        /// Получить задачу по теме письма.
        /// </summary>
        /// <param name="subject">Тема письма.</param>
        /// <returns>Задача с указанным ID. Если задача не существует - null.</returns>
        public async Task<Task> GetTaskByEmailSubject(TaskHelper.SelfSystemNumberTemplateChecker selfSystemNumberTemplateChecker, string subject)
        {
            // Parsing the subject is left to the checker. A null id short-circuits the query, so a
            // subject without a recognized number never reaches the database.
            var id = selfSystemNumberTemplateChecker.GetTaskId(subject);
            if (id == null)
                return null;
            return await _context.Tasks.FirstOrDefaultAsync(t => t.Id == id);
        }

        /// <summary>
        /// Получить номер из темы письма.
        /// </summary>
        /// <param name="subject">Тема письма.</param>
        /// <returns>Номер из темы письма. В случае отсутствия - null.</returns>
        [Obsolete("устарело, новая система", true)]
        private int? GetTaskIdFromMail(string subject, bool isFullMacros = false)
        {
            // Subjects with no '#' or '№' are rejected before any regex work.
            if (string.IsNullOrEmpty(subject) || (!subject.Contains('#') && !subject.Contains('№')))
                return null;

            // In short mode the first match looks like "#123". In full mode the pattern captures a
            // prefix and a number, so "#SD-45" gives group 1 = "SD" and group 2 = "45".
            var regex = isFullMacros ? new Regex(FullIdRegex) : new Regex(IdRegex);
            var match = regex.Matches(subject);

            if (!regex.IsMatch(subject))
                return null;

            var firstMatch = match[0];
            var groups = firstMatch.Groups;
            if (isFullMacros && groups.Count < 3)
                return null;
            if (!isFullMacros && groups.Count < 1)
                return null;

            int id;
            // In full mode the second captured group is parsed. Otherwise the marker characters
            // are stripped from the whole match, so "№77" becomes 77. Digits that overflow int
            // fail TryParse and yield null.
            var idParsed = int.TryParse(isFullMacros ? groups[2].Value : groups[0].Value.Replace("#", "").Replace("№", ""), out id);
            if (!idParsed)
                return null;

            return id;
        }

        /// <summary>
        /// Получить Id оценки из темы письма.
        /// </summary>
        /// <param name="subject">Тема письма.</param>
        /// <returns>Id оценки из темы письма. В случае отсутствия - null.</returns>
        public EvaluationSettings GetEvaluationInfoSetFromMail(string subject)
        {
            // Evaluation data is accepted only when the subject has both a ticket marker ('#' or
            // '№') and the "setEv:" marker.
            var setEvalInfo = @"setEv:";
            if (string.IsNullOrEmpty(subject)
                || !(subject.Contains('#') || subject.Contains('№'))
                || !subject.Contains(setEvalInfo))
                return null;

            // Everything after the first "setEv:" is taken as the encoded settings, including any
            // text that follows it.
            var endIndexSet = subject.IndexOf(setEvalInfo, StringComparison.InvariantCulture) + setEvalInfo.Length;
            var evaluateSettings = subject.Substring(endIndexSet);
            var userId = 0;
            var taskId = 0;
            var useEval = 0;
            var statusId = 0;
            var result = "";
            try
            {
                // The payload is URL-decoded, passed through FormatHelper.XorStrings, and then
                // split on '|'.
                evaluateSettings = FormatHelper.XorStrings(System.Net.WebUtility.UrlDecode(evaluateSettings), null);
                var settings = evaluateSettings.Split('|');

                // Fields are read from the end: the last is the user id, then the task id, then
                // the evaluation id. A fourth field from the end, when present, is the status id.
                // For example, "5|2|77|12" gives status 5, evaluation 2, task 77 and user 12. A
                // failed TryParse leaves 0.
                _ = int.TryParse(settings[settings.Length - 1], out userId);
                _ = int.TryParse(settings[settings.Length - 2], out taskId);
                _ = int.TryParse(settings[settings.Length - 3], out useEval);
                if (settings.Length > 3)
                    _ = int.TryParse(settings[settings.Length - 4], out statusId);
            }
            catch (Exception e)
            {
                // With fewer than three fields the indexing throws, and so does a failure in
                // decoding. The error is logged, ids that were not reached stay 0, and the message
                // is returned in ParseError instead of being rethrown.
                var descriptionRU = @$"{e} \n Входное значение: {evaluateSettings}";
                var descriptionEN = @$"{e} \n Input value: {evaluateSettings}";
                WriteToLogHelper.Log("Ошибка при выставлении оценки", "Error evaluating ticket", descriptionRU, descriptionEN);
                result = e.Message;
            }

            // A settings object is always returned once the markers are present. Callers must look
            // at ParseError and at zero ids to detect a bad payload.
            var evalSettings = new EvaluationSettings
            {
                UserId = userId,
                TaskId = taskId,
                EvaluateId = useEval,
                StatusId = statusId,
                ParseError = result
            };
            return evalSettings;
        }

        /// <summary>
        /// Присоединить файлы к заявке.
        /// </summary>
        /// <param name="dc">Контекст БД.</param>
        /// <param name="task">Задача.</param>
        /// <param name="user">Пользователь.</param>
        /// <param name="email">Письмо.</param>
        /// <param name="emailReader">Считыватель данных.</param>
        /// <param name="result">Результат выполнения.</param>
        /// <param name="updateColumns">Обновленные колонки.</param>
        /// <param name="notificationEvent">Событие на уведомление.</param>
        /// <param name="isReply">Это письмо-ответ.</param>
        private async System.Threading.Tasks.Task<(UpdatedColumns, NotificationEvent)> AddFilesToTask(AlraNixDataContext dc, Task task, User user, MimeMessage email,
            EmailReader emailReader, TaskStatus result, UpdatedColumns updateColumns, NotificationEvent notificationEvent, bool isReply = false)
        {
            // On a reply, the reader is asked for attachments with isReply set. How replies are
            // treated is decided inside EmailReader.
            var filedescriptions = await emailReader.GetEmailAttachments(email, isReply);

            if (filedescriptions != null && filedescriptions.Count > 0)
            {
                // These image extensions are matched as substrings of the lowercased file name.
                // Small images are dropped by the size check below, while other files are always
                // attached.
                var restrictedExt = new string[] { ".jpg", ".jpe", ".jpeg", ".png", ".gif", ".bmp" };
                // MinFileSize is in kilobytes. When it is null, the product is null, minSize
                // becomes 0 and no image is skipped. For example, MinFileSize 10 gives 10240
                // bytes, so a 5000-byte logo.png is not attached.
                var minSize = _account.MinFileSize * 1024 ?? 0;
                // All files taken from this one message share a single batch number.
                var batchNumber = TaskHelper.GetNextBatchNumber(dc, task);

                foreach (var file in filedescriptions)
                {
                    if (restrictedExt.Any(x => file.Name.ToLower().Contains(x)) && file.Data.Length < minSize)
                        continue;

                    // AddAttachment returns null when the user may not attach files. That file is
                    // skipped with a warning in the result, and the remaining files are still
                    // tried. When several fail, only the last failure's text is kept.
                    var taskFile = task.AddAttachment(file.Data, file.Name, user, batchNumber);
                    if (taskFile != null)
                    {
                        task.AddTaskFile(taskFile);
                        updateColumns |= UpdatedColumns.FileListChanged;
                        notificationEvent |= NotificationEvent.TaskChanged;
                    }
                    else
                    {
                        result.ErrorRu = $"Невозможно присоединить файл {file.Name} к заявке {task.Id}. Отсутствуют права у пользователя {user.Name}.";
                        result.ErrorEn = $"Can not attach a file to {file.Name} ticket {task.Id}. User {user.Name} doesn't have permission.";
                        result.EventLogType = EventLogType.Warning;
                    }
                }

                // The task's file cache is refreshed once, after the loop, even when every file
                // was skipped.
                TaskCacheHelper.CacheFiles(task, dc);
            }
            // The flags are passed in by value, because async methods cannot take ref parameters.
            // Callers must assign the returned tuple back, or the file changes will not reach the
            // notifications.
            return (updateColumns, notificationEvent);
        }

        /// <summary>
        /// Сохранить координаторов на заявке при создании.
        /// </summary>
        /// <param name="dc">Контекст БД.</param>
        /// <param name="task">Заявка.</param>
        /// <param name="workflowId">Id БП.</param>
        /// <param name="notificationEvent">Событие на уведомление.</param>
        private void SaveDefaultCoordinatorsOnTask(AlraNixDataContext dc, Task task, int workflowId, ref NotificationEvent notificationEvent)
        {
            // Coordinators are set up only when the initial status is a concurrence (approval)
            // status.
            if (task.Status.IsConcurrence)
            {
                var conMatrixes = _taskService.GetWorkflowStatusMatrixesForCoordination(dc, task.StatusId, workflowId);
                if (conMatrixes != null)
                {
                    // For each coordination matrix, a list of possible coordinator ids is built
                    // for the matrix's source status.
                    var statusCoordinators = conMatrixes.Select(m => new StatusCoordinator
                    {
                        StatusId = m.FromStatus.Id,
                        CoordinatorIds = _taskService
                       .GetPossibleCoordinators(dc, task, null, m.FromStatus.Id, workflowId).Select(c => c.Id).ToArray()
                    }).ToArray();

                    CoordinationList nc = null;
                    // The matrices are walked in reverse, and each list's NextCoordinationList
                    // points to the list built just before it. The result is a chain in the
                    // original order. For example, with matrices A, B and C where only A and C
                    // have coordinators, C is built first, then A with next = C, and the active
                    // list becomes A → C.
                    foreach (var statusCoordinator in statusCoordinators.Reverse())
                    {
                        if (statusCoordinator.CoordinatorIds.Length > 0)
                        {
                            var cl = new CoordinationList
                            {
                                InitiatorId = task.Creator.Id,
                                Created = DateTime.Now,
                                NextCoordinationList = nc,
                                IsOrderRequired = statusCoordinator.IsConcurrenceOrderRequired,
                                Changed = DateTime.Now
                            };
                            var clist = cl;
                            // Coordinator users are loaded from the same context, and each
                            // Coordinator is linked back to its list and user.
                            clist.Coordinators.AddRange(dc.Users.Where(u => statusCoordinator.CoordinatorIds.Contains(u.Id)).ToArray().Select(c =>
                            new Coordinator()
                            {
                                CoordinationList = clist,
                                User = c,
                                UserId = c.Id
                            }));

                            nc = cl;
                        }
                    }

                    // When no matrix produced coordinators, nc is still null. The active list is
                    // then cleared, yet the CoordinatorsChanged flag is still raised.
                    task.ActiveCoordinationList = nc;
                    notificationEvent |= NotificationEvent.CoordinatorsChanged;
                    TaskCacheHelper.CacheCoordinators(task);
                }
            }
        }

        /// <summary>
        /// Сохранить исполнителей на заявке при создании.
        /// </summary>
        /// <param name="dc">Контекст БД.</param>
        /// <param name="task">Заявка.</param>
        /// <param name="categoriesIds">Id категорий.</param>
        /// <param name="email">Письмо.</param>
        /// <param name="notificationEvent">Событие на уведомление.</param>
        private void SaveExecutorsWhenTaskCreate(AlraNixDataContext dc, Task task, int[] categoriesIds, ElvetixMimeMessage email, ref NotificationEvent notificationEvent)
        {
            int[] executorIds = null;
            // The default executors come from the auto-assign rules for the service and the chosen
            // categories, computed before any address from the To field is considered.
            var defaultExecutors = new TaskAutoAssignService().GetDefaultExecutorIdsOnCreateTask(task.ServiceId, dc, categoriesIds);
            // OneExecutorOnTicket is read per task type and limits the final set to a single
            // executor.
            var oneExecutorOnTask = SettingsHelper.GetCurrentBoolSetting(dc, "OneExecutorOnTicket", task.TaskType);

            // Addresses from the To field are used only when the account enables it. The account's
            // own address is excluded inside GetPossibleExecutorsFromMailTo.
            if (_account.IsSetExecutorsFromToField)
            {
                executorIds = GetPossibleExecutorsFromMailTo(_account.Account, email, task.Service);
            }

            if (executorIds != null || defaultExecutors != null)
            {
                // In single-executor mode, the first user from the To field takes priority over
                // the first default. For example, with To giving [4, 9] and defaults [9, 2],
                // executor 4 is used. When both are empty, executorIds becomes null and nothing is
                // saved.
                if (oneExecutorOnTask)
                {
                    int? firstExecutorId = null;
                    if (executorIds != null && executorIds.Length > 0)
                        firstExecutorId = executorIds.First();
                    else if (defaultExecutors != null && defaultExecutors.Length > 0)
                        firstExecutorId = defaultExecutors.First();

                    executorIds = firstExecutorId != null ? new int[] { firstExecutorId.Value } : null;
                }
                else
                {
                    // Without the single-executor limit, the two sources are merged without
                    // duplicates. With [4, 9] and [9, 2] the result is [4, 9, 2].
                    if (executorIds == null)
                        executorIds = defaultExecutors;
                    else
                        if (defaultExecutors != null)
                            executorIds = executorIds.Union(defaultExecutors).Distinct().ToArray();
                }
            }

            var added = task.TaskExecutors.ToList();
            if (executorIds != null)
            {
                // Zero ids are filtered out before UpdateEntitySet syncs the executor rows by
                // UserId. The follow-up below runs only when the set actually changed.
                if (task.TaskExecutors.UpdateEntitySet("UserId", executorIds.Where(e => e != 0).ToArray(), dc))
                {
                    notificationEvent |= NotificationEvent.ExecutorsChanged;

                    // Newly added executor rows carry only a UserId. Their User navigations are
                    // loaded in one query so that the executor cache and the notifications can
                    // read names.
                    var appendedExecutorIds = task.TaskExecutors.Where(x => x.User == null).Select(te => te.UserId).ToArray();
                    var users = dc.Users.Where(u => appendedExecutorIds.Contains(u.Id)).ToList();

                    foreach (var taskExecutor in task.TaskExecutors.Where(x => x.User == null))
                        taskExecutor.User = users.First(x => x.Id == taskExecutor.UserId);

                    TaskCacheHelper.CacheExecutors(task, dc);
                }
            }

        }

        /// <summary>
        /// Создать заявку из письма.
        /// </summary>
        /// <param name="service">Сервис.</param>
        /// <param name="type">Тип заявки.</param>
        /// <param name="creator">Создатель.</param>
        /// <param name="status">Начальный статус.</param>
        /// <param name="priority">Приоритет.</param>
        /// <param name="name">Имя заявки.</param>
        /// <param name="emailReader">Считыватель данных</param>
        /// <param name="email">Письмо.</param>
        /// <param name="result">Результат выполнения.</param>
        /// <param name="updatedColumns">Обновленные колонки.</param>
        /// <param name="notificationEvent">Событие на уведомление.</param>
        /// <param name="dc">Контекст БД.</param>
        private async System.Threading.Tasks.Task<Tuple<Task, UpdatedColumns, NotificationEvent>> CreateTaskFromMail(
            Service service,
            TaskType type,
            User creator,
            Status status,
            Priority priority,
            string name,
            IEnumerable<Category> categories,
            EmailReader emailReader,
            ElvetixMimeMessage email,
            TaskStatus result,
            UpdatedColumns updatedColumns,
            NotificationEvent notificationEvent,
            AlraNixDataContext dc,
            bool isCreateFromReply = false)
        {
            // A change-tracking proxy is created before validation but attached only after the
            // checks pass. A rejected message therefore leaves nothing in the context.
            var task = dc.Tasks.CreateProxy();

            // Each failed check throws a ModelException with a code. GetRuleAndCreateTask and
            // AddComment turn these codes into readable bilingual errors through
            // ModelExceptionCatching.
            if (service == null)
                throw new ModelException("BM_SERVICE_REQUIRED");

            if (creator == null)
                throw new ModelException("BM_CREATOR_REQUIRED");

            if (service.IsArchive)
                throw new ModelException("BM_ARCHIVE_SERVICE");

            var serviceUser = await dc.ServiceUserSimplyViews.FirstOrDefaultAsync(x => x.ServiceId == service.Id && x.UserId == creator.Id);
            // The creator's role on this service takes precedence over the user's global role. The
            // global role is used only when the user has no service link.
            var creatorRole = (serviceUser?.Role) ?? creator.Role;

            if (!creatorRole.HasPermission(dc, "createtask"))
                throw new ModelException("BM_CREATE_DENIED");

            if (type == null)
                throw new ModelException("BM_TYPE_UNDEFINED");

            // The check passes when any task type on the service is open to all roles (no workflow
            // roles) or lists the creator's role.
            if (!service.ServiceTaskTypes.Any(stt => stt.ServiceTaskTypeWorkflowRoles.Count == 0 || stt.ServiceTaskTypeWorkflowRoles.Any(r => r.WorkflowRole.RoleId == creatorRole.Id)))
                throw new ModelException("BM_CANT_CREATE_TASK_OF_THIS_TYPE");

            // Categories from the rule or from the closed ticket win. Otherwise the service's
            // default categories are used, and when there are none the ticket is created with null
            // categories.
            int[] categoriesIds = null;
            if (categories != null && categories.Any())
            {
                categoriesIds = categories.Select(x => x.Id).ToArray();
            }
            else
            {
                var defaultServiceCategoryIds = await dc.ServiceCategories
                .Where(x => x.ServiceId == service.Id && x.IsDefault)
                .Select(x => x.CategoryId)
                .ToArrayAsync();

                if (defaultServiceCategoryIds.Length > 0)
                    categoriesIds = defaultServiceCategoryIds;
            }

            dc.Tasks.Attach(task);
            var dateNow = DateTime.Now;
            task.CreateByAgent = true;
            task.IsFromMail = true;
            task.Hours = null;
            task.Price = null;
            task.Service = service;
            task.ServiceId = service.Id;
            // A missing status is stored as id 0. The workflow check below then rejects it with
            // BM_NO_RULE_STATUS_IN_WORKFLOW.
            task.StatusId = status != null ? status.Id : 0;
            task.Status = status;
            task.Priority = priority;
            task.PriorityId = priority.Id;
            task.Issuer = creator;
            task.Creator = creator;
            task.Editor = creator;
            task.Created = dateNow;
            task.Changed = dateNow;
            task.Name = name;
            // The description is built from the message body in the sender's language, or in the
            // current thread culture when the sender is not a known user.
            var localDescription = await emailReader.GetBodyFromEmail(email, isCreateFromReply, await GetLanguage(email, System.Threading.Thread.CurrentThread.CurrentCulture.Name));
            task.Description = localDescription;
            task.TaskType = type;
            task.TypeId = type.Id;

            // Categories are saved before GetWorkflow is called on the task.
            _taskService.SaveCategories(dc, task, categoriesIds, ref updatedColumns, ref notificationEvent);

            var workflow = task.GetWorkflow(dc);

            // The creator's role must have an entry transition (no source status) in the workflow.
            // The start status must also belong to that workflow.
            if (!await dc.WorkflowStatusMatrixes.AnyAsync(ws => ws.WorkflowId == workflow.Id && ws.RoleId == creatorRole.Id && ws.FromStatusId == null))
                throw new ModelException("BM_CANT_CREATE_IN_THIS_STATUS");

            if (!await dc.WorkflowStatus.AnyAsync(ws => ws.WorkflowId == workflow.Id && ws.StatusId == task.StatusId))
                throw new ModelException("BM_NO_RULE_STATUS_IN_WORKFLOW");

            // Executors come before the executor group and the observers. The group's observers
            // are read right after the group is saved.
            SaveExecutorsWhenTaskCreate(dc, task, categoriesIds, email, ref notificationEvent);

            _taskService.SaveExecutorGroupOnCreateTask(dc, task, categoriesIds, ref notificationEvent);

            var executorGroup = task.ExecutorGroup != null ?
                task.ExecutorGroup.ExecutorGroupObservers.Select(ego => ego.UserId).ToArray() : new int[] { };

            // The CC list feeds participants. Null means there is no CC field, and then only the
            // default observers and the group observers are used.
            int[] participantIds = GetParticipantsByEmailCCAddresses(service, emailReader.GetCCAddresses(email));

            var observerIds = new TaskAutoAssignService().GetDefaultObserverIdsOnCreateTask(service.Id, dc, creator.Company.Id, categoriesIds);

            // The three observer sources are merged without duplicates. For example, CC [3],
            // defaults [3, 5] and group [7] give [3, 5, 7]. When the result is empty, no observers
            // are saved.
            var participants = participantIds != null ?
                participantIds.Concat(observerIds).Concat(executorGroup).Distinct().ToArray() :
                observerIds.Concat(executorGroup).Distinct().ToArray();

            if (participants.Length > 0)
                _taskService.SaveObservers(dc, task, participants, ref notificationEvent);

            // Coordinators are set up after the workflow is known, since the coordination matrices
            // are looked up by workflow id.
            SaveDefaultCoordinatorsOnTask(dc, task, workflow.Id, ref notificationEvent);

            if (type != null)
                task.SetDefaultFieldsDataOnCreate(dc);

            // Deadlines and reaction times are computed only after the service, type, categories
            // and priority are set, because the service level is taken from the task.
            var serviceLevel = task.GetServiceLevel(dc);
            task.Deadline = task.GetDeadlineByPriority(serviceLevel);
            task.ReactionDate = task.GetReactionDateByPriority(serviceLevel);
            task.ReactionTime = _taskService.CalculateReactionTime(task, task.Service.Schedule);
            task.ResolutionTime = _taskService.CalculateResolutionTime(task, task.Service.Schedule);

            // A ticket created directly in a fixed or final status counts as handled at once. Both
            // facts are set to now, with zero durations, and it is marked closed only when the
            // status is final.
            if (status != null)
            {
                if (status.IsFixed || status.IsFinal)
                {
                    task.ReactionOverdue = false;
                    task.ResolutionOverdue = false;
                    task.ResolutionDateFact = dateNow;
                    task.ReactionDateFact = dateNow;
                    task.ResolutionTimeFact = 0;
                    task.ReactionTimeFact = 0;
                    task.ClientReactionTimeFact = 0;
                    if (status.IsFinal)
                        task.Closed = dateNow;
                }
            }

            (updatedColumns, notificationEvent) = await AddFilesToTask(dc, task, creator, email, emailReader, result, updatedColumns, notificationEvent);

            // A missing service level is passed as id 0.
            task.SetWorkflowAndServiceLevelChanged(dc, workflow.Id, serviceLevel != null ? serviceLevel.Id : 0);

            return new Tuple<Task, UpdatedColumns, NotificationEvent>(task, updatedColumns, notificationEvent);
        }

        /// <summary>
        /// Добавить комментарий к заявке и присоединить к ней файлы.
        /// </summary>
        /// <param name="task">Заявка.</param>
        /// <param name="importMail">Импортированное письмо.</param>
        /// <param name="emailReader">Считыватель данных.</param>
        /// <param name="email">Письмо.</param>
        public async System.Threading.Tasks.Task<TaskStatus> AddComment(Task task, ImportMail importMail, EmailReader emailReader, ElvetixMimeMessage email, TaskHelper.ExternalSystemNumberTemplateChecker externalSystemNumberTemplateChecker)
        {
            // The returned result collects non-fatal warnings such as attachment failures. Fatal
            // problems are thrown as ImportMailException instead.
            TaskStatus result = new();

            // A new user is created only when the sender is unknown and the account allows it. Any
            // creation error is rethrown as an ImportMailException carrying the original exception
            // text.
            var user = await GetUserByEmailSender(email.FromEmail);
            if (user == null && _account.CreateUser)
                try
                {
                    user = await CreateUserByEmail(_account, email);
                }
                catch (Exception eCreate)
                {
                    throw new ImportMailException($"Невозможно создать пользователя. Ошибка {eCreate}", $"Can't create user. Error {eCreate}");
                }
            // The sender is looked up again, this time with the account's default user as a
            // fallback. This picks up a user just created above, or maps an unknown sender to the
            // default user.
            user = await GetUserByEmailSender(_account, task, email.FromEmail);
            await ValidateUser(user, email.FromEmail, task);

            // The role used for permissions is the sender's role on the ticket's service, matched
            // by email. The user's global role is used when there is no active service link.
            var userRole = await _context.ServiceUserSimplyViews
                .Where(u => task.Service.Id == u.ServiceId && (u.User != null) && (!string.IsNullOrEmpty(u.User.Email))
                && (u.User.Email.ToUpper() == email.FromEmail.ToUpper()) && (!u.IsDeleted) && (!u.User.IsArchive))
                .Select(s => s.Role).FirstOrDefaultAsync() ?? user.Role;

            var userPermissionAliases = await _context.RolePermissions.Where(x => x.RoleId == userRole.Id).Select(x => x.Permission.Alias.ToLower()).ToArrayAsync();

            // Проверяем наличие доступа пользователя к заявке
            if (!_taskService.CanView(_context, task.Id, user, userPermissionAliases, false))
            {
                // When the sender cannot view the ticket, the comment is not added. A new ticket
                // is created that refers to this one, with service, priority and type copied from
                // it.
                var service = await _context.Services.FirstOrDefaultAsync(s => s.Id == task.ServiceId);
                var priority = await _context.Priorities.FirstOrDefaultAsync(p => p.Id == task.PriorityId);
                var taskType = await _context.TaskTypes.FirstOrDefaultAsync(tt => tt.Id == task.TypeId);
                // Categories of the original ticket are kept only if they still belong to the
                // service. The id 0 stands in when the service is missing.
                var scategoryIds = (service == null ? new[] { 0 } : service.GetCategories(_context).Select(c => c.Id));

                var categories = await _context.TaskCategories.Where(c => c.TaskId == task.Id && scategoryIds.Contains(c.CategoryId))
                                        .Select(s => s.Category).ToListAsync();

                var assetIds = new int[] { };
                assetIds = await _context.TaskAssets.Where(c => c.TaskId == task.Id && (!c.Asset.IsArchive)).Select(s => s.AssetId).ToArrayAsync();

                string[] userFunctionalRoles = FunctionalRoleHelper.GetUserRoleNames(_context, task, user).ToArray();
                // The first workflow matching the service, type, assets and categories decides the
                // start status for the new ticket.
                var worklow = WorkflowRule.GetWorkflowsWithAssetIds(_context, service.Id, taskType.Id, assetIds, categories.Select(s => s.Id).ToArray()).First();

                // The start status must be an initial status reachable at creation (no source
                // status) through a manual, non-concurrence transition for the user's role or one
                // of their functional roles on the ticket.
                var status = await _context.WorkflowStatusMatrixes
                    .Where(wsm => wsm.WorkflowId == worklow.Id && wsm.AutoTransitionType == null && wsm.IsConcurrence == false && wsm.FromStatusId == null && (wsm.RoleId == userRole.Id || (wsm.FunctionalRoleClassName != null && userFunctionalRoles.Contains(wsm.FunctionalRoleClassName))))
                    .Where(s => s.ToStatus.IsInitial)
                    .Select(s => s.ToStatus)
                    .FirstOrDefaultAsync();

                // When no such transition exists, the original ticket's current status is used as
                // the start status.
                if (status == null)
                {
                    status = await _context.Status.FirstOrDefaultAsync(s => s.Id == task.StatusId);
                }

                try
                {
                    await ValidateUser(user, email.FromEmail, task);
                    task.DateComment = DateTime.Now;
                    task.UserComment = user?.Name;
                    // The private CreateTask saves through the shared context, marks the
                    // ImportMail row and links the new ticket to the original through
                    // closedTaskId.
                    await CreateTask(importMail, emailReader, email, user, service, priority, result, _context, status, taskType, externalSystemNumberTemplateChecker, closedTaskId: task.Id, isCreateFromReply: true);
                    await _context.SubmitChangesAsync();
                }
                catch (ModelException e)
                {
                    // ModelExceptionCatching always throws. The return below is therefore reached
                    // only when the new ticket was created.
                    ModelExceptionCatching(e, user, service, taskType, _account);
                }
                return result;
            }

            // An external system number found in the subject is appended to the ticket name only
            // when the name does not already contain one. This keeps repeated replies from
            // stacking numbers.
            var descriptionSystemNumber = externalSystemNumberTemplateChecker.Check(email.Subject);
            if ((!string.IsNullOrEmpty(descriptionSystemNumber)) && (string.IsNullOrEmpty(externalSystemNumberTemplateChecker.Check(task.Name))))
                task.Name += " " + descriptionSystemNumber;

            // The body is read as a reply, and that text becomes both the task comment and the
            // lifetime entry.
            var comment = await emailReader.GetBodyFromEmail(email, true);

            ChangesForLifetime changesForLifetime = 0;
            NotificationEvent notificationEvent = 0;
            UpdatedColumns updatedColumns = 0;

            // task.Files is read before attachments are added and passed to AddLifetime as the
            // previous file list.
            var oldFiles = task.Files;
            // NewComments is always raised on this path. File and status changes add their own
            // flags.
            notificationEvent |= NotificationEvent.NewComments;
            (updatedColumns, notificationEvent) = await AddFilesToTask(_context, task, user, email, emailReader, result, updatedColumns, notificationEvent, true);
            task.EditorId = user.Id;
            task.Editor = user;
            task.Changed = DateTime.Now;
            task.Comment = comment;

            // Every other user's visit record for this ticket is flagged as having new comments.
            // The commenter's own record is left unchanged.
            foreach (var visitedTask in _context.VisitedTasks.Where(x => x.TaskId == task.Id && x.UserId != user.Id))
                visitedTask.NewComments = true;

            var conflictExceptions = new List<string>();
            var oldStatus = task.Status;

            var oldEvalId = task.Evaluation?.Id;
            // oldStatus and oldEvalId are captured first, so the comparisons below can detect what
            // the "||" markers in the subject changed.
            await SetStatuIdAndEvaluationIdFromSubject(_context, task, user, email.Subject);
            IAlraNixIdentity identity = new AlraNixIdentity()
            {
                Id = user.Id,
            };

            if (oldStatus.Id != task.StatusId)
            {
                notificationEvent |= NotificationEvent.StatusChanged;
                // After a status change from the subject, the configured view for the new status
                // may change the executor group, observers and executors. Only entries with
                // positive ids are applied.
                var updateTaskView = _taskService.GetUpdateTaskViewOnStatusChange(task.ServiceId, task.Status.Id, task.CreatorId, task.TypeId, identity, _context);
                if (updateTaskView?.ExecutorGroup?.Id > 0)
                {
                    if (task.ExecutorGroupId != updateTaskView.ExecutorGroup.Id)
                    {
                        notificationEvent |= NotificationEvent.ExecutorGroupChanged;
                        task.ExecutorGroupId = updateTaskView.ExecutorGroup.Id;
                    }
                }
                if (updateTaskView?.Observers != null)
                {
                    if (updateTaskView.Observers.Any(s => s.Id > 0))
                    {
                        _taskService.SaveObservers(_context, task, updateTaskView.Observers.Where(s => s.Id > 0).Select(s => s.Id).ToArray(), ref notificationEvent);
                    }
                }

                if (updateTaskView?.Executors != null)
                {
                    if (updateTaskView.Executors.Any(s => s.Id > 0))
                    {
                        _taskService.SaveExecutors(_context, task, updateTaskView.Executors.Where(s => s.Id > 0).Select(s => s.Id).ToArray(), ref notificationEvent);
                    }
                }
            }
            // A changed evaluation adds TaskEvaluated, including when the evaluation is cleared to
            // null by an unknown id in the subject.
            if (oldEvalId != task.EvaluationId)
            {
                notificationEvent |= NotificationEvent.TaskEvaluated;
            }
            // The lifetime entry records the old status, the comment and the previous files. It
            // can add to both changesForLifetime and notificationEvent.
            _taskService.AddLifetime(_context, task, oldStatus, identity, comment, false, ref changesForLifetime, ref notificationEvent, true, oldFiles);

            task.DateComment = DateTime.Now;
            task.UserComment = user?.Name;

            try
            {
                // Changes are detected explicitly before the forced save. Conflict messages
                // returned by ForcedSubmitChangesAsync are collected instead of thrown, and logged
                // at the end.
                _context.DetectChanges(task);
                conflictExceptions.AddRange(await _context.ForcedSubmitChangesAsync());
                // The ImportMail row is marked in a separate context, so this update commits on
                // its own. It records the ticket id and status 18.
                using (var dc2 = new AlraNixDataContext(_connectionString))
                {
                    var coreMail = dc2.ImportMails.First(m => m.Id == importMail.Id);

                    coreMail.Processed = true;
                    coreMail.Status = 18;
                    coreMail.TaskId = task.Id;

                    await dc2.SubmitChangesAsync();
                }
            }
            catch (Npgsql.NpgsqlException sqlException)
            {
                // On a database timeout the ImportMail row is set back to unprocessed with status
                // 7, and the exception is rethrown, so the message can be handled again later.
                // Other database errors are rethrown without resetting the row.
                if (sqlException.InnerException is TimeoutException)
                {
                    using (var dc2 = new AlraNixDataContext(_connectionString))
                    {
                        var coreMail = dc2.ImportMails.First(m => m.Id == importMail.Id);

                        coreMail.Processed = false;
                        coreMail.Status = 7;

                        await dc2.SubmitChangesAsync();
                    }
                }
                throw;
            }

            // Notifications are processed only after the ticket was saved. The accumulated flags
            // tell ProcessNotifications what changed. The second forced save stores whatever
            // ProcessNotifications added.
            task.ChangesObserver.NotificationEvent = notificationEvent;
            task.ChangesObserver.UpdatedColumns = updatedColumns;

            task.ProcessNotifications(false, _context, comment);
            conflictExceptions.AddRange(await _context.ForcedSubmitChangesAsync());

            // Conflicts from either save are written as one error log entry through a separate
            // context. The method still returns normally.
            if (conflictExceptions.Any())
            {
                var exceptionMessageRU = string.Join(Environment.NewLine, conflictExceptions);
                var exceptionMessageEN = string.Join(Environment.NewLine, conflictExceptions);

                Log($"Ошибка при импорте писем для заявки №{task.Id}",
                    $"Error importing emails for task #{task.Id}",
                    exceptionMessageRU,
                    exceptionMessageEN,
                    EventLogType.Error);
            }

            return result;
        }

        /// <summary>
        /// Добавляет комментарий к заявке и закрывает ее.
        /// </summary>
        /// <param name="task">Заявка.</param>
        /// <param name="importMail">Импортированное письмо.</param>
        /// <param name="evaluationSettings">Параметры оценки.</param>
        public async System.Threading.Tasks.Task<TaskStatus> SetEvaluationAndCloseTicket(Task task, ImportMail importMail, EvaluationSettings evaluationSettings)
        {
            TaskStatus result = new();
            NotificationEvent notificationEvent = 0;
            ChangesForLifetime changesForLifetime = 0;
            // The user comes from the decoded subject payload, not from the sender's address. An
            // unknown id aborts the operation.
            var user = await _context.Users.FirstOrDefaultAsync(u => u.Id == evaluationSettings.UserId);
            if (user == null)
            {
                var reasonEN = $"User id {evaluationSettings.UserId} not found. Ticket can not be evaluated.";
                var reasonRU = $"Пользователь с id {evaluationSettings.UserId} не найден. Добавить оценку невозможно.";
                throw new ImportMailException(reasonRU, reasonEN);
            }

            var oldStatus = task.Status;
            var oldEvalId = task.Evaluation?.Id;
            // A status id of 0 (absent or unparsed) keeps the current status. A positive id
            // replaces it, with no check of workflow transitions.
            task.Status = evaluationSettings.StatusId > 0 ? await _context.Status.FirstOrDefaultAsync(e => e.Id == evaluationSettings.StatusId) : task.Status;
            task.Editor = user;

            // The evaluation must exist. Otherwise the method throws before anything is saved by
            // this method.
            var evaluation = await _context.Evaluations.FirstOrDefaultAsync(e => e.Id == evaluationSettings.EvaluateId);
            if (evaluation == null)
            {
                var reasonEN = $"Evaluation id {evaluationSettings.EvaluateId} not found. Ticket can not be evaluated.";
                var reasonRU = $"Оценка с id {evaluationSettings.EvaluateId} не найдена. Добавить оценку невозможно.";
                throw new ImportMailException(reasonRU, reasonEN);
            }
            task.Evaluation = evaluation;

            if (oldStatus.Id != task.StatusId)
            {
                notificationEvent |= NotificationEvent.StatusChanged;
            }
            if (oldEvalId != task.EvaluationId)
            {
                notificationEvent |= NotificationEvent.TaskEvaluated;
            }
            var conflictExceptions = new List<string>();
            // The lifetime entry has an empty comment and no previous file list.
            _taskService.AddLifetime(_context, task, oldStatus, new AlraNixIdentity() { Id = user.Id }, "", false, ref changesForLifetime, ref notificationEvent, true, null);

            _context.DetectChanges(task);
            conflictExceptions.AddRange(await _context.ForcedSubmitChangesAsync());
            // The ImportMail row is marked processed with status 19 in its own context, before
            // notifications are processed.
            using (var dc = new AlraNixDataContext(_connectionString))
            {
                var coreMail = await dc.ImportMails.FirstOrDefaultAsync(m => m.Id == importMail.Id);

                coreMail.Processed = true;
                coreMail.Status = 19;
                coreMail.TaskId = task.Id;

                await dc.SubmitChangesAsync();
            }
            // Unlike AddComment, only the notification flags are handed over. UpdatedColumns is
            // not set on this path.
            task.ChangesObserver.NotificationEvent = notificationEvent;
            task.ProcessNotifications(false, _context, "");
            conflictExceptions.AddRange(await _context.ForcedSubmitChangesAsync());

            if (conflictExceptions.Any())
            {
                var exceptionMessageRU = string.Join(Environment.NewLine, conflictExceptions);
                var exceptionMessageEN = string.Join(Environment.NewLine, conflictExceptions);

                Log($"Ошибка при импорте писем заявка №{task.Id}",
                    $"Error importing emails task #{task.Id}",
                    exceptionMessageRU,
                    exceptionMessageEN,
                    EventLogType.Error);
            }

            return result;
        }

        /// <summary>
        /// Выставляет статус и оценку заявки по теме письма.
        /// </summary>
        /// <param name="dc">Контекст БД.</param>
        /// <param name="task">Заявка.</param>
        /// <param name="user">Пользователь.</param>
        /// <param name="subject">Тема письма.</param>
        private async System.Threading.Tasks.Task SetStatuIdAndEvaluationIdFromSubject(AlraNixDataContext dc, Task task, User user, string subject)
        {
            // The subject is split on "||". The second part may carry a status id and the third an
            // evaluation id. For example, "Re: #15 Printer || 4 || 2" requests status 4 and
            // evaluation 2.
            var subjectParts = subject.Split(new string[] { "||" }, StringSplitOptions.None);
            if (subjectParts.Length < 2)
                return;

            // The first run of digits in the part is used. When the part has no digits, Value is
            // empty, TryParse fails and the status is left unchanged.
            var possibleStatusId = System.Text.RegularExpressions.Regex.Match(subjectParts[1], @"\d+").Value;
            var oldStatus = task.Status;

            int statusId;
            var parsingStatusResult = int.TryParse(possibleStatusId, out statusId);

            if (parsingStatusResult)
            {
                // The requested status is applied only when it is among the manual transitions the
                // user may make from the current status. Other ids are silently ignored.
                var taskPossibleStatuses = GetPossibleStatuses(dc, task, oldStatus.Id, user);
                if (taskPossibleStatuses.Statuses != null && taskPossibleStatuses.Statuses.Any(s => s.Id == statusId))
                {
                    task.Status = await dc.Status.FirstOrDefaultAsync(e => e.Id == statusId);
                    // Entering a fixed or final status for the first time records the resolution
                    // fact, which also sets the reaction fact. Any other case records only the
                    // reaction fact.
                    if ((task.Status.IsFinal || task.Status.IsFixed) && task.ResolutionDateFact == null)
                        SetResolutionDateFact(task);
                    else
                        SetReactionDateFact(task, DateTime.Now);

                    // Deadlines and reaction and resolution durations are recalculated only when
                    // the status really changed. The reset settings are read per task type.
                    if (task.Status.Id != oldStatus.Id)
                    {
                        task.CheckReactionResolutionOverdue();

                        var serviceLevelDefinitionRule = await dc.Settings.SingleOrDefaultAsync(m => m.Key == "ServiceLevelDefinitionRule");

                        var resetReactionResolution = SettingsHelper.GetCurrentBoolSetting(dc, "ResetReactionResolutionOnInitialStatus", task.TypeId, task.TaskType);
                        var serviceLevelChangingResetSetting = SettingsHelper.GetCurrentIntSetting(dc, "ResetReactionResolutionOnServiceChange", task.TypeId, task.TaskType);

                        var serviceLevel = task.GetServiceLevel(dc, serviceLevelDefinitionRule);

                        _taskService.SetDeadlineAndReactionDuration(dc, task, serviceLevel, true, false, false, false, false, resetReactionResolution, serviceLevelChangingResetSetting, oldStatus, false);
                    }
                }
            }

            // Without a third part the evaluation is left as it was.
            if (subjectParts.Length < 3)
                return;

            var possibleEvalId = System.Text.RegularExpressions.Regex.Match(subjectParts[2], @"\d+").Value;
            int evaluationId;
            var parsingEvaluationResult = int.TryParse(possibleEvalId, out evaluationId);

            if (parsingEvaluationResult)
            {
                // The id is not validated. An id with no matching evaluation clears the ticket's
                // evaluation to null.
                task.Evaluation = await dc.Evaluations.FirstOrDefaultAsync(e => e.Id == evaluationId);
            }
        }

        private TaskPossibleStatuses GetPossibleStatuses(AlraNixDataContext dc, Task task, int statusId, User user)
        {
            var possibleStatuses = new TaskPossibleStatuses { TaskId = task.Id };
            // When the ticket has child tickets and StatusParentDependOnStatusChilds is on for its
            // type, Statuses stays null. No status change from the subject is then possible.
            possibleStatuses.DependFromChilds = dc.Tasks.Any(t => t.ParentId == task.Id) && SettingsHelper.GetCurrentBoolSetting(dc, "StatusParentDependOnStatusChilds", task.TypeId, task.TaskType);
            if (!possibleStatuses.DependFromChilds)
            {
                // The user's role on the ticket's service is required. First throws when the user
                // has no service link.
                var roleId = dc.ServiceUserSimplyViews.Where(x => x.ServiceId == task.ServiceId && x.UserId == user.Id).Select(x => x.RoleId).First();
                var workflow = task.GetWorkflow(dc);
                var tWsm = GetTaskWorkflowStatusMatrixes(dc, task, user, roleId, workflow.Id);

                // Several matrix rows can lead to the same status, so the list is reduced to one
                // entry per status id.
                possibleStatuses.Statuses = tWsm.Select(m =>
                    new StatusView
                    {
                        Id = m.ToStatus.Id,
                        IsConcurrence = m.ToStatus.IsConcurrence,
                        IsExternal = m.ToStatus.IsExternal,
                    }).ToArray().DistinctBy(s => s.Id).OrderBy(s => s.SortOrder);
            }

            return possibleStatuses;
        }

        private IQueryable<WorkflowStatusMatrix> GetTaskWorkflowStatusMatrixes(AlraNixDataContext dc, Task task, User user, int roleId, int workflowId)
        {
            // Functional roles (roles the user holds on this particular ticket) are matched by
            // class name against the matrix.
            var userFunctionalRoles = FunctionalRoleHelper.GetUserRoleNames(dc, task, user).ToArray();
            var isEdit = task.Id > 0;
            var isCreate = !isEdit;

           // Only manual, non-concurrence transitions are returned. For an existing ticket they
           // start from its current status, for a new one from no status. They must be granted to
           // the role, to the user directly, or to one of the functional roles.
           var query = dc.WorkflowStatusMatrixes.Where(wsm => wsm.WorkflowId == workflowId
                    && (!wsm.AutoTransitionType.HasValue) && (!wsm.IsConcurrence)
                    && ((isCreate && wsm.FromStatusId == null) || (isEdit && wsm.FromStatusId == task.StatusId))
                    && ((wsm.RoleId == roleId) || wsm.UserId == user.Id
                    || (wsm.FunctionalRoleClassName != null && userFunctionalRoles.Contains(wsm.FunctionalRoleClassName))));

            if (isEdit)
            {
                // Смотрим в матрицу, есть ли ограничения по предыдущему статусу.
                var prevStatusId = dc.uf_GetTaskStatusTransitions(task.Id).OrderByDescending(t => t.ToStatusDate).Select(t => t.FromStatusId).FirstOrDefault();

                // Role-based transitions that carry additional conditions are kept only when a
                // condition names the status the ticket had before its latest transition. Rows
                // without a role, and role rows without conditions, always pass. When there is no
                // previous status, every conditioned role row is dropped.
                if (prevStatusId != null)
                {
                    query = query.Where(m => m.RoleId == null || m.RoleId != null && !m.WorkflowAdditionalConditions.Any() ||
                    m.WorkflowAdditionalConditions.Any(wac => wac.StatusId == prevStatusId));
                }
                else
                {
                    query = query.Where(m => m.RoleId == null || m.RoleId != null && !m.WorkflowAdditionalConditions.Any());
                }
            }

            return query;
        }

        /// <summary>
        /// Комментировать закрытую задачу.
        /// </summary>
        /// <param name="task">Заявка.</param>
        /// <param name="importMail">Импортированное письмо.</param>
        /// <param name="emailReader">Считыватель данных.</param>
        /// <param name="email">Письмо.</param>
        public async System.Threading.Tasks.Task<TaskStatus> CreateTaskForCommentToClosedTask(Task task, ImportMail importMail, EmailReader emailReader, ElvetixMimeMessage email, AlraNix.Domain.Helpers.TaskHelper.ExternalSystemNumberTemplateChecker externalSystemNumberTemplateChecker)
        {
            // The sender is resolved with the account's default user as a fallback, and must pass
            // ValidateUser before the setting is even read.
            var user = await GetUserByEmailSender(_account, task, email.FromEmail);
            await ValidateUser(user, email.FromEmail, task);
            TaskStatus result = new();

            using (var dc = new AlraNixDataContext(_connectionString))
            {
                var setting = await dc.Settings.FirstOrDefaultAsync(s => s.Key == "ImportEmailCommentToCloseTask");
                // Commenting on a closed ticket is allowed only when the
                // ImportEmailCommentToCloseTask setting exists and is not exactly "False".
                // Otherwise the message is rejected.
                if (setting == null || setting.Value == "False")
                    throw new ImportMailException($"Невозможно добавить комментарий к заявке {task.Id}. Заявка находится в конечном статусе.", $"Can’t add comment to ticket {task.Id}. Ticket in final status.");

                // The new ticket is created with the closed ticket's id, so service, type,
                // categories and priority are copied from it rather than taken from a rule.
                await GetRuleAndCreateTask(dc, user, importMail, emailReader, email, result, externalSystemNumberTemplateChecker, task.Id);
            }
            // The shared context is saved after the separate context has been used for creation.
            await _context.SubmitChangesAsync();
            return result;
        }

        /// <summary>
        /// Создать заявку.
        /// </summary>
        /// <param name="importMail">Импортированное письмо.</param>
        /// <param name="emailReader">Считыватель данных.</param>
        /// <param name="email">Письмо.</param>
        public async System.Threading.Tasks.Task<TaskStatus> CreateTask(ImportMail importMail, EmailReader emailReader, ElvetixMimeMessage email, TaskHelper.ExternalSystemNumberTemplateChecker externalSystemNumberTemplateChecker)
        {
            // An unknown sender may map to the account's default user. When the account creates
            // users, a new user is built instead, and creation errors become ImportMailException.
            var user = await GetUserByEmailSender(_account, email.FromEmail);
            if (user == null && _account.CreateUser)
                try
                {
                    user = await CreateUserByEmail(_account, email);
                }
                catch (Exception eCreate)
                {
                    throw new ImportMailException($"Невозможно создать пользователя. Ошибка {eCreate}", $"Can't create user. Error {eCreate}");
                }

            // Passing no task makes ValidateUser use the creation wording in its messages.
            await ValidateUser(user, email.FromEmail, null);
            TaskStatus result = new();
            // Creation runs in a fresh context, so the new ticket and its related rows are saved
            // apart from anything pending in the shared context.
            using (var dc = new AlraNixDataContext(_connectionString))
            {
               await GetRuleAndCreateTask(dc, user, importMail, emailReader, email, result, externalSystemNumberTemplateChecker);
            }
            // Status 15 is set on the caller's ImportMail instance and saved through the shared
            // context. The private CreateTask has already written the same status and the ticket
            // id through its own context.
            importMail.Status = 15;
            await _context.SubmitChangesAsync();
            return result;
        }

        /// <summary>
        /// Получить правила и создать заявку.
        /// </summary>
        /// <param name="dc">Контекст БД.</param>
        /// <param name="user">Пользователь.</param>
        /// <param name="importMail">Импортная почта.</param>
        /// <param name="emailReader">Ридер писем.</param>
        /// <param name="email">Почта.</param>
        /// <param name="result">Результат создания.</param>
        /// <param name="closedTaskId">ID заявки, если создаем из писем.</param>
        private async System.Threading.Tasks.Task GetRuleAndCreateTask(AlraNixDataContext dc, User user, ImportMail importMail, EmailReader emailReader, ElvetixMimeMessage email, TaskStatus result, TaskHelper.ExternalSystemNumberTemplateChecker externalSystemNumberTemplateChecker, int? closedTaskId = null)
        {
            // The account is reloaded in the given context, so its rules and related entities are
            // read through that context.
            var account = await dc.ImportMailAccounts.FirstOrDefaultAsync(a => a.Id == _account.Id);
            IMAccountRule rule;
            // The rule is chosen from the sender, the subject, the body in the sender's language,
            // the message priority and the received date.
            rule = await account.GetCreateTaskRule(dc, user, email.Subject, await emailReader.GetBodyFromEmail(email, false, await GetLanguage(email, System.Threading.Thread.CurrentThread.CurrentCulture.Name)), email.Priority, email.DateReceived);
            var taskType = new TaskType();

            try
            {
                // A missing rule is tolerated only for the closed-ticket paths, which take
                // everything they need from the existing ticket.
                if (rule == null && closedTaskId == null)
                {
                    throw new ModelException("BM_THERE_IS_NO_RULE_WHICH_SATISFIES_THE_CONDITIONS");
                }

                var dbUser = await dc.Users.FirstOrDefaultAsync(u => u.Id == user.Id);

                Task task;
                if (closedTaskId != null && closedTaskId > 0)
                {
                    task = await dc.Tasks.FirstOrDefaultAsync(s => s.Id == closedTaskId);
                }
                else
                    task = null;

                Service service;
                // For a follow-up ticket, service and type come from the referenced ticket.
                // Otherwise they come from the rule, which picks the type for the service.
                if (closedTaskId != null && task != null)
                {
                    service = task.Service;
                    taskType = task.TaskType;
                }
                else
                {
                    service = await dc.Services.FirstOrDefaultAsync(s => s.Id == rule.ServiceId);
                    taskType = await rule.GetTaskType(dc, service);
                }

                // The type must be attached to the service. This check is skipped when either is
                // null, and the later steps reject those cases.
                if (service != null && taskType != null && await dc.ServiceTaskTypes.AnyAsync(tt => service.Id == tt.ServiceId && tt.TaskTypeId == taskType.Id) == false)
                    throw new ModelException("BM_THERE_IS_NO_TYPE_ON_SERVICE");

                // Contract checks (treaty, limits, type permissions) run before any status or
                // category is worked out.
                CheckCreateTaskAccess(dc, service, user, taskType?.Id);

                // The service's categories limit which categories are carried over. The id 0
                // stands in when there is no service.
                var scategoryIds = (service == null ? new[] { 0 } : service.GetCategories(dc).Select(c => c.Id)).ToArray();
                var assetIds = new int[] { };

                Status status;
                Priority priority;
                List<Category> categories;
                if (closedTaskId != null && task != null)
                {
                    categories = await dc.TaskCategories.Where(c => c.TaskId == task.Id && scategoryIds.Contains(c.CategoryId))
                                            .Select(s => s.Category).ToListAsync();

                    assetIds = await dc.TaskAssets.Where(c => c.TaskId == task.Id && (!c.Asset.IsArchive)).Select(s => s.AssetId).ToArrayAsync();

                    string[] userFunctionalRoles = FunctionalRoleHelper.GetUserRoleNames(dc, task, user).ToArray();

                    var worklow = WorkflowRule.GetWorkflowsWithAssetIds(dc, service.Id, taskType.Id, assetIds, categories.Select(s => s.Id).ToArray())
                        .First();

                    // The follow-up ticket starts in an initial status reachable at creation for
                    // the user's global role or a functional role. When none qualifies, the status
                    // is null and CreateTaskFromMail rejects it.
                    status = await dc.WorkflowStatusMatrixes.Where(wsm => wsm.WorkflowId == worklow.Id && wsm.AutoTransitionType == null && wsm.IsConcurrence == false && wsm.FromStatusId == null && (wsm.RoleId == dbUser.RoleId || (wsm.FunctionalRoleClassName != null && userFunctionalRoles.Contains(wsm.FunctionalRoleClassName))))
                        .Where(s => s.ToStatus.IsInitial)
                        .Select(s => s.ToStatus)
                        .FirstOrDefaultAsync();
                    priority = await dc.Priorities.FirstOrDefaultAsync(s => s.Id == task.PriorityId);
                }
                else
                {
                    // On the rule path, the status comes from the rule, the priority from the rule
                    // and the message priority, and the categories from the rule filtered to the
                    // service's categories.
                    status = await dc.Status.FirstOrDefaultAsync(e => e.Id == rule.StatusId);
                    priority = rule.GetPriority(dc, email.Priority, service);
                    categories = rule.IMAccountRuleCategories.Where(c => scategoryIds.Contains(c.CategoryId)).Select(c => c.Category).ToList();
                }

                await CreateTask(importMail, emailReader, email, dbUser, service, priority, result, dc, status, taskType, externalSystemNumberTemplateChecker, categories, closedTaskId);
            }
            catch (ImportMailException)
            {
                // ImportMailException is rethrown unchanged, so it is not caught by the generic
                // handler below and wrapped a second time.
                throw;
            }
            catch (ModelException e)
            {
                // ModelExceptionCatching always throws. The rule's service and status enrich its
                // message when a rule exists.
                if (rule != null)
                    ModelExceptionCatching(e, user, rule.Service, taskType, account, rule);
                else
                    ModelExceptionCatching(e, user, null, taskType, account);
            }
            catch (Exception e)
            {
                // Any other failure is rethrown as an ImportMailException whose text is the full
                // exception, with type Error.
                throw new ImportMailException(e.ToString(), e.ToString(), EventLogType.Error, false);
            }
            finally
            {
                // The context is disposed here even though the callers create it in a using block.
                dc.Dispose();
            }
        }

        /// <summary>
        /// Проверить права создания заявки на сервисе
        /// </summary>
        /// <param name="dc">Контекст БД.</param>
        /// <param name="service">Сервис.</param>
        /// <param name="user">Пользователь.</param>
        private void CheckCreateTaskAccess(AlraNixDataContext dc, Service service, User user, int? taskTypeId)
        {
            var ramka = "";
            // IsCreateTaskAccess writes a reason code into ramka when it refuses.
            if (!user.IsCreateTaskAccess(dc, user.CompanyId, service.Id, taskTypeId, ref ramka))
            {
                // Only these four reason codes throw. A refusal with any other reason string
                // returns normally, and creation continues.
                switch (ramka)
                {
                    case "BlockCreateNoneService":
                        throw new ModelException("BM_THERE_IS_NO_TREATY_ON_SERVICE");

                    case "BlockCreateLimitType":
                        throw new ModelException("BM_THERE_IS_EXCEEDING_THE_LIMIT");

                    case "BlockCreateTreatyInForce":
                        throw new ModelException("BM_THERE_IS_NO_TREATY_IN_FORCE");

                    case "BlockCreateNoneType":
                        throw new ModelException("BM_THERE_IS_NO_TREATY_THIS_TYPE");
                }
            }
        }
        /// <summary>
        /// Создать заявку.
        /// </summary>
        /// <param name="importMail">Импортированное письмо.</param>
        /// <param name="emailReader">Считыватель данных.</param>
        /// <param name="email">Письмо.</param>
        /// <param name="dbUser">Проверенный пользователь.</param>
        /// <param name="service">Сервис.</param>
        /// <param name="priority">Приоритет.</param>
        /// <param name="result">Результат создания.</param>
        /// <param name="dc">Контекст БД.</param>
        /// <param name="startStatus">Начальный статус.</param>
        /// <param name="taskType">Тип заявки.</param>
        /// <param name="externalSystemNumberTemplateChecker">Проверяльщик колонок задач по маске</param>
        /// <param name="categories">Категории заявки.</param>
        /// <param name="closedTaskId">ID заявки, если создаем из писем.</param>
        private async System.Threading.Tasks.Task CreateTask(ImportMail importMail, EmailReader emailReader, ElvetixMimeMessage email, User dbUser, Service service, Priority priority,
            TaskStatus result, AlraNixDataContext dc, Status startStatus, TaskType taskType, TaskHelper.ExternalSystemNumberTemplateChecker externalSystemNumberTemplateChecker,
            IEnumerable<Category> categories = null, int? closedTaskId = null, bool isCreateFromReply=false)
        {
            string name;
            if (!string.IsNullOrEmpty(email.Subject))
            {
                // Follow-up tickets are named from a resource template with the referenced
                // ticket's id. The final-status template is used when that ticket is in a final
                // status. Otherwise a subject longer than 500 characters is cut to 499, so a
                // 600-character subject yields 499.
                if (closedTaskId != null)
                {
                    if (dc.Tasks.Any(s => s.Id == closedTaskId.Value && s.Status.IsFinal))
                        name = string.Format(ResourceHelper.GeneralResource("ImportMail.CreateTaskFromComment"), closedTaskId.Value);
                    else
                        name = string.Format(ResourceHelper.GeneralResource("ImportMail.CreateTaskFromCommentNotFinal"), closedTaskId.Value);
                }
                else
                    name = email.Subject.Length > 500 ? email.Subject.Substring(0, 499) : email.Subject;
            }
            else
            {
                // With no subject, the fallback title is read while the thread culture is the
                // creator's language, and the culture is then restored from the DefaultLanguage
                // setting.
                SetLanguage(dbUser.GetLanguage(dc));
                name = ResourceHelper.GeneralResource("ImportMail.NoSubject");
                SetLanguage();
            }

            ChangesForLifetime changesForLifetime = 0;
            NotificationEvent notificationEvent = 0;
            UpdatedColumns updatedColumns = 0;

            // CreateTaskFromMail returns the task together with the flags it raised, because async
            // methods cannot update ref parameters.
            var (task, ucolumns, event1) = await CreateTaskFromMail(service, taskType, dbUser, startStatus, priority, name, categories, emailReader, email, result, updatedColumns, notificationEvent, dc, isCreateFromReply);

            updatedColumns = ucolumns;
            notificationEvent = event1;
            // The creation lifetime entry has no old status, no identity and no comment.
            _taskService.AddLifetime(dc, task, null, null, null, false, ref changesForLifetime, ref notificationEvent, true, null);

            // An external system number in the subject is appended to the name unless the name
            // already contains one. For a follow-up ticket, the generated name usually has none.
            var descriptionSystemNumber = externalSystemNumberTemplateChecker.Check(email.Subject);
            if ((!string.IsNullOrEmpty(descriptionSystemNumber)) && (string.IsNullOrEmpty(externalSystemNumberTemplateChecker.Check(task.Name))))
                task.Name += " " + descriptionSystemNumber;
            dc.Tasks.Add(task);

            try
            {
                // The ticket must be saved first, so that the ImportMail row below can store the
                // generated ticket id.
                await dc.SubmitChangesAsync();
                // A separate context marks the mail processed with status 15, so this update
                // commits on its own.
                using (var dc2 = new AlraNixDataContext(_connectionString))
                {
                    var coreMail = dc2.ImportMails.First(m => m.Id == importMail.Id);

                    coreMail.Processed = true;
                    coreMail.Status = 15;
                    coreMail.TaskId = task.Id;

                    await dc2.SubmitChangesAsync();
                }
            }
            catch (Npgsql.NpgsqlException sqlException)
            {
                // On a timeout the mail is reset to unprocessed with status 7 so it can be tried
                // again. The exception still propagates.
                if (sqlException.InnerException is TimeoutException)
                {
                    using (var dc2 = new AlraNixDataContext(_connectionString))
                    {
                        var coreMail = dc2.ImportMails.First(m => m.Id == importMail.Id);

                        coreMail.Processed = false;
                        coreMail.Status = 7;

                        await dc2.SubmitChangesAsync();
                    }
                }
                throw;
            }

            task.ChangesObserver.NotificationEvent = notificationEvent;
            task.ChangesObserver.UpdatedColumns = updatedColumns;
            // Notifications are processed only after the ticket exists. The true argument marks
            // this as a creation, unlike the comment and evaluation paths.
            task.ProcessNotifications(true, dc, "");
            await dc.SubmitChangesAsync();
        }


        /// <summary>
        /// Выставляет фактичесоке время решения ТТ.
        /// </summary>
        private void SetResolutionDateFact(Task task)
        {
            var dateNow = DateTime.Now;

            // The resolution moment is set only on the first entry into a fixed or final status.
            // Later calls keep the original moment.
            if (task.Status.IsFinal || task.Status.IsFixed)
            {
                if (task.ResolutionDateFact == null)
                {
                    task.ResolutionDateFact = dateNow;
                }
            }

            // The durations are computed once. An existing ResolutionTimeFact is never recomputed.
            if (task.ResolutionDateFact != null && task.ResolutionTimeFact == null)
            {
                // Lifetime entries are compared at minute precision, so entries from the same
                // minute as creation count even if their seconds are earlier. They are ordered by
                // date to form consecutive intervals.
                var taskLifetime = task.TaskLifetimes.Where(tl => tl.StatusId != null && tl.Date.Truncate(TimeSpan.TicksPerMinute) >= task.Created.Truncate(TimeSpan.TicksPerMinute)).OrderBy(tl => tl.Date).ToList();

                var schedule = task.GetSchedule(null);
                var clientResolutionTimeFactDuration = TimeSpan.Zero;
                // Each interval runs from one entry to the next and takes the status of the
                // earlier entry. Intervals in a status that pauses the deadline, or in a final but
                // not fixed status, count as client time.
                for (var i = 1; i < taskLifetime.Count; i++)
                {
                    var previousLifetime = taskLifetime[i - 1];
                    var currentLifetime = taskLifetime[i];
                    var status = previousLifetime.Status;
                    if (status != null && (status.IsDeadlineAccountingPaused || (status.IsFinal && !status.IsFixed)))
                    {
                        // With a schedule, only working time inside the interval counts. Without
                        // one, the wall-clock difference is used.
                        var estimatedTime = schedule != null ?
                            schedule.GetEstimatedTime(previousLifetime.Date, currentLifetime.Date) :
                            currentLifetime.Date - previousLifetime.Date;
                        clientResolutionTimeFactDuration += estimatedTime.Value;
                    }
                }

                // The paused client time is stored in ClientReactionTimeFact, in whole minutes.
                task.ClientReactionTimeFact = Convert.ToInt32(clientResolutionTimeFactDuration.TotalMinutes);

                // The resolution time runs from creation to resolution, measured in working
                // minutes when a schedule exists, and the paused time is then subtracted. For
                // example, created at 10:00 and resolved at 12:00 with no schedule and 30 paused
                // minutes gives 120 − 30 = 90.
                task.ResolutionTimeFact = Convert.ToInt32(
                    schedule == null ?
                    (task.ResolutionDateFact.Value - task.Created).TotalMinutes :
                    schedule.GetEstimatedTime(task.Created, task.ResolutionDateFact.Value).Value.TotalMinutes);
                task.ResolutionTimeFact = task.ResolutionTimeFact - task.ClientReactionTimeFact;
            }

            // When no resolution moment exists, both durations are cleared, so stale values do not
            // survive.
            if (task.ResolutionDateFact == null)
            {
                task.ResolutionTimeFact = null;
                task.ClientReactionTimeFact = null;
            }

            SetReactionDateFact(task, dateNow);
        }

        /// <summary>
        /// Выставляет фактичесоке время реакции ТТ.
        /// </summary>
        private void SetReactionDateFact(Task task, DateTime now)
        {
            // For a saved ticket, the first call sets the reaction moment. A new ticket (Id 0)
            // gets one only when it starts in a fixed or final status.
            if (task.Id > 0 && task.ReactionDateFact == null)
                task.ReactionDateFact = now;
            else
            {
                if (task.Id == 0)
                {
                    if ((task.Status.IsFixed || task.Status.IsFinal) && task.ReactionDateFact == null)
                        task.ReactionDateFact = now;
                }
            }

            // The reaction time is computed once, from creation to the reaction moment, in working
            // minutes when a schedule exists. For example, created at 09:00 and reacted at 09:45
            // with no schedule gives 45.
            if (task.ReactionDateFact != null && task.ReactionTimeFact == null)
            {
                var schedule = task.GetSchedule(null);
                task.ReactionTimeFact =
                    Convert.ToInt32(schedule == null ?
                    (task.ReactionDateFact.Value - task.Created).TotalMinutes :
                        schedule.GetEstimatedTime(task.Created, task.ReactionDateFact.Value).Value.TotalMinutes);
            }
            // Without a reaction moment, the duration is cleared.
            if (task.ReactionDateFact == null)
                task.ReactionTimeFact = null;
        }
        /// <summary>
		/// Обработка сообщения об ошибках, вызванных при создании или редактировании задачи
		/// </summary>
        private static void ModelExceptionCatching(ModelException ex, User user, Service service, TaskType taskType, ImportMailAccount account = null, IMAccountRule rule = null)
        {
            var messageRU = ex.Message;
            var messageEN = ex.Message;

            // Each known model code is turned into a Russian and an English message that names the
            // user, service, type, account or rule status. Unknown codes keep the raw code in both
            // languages.
            switch (ex.Message)
            {
                case "BM_USER_IS_NOT_ON_SERVICE":
                    messageRU = $"Компания пользователя \"{user.Name}\" не назначена на сервис \"{service.Name}\"";
                    messageEN = $"Company of user \"{user.Name}\" not assigned to service \"{service.Name}\"";
                    break;

                case "BM_CREATE_DENIED":
                    messageRU = $"Роль пользователя \"{user.Name}\" не имеет полномочий создавать заявки";
                    messageEN = $"Role of user \"{user.Name}\" does not have permission to create tickets";
                    break;

                case "BM_TYPE_UNDEFINED":
                    messageRU = $"Сервис \"{service.Name}\" содержит только типы с обязательными полями";
                    messageEN = $"Service \"{service.Name}\" contains only ticket types with required fields";
                    break;

                case "BM_REQURIED_CATEGORY":
                    messageRU = "Категория для заявки обязательна для заполнения";
                    messageEN = $"Category for ticket is required";
                    break;

                case "BM_THERE_IS_NO_TREATY_IN_FORCE":
                    messageRU = $@"Отсутствует действующий договор";
                    messageEN = $"There is no treaty in force.";
                    break;

                case "BM_THERE_IS_NO_TREATY_ON_SERVICE":
                    messageRU = $"Отсутствует действующий договор для создания заявок на сервисе \"{service.Name}\"";
                    messageEN = $"No treaty to create ticket for the service \"{service.Name}\"";
                    break;

                case "BM_THERE_IS_EXCEEDING_THE_LIMIT":
                    messageRU = $"Клиент \"{user.Company.FullName}\": превышен лимит на количество созданных заявок.";
                    messageEN = $"Client \"{user.Company.FullName}\": exceeding the limit on the number of ticket.";
                    break;

                case "BM_THERE_IS_NO_TREATY_THIS_TYPE":
                    messageRU = $"Отсутствует действующий договор для создания заявок типа \"{(taskType != null ? taskType.Name : "")}\" на сервисе \"{service.Name}\"";
                    messageEN = $"No treaty to create ticket with type as \"{(taskType != null ? taskType.Name : "")}\" on service \"{service.Name}\"";
                    break;

                case "BM_THERE_IS_NO_RULE_WHICH_SATISFIES_THE_CONDITIONS":
                    messageRU = $"Не удалось определить ни одного правила для создания заявки из письма для аккаунта '{(account != null ? account.Name : "")}' ";
                    messageEN = $"Unable to determine any rules to create ticket from mail for account  '{(account != null ? account.Name : "")}' ";
                    break;
                case "BM_THERE_IS_NO_TYPE_ON_SERVICE":
                    messageRU = $"Неправильно настроены правила создания заявок из письма. Указанный тип заявки '{(taskType != null ? taskType.Name : "")}' не привязан к сервису '{service.Name}'";
                    messageEN = $"Not set up correctly rules for creating tickets from mail. Specified ticket type '{(taskType != null ? taskType.Name : "")}' not related with service '{service.Name}'";
                    break;
                case "BM_NO_RULE_STATUS_IN_WORKFLOW":
                    messageRU = $"Неправильно настроены правила создания заявок из письма. Указанный статус '{(rule != null && rule.Status != null ? rule.Status.Name : "")}' не привязан к бизнес-процессу ";
                    messageEN = $"Not set up correctly rules for creating tickets from mail. Specified status '{(rule != null && rule.Status != null ? rule.Status.Name : "")}' not related with workflow ";
                    break;
                case "BM_CANT_CREATE_TASK_OF_THIS_TYPE":
                    messageRU = $"Роль пользователя \"{user.Name}\" не имеет полномочий создавать типа \"{(taskType != null ? taskType.Name : "")}\"";
                    messageEN = $"Role for \"{user.Name}\" does not have permission to create tickets of type \"{(taskType != null ? taskType.Name : "")}\"";
                    break;

                case "BM_SERVICE_REQUIRED":
                    messageRU = "Не указан сервис";
                    messageEN = "Service is not defined.";
                    break;

                case "BM_CREATOR_REQUIRED":
                    messageRU = "Не указан заявитель.";
                    messageEN = "Creator is not defined.";
                    break;

                case "BM_ARCHIVE_SERVICE":
                    messageRU = $"Сервис \"{service.Name}\" переведен в архив.";
                    messageEN = $"Service \"{service.Name}\" is archive.";
                    break;

                case "BM_CANT_CREATE_IN_THIS_STATUS":
                    messageRU = $"Роль пользователя \"{user.Name}\" не имеет полномочий создавать заявки в данном статусе.";
                    messageEN = $"Role for \"{user.Name}\" does not have permission to create tickets in this status.";
                    break;
            };

            // This method always throws, so callers never continue after calling it.
            throw new ImportMailException(messageRU, messageEN);
        }

        /// <summary>
        /// Сохранение письма в БД.
        /// </summary>
        /// <param name="email">Письмо.</param>
        /// <param name="name">Имя прикрепляемого файла.</param>
        public async Task<ImportMail> SaveMailToDb(EmailReader emailReader, MimeMessage email, DateTime dateOlder, string name = "Оригинал письма.")
        {
            // The protocol decides which identifier is used to detect duplicates: Serial for POP3,
            // MSGraphMailId for Microsoft Graph, ImapMailId for everything else.
            var usePop3 = _account.TypeId == (int)MailConnectType.POP3;
            var useMSGraph = _account.TypeId == (int)MailConnectType.MSGraph;
            var useImap = (!usePop3 && !useMSGraph);
            var elvetixEmail = (ElvetixMimeMessage)email;
            var mailFile = new ImportMailMessageFile();
            //зачастую даты в письмах не соответствуют действительности, вместо этого смотрим дату получения письма

            var date = email.Date.LocalDateTime.Year <= 2000 ? DateTime.Now
                : email.Date.LocalDateTime;

            // The message Date header is used unless its year is 2000 or earlier, in which case
            // the current time is used. When the Received header parses as a date, the later of
            // the two wins.
            DateTime received;
            DateTime.TryParse(email.Headers[HeaderId.Received], out received);
            if (received != DateTime.MinValue)
            {
                date = received > date ? received : date;
            }
            // Messages older than dateOlder get no stored copy of the original message. Only newer
            // ones carry the .msg or .eml file.
            var isOldMail = date < dateOlder;
            if (!isOldMail)
            {
                mailFile = new ImportMailMessageFile()
                {
                    Name = name + (_useMsg ? "msg" : "eml"),
                    Ext = _useMsg ? "msg" : "eml",
                    Content = emailReader.GetEmailAsAttachment(email)
                };
            }

            var importedMails = _context.ImportMails;
            var processedMails = importedMails.Where(m => m.MailAccountId == _account.Id && (m.Processed ?? false));
            // A message already processed for this account is returned as is. For Graph and IMAP
            // the match is also limited to rows dated on or after dateOlder.
            var importedMail = await (useMSGraph ? processedMails.FirstOrDefaultAsync(m => m.Date >= dateOlder && m.MSGraphMailId == email.MessageId)
                : useImap ? processedMails.FirstOrDefaultAsync(m => m.Date >= dateOlder && m.ImapMailId == email.MessageId.ToString())
                : processedMails.FirstOrDefaultAsync(m => m.Serial == email.MessageId.ToString()));

            if (importedMail != null)
            {
                return importedMail;
            }

            // An unprocessed row for the same message is reused, not duplicated, and is marked
            // processed below.
            var notprocessedMails = importedMails.Where(m => m.MailAccountId == _account.Id && !(m.Processed ?? false));
            var oldMail = await (useMSGraph ? notprocessedMails.FirstOrDefaultAsync(m => m.Date >= dateOlder && m.MSGraphMailId == email.MessageId)
                : useImap ? notprocessedMails.FirstOrDefaultAsync(m => m.Date >= dateOlder && m.ImapMailId == email.MessageId.ToString())
                : notprocessedMails.FirstOrDefaultAsync(m => m.Serial == email.MessageId.ToString()));

            // The encoder replaces any character UTF-8 cannot represent, such as an unpaired
            // surrogate, with a space. Null characters are replaced afterwards. The subject is
            // also cut to 499 characters when longer than 500, and an empty subject gets a fixed
            // placeholder title.
            var encoder = Encoding.GetEncoding("UTF-8", new EncoderReplacementFallback(" "), new DecoderExceptionFallback());
            var emailSubject = encoder.GetString(encoder.GetBytes(string.IsNullOrEmpty(email.Subject) ? "Без названия" : email.Subject.Length > 500 ? email.Subject.Substring(0, 499) : email.Subject)).Replace("\0", " ");
            email.Subject = emailSubject;

            // A new row starts with status 7 and Processed set to true. Only the identifier field
            // matching the protocol is filled.
            importedMail = oldMail ?? new ImportMail
            {
                MailAccountId = _account.Id,
                Serial = usePop3 ? email.MessageId.ToString() : null,
                From_Mail = elvetixEmail.FromEmail,
                Date = date,
                Subject = string.IsNullOrEmpty(email.Subject) ? "Без названия" : email.Subject.Length > 500 ? email.Subject.Substring(0, 499) :
                email.Subject,
                Status = 7,
                ImapMailId = useImap ? email.MessageId.ToString() : null,
                ImportMailMessageFile = isOldMail ? null : mailFile,
                Processed = true,
                MSGraphMailId = useMSGraph ? email.MessageId?.TrimStart('<').TrimEnd('>') : null
            };

            // A reused row is already tracked by the context and only needs its flag updated. A
            // new row must be added before the save.
            if (importedMail.Id > 0)
            {
                importedMail.Processed = true;
            }
            else
            {
                _context.ImportMails.Add(importedMail);
            }
            await _context.SubmitChangesAsync();
            return importedMail;
        }

        /// <summary>
        /// Освобождение ресурсов.
        /// </summary>
        public void Dispose()
        {
            // Only the references are dropped. The context passed to the constructor is not
            // disposed here, so its owner remains responsible for it.
            _context = null;
            _connectionString = null;
            _account = null;
        }

        /// <summary>
        /// Логирует ошибку.
        /// </summary>
        /// <param name="nameRU">Название ошибки (RU).</param>
        /// <param name="nameEN">Название ошибки (EN).</param>
        /// <param name="descriptionRU">Описание ошибки (RU).</param>
        /// <param name="descriptionEN">Описание ошибки (EN).</param>
        /// <param name="type">Тип ошибки.</param>
        private int Log(string nameRU, string nameEN, string descriptionRU, string descriptionEN, EventLogType type)
        {
            // Names are cut by FormatHelper.GetFirstSubstring with a limit of 96. Descriptions are
            // stored in full.
            var eventLog = new EventLog
            {
                Date = DateTime.Now,
                Name_RU = FormatHelper.GetFirstSubstring(nameRU, 96),
                Name_EN = FormatHelper.GetFirstSubstring(nameEN, 96),
                Description_RU = descriptionRU,
                Description_EN = descriptionEN,
                TypeId = (int)type
            };
            // The log entry is written through its own context. It is committed even when the
            // shared context holds unsaved or conflicting changes, and the Id assigned by the
            // store on save is returned.
            using (var dc = new AlraNixDataContext(_connectionString))
            {
                try
                {
                    dc.EventLog.Add(eventLog);
                    dc.SubmitChanges();
                }
                finally
                {
                    dc.Dispose();
                }
            }
            return eventLog.Id;
        }
    }
}

/*
 * Builds one rendered notification (email, SMS or push) for one user about one task, all inside
 * the constructor, and leaves the result in public fields such as Recipient, Subject and Body. The
 * constructor sets the thread culture to the user's language and then fills the template in
 * stages: change summaries from GetDescriptions, then CSS class markers, then task values, and
 * last the per-channel cutting or tag stripping. Which fields the recipient may see comes from
 * their role's permissions on the task type, and hidden fields render as empty text or a
 * placeholder. The private Func* methods are regex callbacks that turn macro arguments into
 * encrypted action links or extended-field values. They read _task, _user, _dc, _systemPath and
 * _timeZoneId, so they only work after the constructor has assigned those.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using AlraNix.Domain.Extensions;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using System;
using System.Security.Cryptography;
using AlraNix.Common.Helpers;
using AlraNix.Helpers;
using System.Linq.Expressions;
using LinqKit;
using System.Threading;
using System.Text.RegularExpressions;
using System.Net;
using static AlraNix.Domain.Helpers.TaskHelper;

namespace AlraNix.Domain.Notifications
{
    /// <summary>
    /// Holds the output of one rendered notification, which callers read from the public fields
    /// after construction; nothing here sends anything. SentDate always ends up null, and TaskId
    /// stays -1 when no template is given.
    /// </summary>
    public class NotificationMail
    {
        /// <summary>
        /// Recipient of the notification; their language, time zone, role and ids shape every value
        /// rendered below.
        /// </summary>
        private readonly User _user;
        private readonly Task _task;
        /// <summary>
        /// Time zone of the recipient, used for every date shown and passed on by
        /// FuncGetExtendedField; it stays null when the constructor returns early for a null
        /// template.
        /// </summary>
        private readonly string _timeZoneId;
        
        /// <summary>
        /// Output fields: they keep these defaults (empty strings, null dates, TaskId -1) when the
        /// constructor returns early because no template was given.
        /// </summary>
        public string EmailFrom = string.Empty;
        public string Recipient = string.Empty;
        public string Subject = string.Empty;
        public string Body = string.Empty;
        public DateTime? DeadlineDate;
        public DateTime? SentDate;
        public int TaskId = -1;
        public DateTime? ReactionDate;
        /// <summary>
        /// Copied from the task's service together with EmailFrom, so the caller can choose the
        /// SMTP settings used to deliver the message.
        /// </summary>
        public int? SmtpId;
        
        /// <summary>
        /// Candidate receivers for %notificationreceivers%; when the caller passes null, the list
        /// is loaded through NotificationSender.GetTaskUserList, and only if the body uses that
        /// tag.
        /// </summary>
        private readonly List<User> _taskUserList;
        /// <summary>
        /// Base address of the service desk with trailing slashes removed; the link-building
        /// callbacks append routes such as "/Task/ChangeStatusSetMark/" to it.
        /// </summary>
        private readonly string _systemPath = string.Empty;
        /// <summary>
        /// Data context shared by the constructor and the callbacks for queries, and by
        /// FuncGetExtendedField for writing event-log rows.
        /// </summary>
        private readonly AlraNixDataContext _dc;
        /// <summary>
        /// When false, the error rows that FuncGetExtendedField adds to the event log are not
        /// submitted here, so they are only saved if the context is submitted elsewhere.
        /// </summary>
        private bool _isExternal = true;

        /// <summary>
        /// Does all rendering. events and updatedColumns are flag sets tested with Exists;
        /// checkReseiversList filters the receiver list through
        /// NotificationSender.NotificationRequired; escalationMacros is a "tag,value" pair;
        /// isExternal is stored in _isExternal for the logging in FuncGetExtendedField.
        /// </summary>
        public NotificationMail(
            AlraNixDataContext dc,
            List<User> taskUserList,
            User user,
            Task task,
            string lastComments,
            NotificationEvent events,
            UpdatedColumns updatedColumns,
            NotificationTemplate template,
            NotificationTemplateType templateType,
            bool checkReseiversList,
            bool privateComment,
            SelfSystemNumberTemplateChecker selfSystemNumberTemplateChecker,
            ExternalSystemNumberTemplateChecker externalSystemNumberTemplateChecker,
            string escalationMacros = null,
            bool isExternal = true
            )
        {
            // Stored before the template check, so even an early return leaves the task, user and
            // context attached to the instance.
            _taskUserList = taskUserList;
            _user = user;
            _task = task;
            _dc = dc;

            // Without a template nothing is rendered, and every public field keeps its default.
            if (template == null)
            {
                return;
            }

            // A membership row for the task's service overrides the user's global role: its RoleId
            // drives the field permissions below, and its role type decides whether the recipient
            // counts as a client.
            var su = _user.ServiceUserSimplyViews.FirstOrDefault(s => s.UserId == _user.Id && !s.IsDeleted && s.ServiceId == _task.ServiceId);
            var serviceUserRoleId = su?.RoleId ?? user.RoleId;

            var language = _user.GetLanguage(dc);
            // Set on the current thread so resource lookups, GetCurrentLanguageText and the
            // parameterless DateTime.ToString calls below render in the recipient's language; the
            // change stays on the thread after the constructor returns.
            Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture(language);
            Thread.CurrentThread.CurrentUICulture = CultureInfo.CreateSpecificCulture(language);

            // Runs after the culture change so the template chooses its Message and Subject text
            // for that language.
            template.InitTextForCurrentLanguage();

            var notificationReceivers = "";
            var shortNotificationReceivers = "";
            var userName = _user.Name;
            var userEmail = _user.Email;
            EmailFrom = task.Service.EmailFrom;
            SmtpId = task.Service.SmtpId;
            // Every date shown in the notification is converted into this zone through
            // FormatHelper.ConvertToTimeZone.
            _timeZoneId = _user.GetTimeZone(dc).Id;
            // True when the recipient's effective role, from the service membership if any, is of
            // the Client type; clients never see private comments.
            var isClient = (su != null ? su.Role.TypeId : user.Role.TypeId) == (int)Enums.RoleType.Client;
            var isPublicComment = !privateComment;
            _isExternal = isExternal;
            // For HTML channels the comment is escaped and its line breaks become <br/>; angle
            // brackets are replaced first, or the inserted <br/> tags would be escaped too.
            // Example: "a<b\nc" becomes "a&#60;b<br/>c". Push text is left raw because push bodies
            // are stripped of tags at the end.
            if (lastComments != null && template.TypeId != (int)NotificationType.Push)
            {
                lastComments = lastComments.Replace("<", "&#60;").Replace(">", "&#62;").Replace("\r\n", "<br/>").Replace("\n", "<br/>");
            }
            // The user's own service-desk path wins over the company path; with neither set, links
            // are built on an empty base.
            var systemPath = "";
            var sdServicePath = _user.Company.ServiceDeskPath;
            var userSpecificPath = _user.ServiceDeskPath;
            if (!string.IsNullOrEmpty(userSpecificPath))
            {
                systemPath = userSpecificPath;
            }
            else if (!string.IsNullOrEmpty(sdServicePath))
            {
                systemPath = sdServicePath;
            }
            // Whitespace and trailing '/' are removed so every link builder can add its own
            // separator.
            systemPath = systemPath.Trim().TrimEnd('/');
            _systemPath = systemPath;

            #region descriptions

            string descriptions = "";
            string shortDescriptions = "";

            //Если строка заменены, не генерация строки изменений не требуется
            if (template.Message.Contains("%shortdescription%") || template.Message.Contains("%fulldescription%") ||
                template.Subject.Contains("%fulldescription%") || template.Subject.Contains("%shortdescription%"))
            {
                // GetDescriptions returns "full|short", and the two parts are split apart on '|'.
                // It runs only when a description tag is present, because it looks up notification
                // rules and task history.
                descriptions = GetDescriptions(dc, events, user, task, updatedColumns, isClient, isPublicComment, templateType);
                shortDescriptions = descriptions.Split('|')[1];
                descriptions = descriptions.Split('|')[0];
            }

            #endregion

            // User, email, path, date and description tags are filled first. The builder is then
            // reused for the class tags below, so the description text is already in place when
            // those run. %date% is today's date in the recipient's zone as dd.MM.yyyy.
            var messageTemplate = new StringBuilder(template.Message.Replace("%user%", userName));
            messageTemplate.Replace("%email%", userEmail);
            messageTemplate.Replace("%systempath%", systemPath);
            messageTemplate.Replace("%date%", FormatHelper.ConvertToTimeZone(DateTime.Now, _timeZoneId).ToString("dd.MM.yyyy"));
            messageTemplate.Replace("%shortdescription%", shortDescriptions);
            messageTemplate.Replace("%fulldescription%", descriptions);
            var message = messageTemplate.ToString();

            // The subject gets the same first-stage tags as the body, with its own builder.
            var subject = new StringBuilder(template.Subject.Replace("%user%", userName));
            subject.Replace("%email%", userEmail);
            subject.Replace("%systempath%", systemPath);
            subject.Replace("%date%", FormatHelper.ConvertToTimeZone(DateTime.Now, _timeZoneId).ToString("dd.MM.yyyy"));
            subject.Replace("%shortdescription%", shortDescriptions);
            subject.Replace("%fulldescription%", descriptions);

            var messageSubject = subject.ToString();

            #region tags

            // Each *Changed value becomes a CSS class name in a %...class% tag: "Changed"
            // highlights a section, an empty string leaves it plain, and "hidden" hides it.
            var executorGroup = "";
            var executorGroupName = "";
            var executorGroupLeader = "";
            var taskCreated = "";
            var taskChanged = "";
            var statusChanged = "";
            var executorsChanged = "";
            var executorGroupChanged = "";
            var participantsChanged = "";
            var participantsColumnChanged = "";
            var newComments = "";
            var hiddenNewComments = "";
            var deadlineReached = "";
            var priorityChanged = "";
            var nameChanged = "";
            var descriptionChanged = "";
            var milestoneChanged = "";
            var deadlineChanged = "";
            var filesChanged = "";
            var categoriesChanged = "";
            var projectChanged = "";
            var taskExpensesChanged = "";
            var recommendationAction = "";
            var reactionReached = "";
            var reactionChanged = "";
            var evaluationChanged = "";

            // For an assignment notification nothing is highlighted, and only the visibility of
            // the comment section is decided.
            if (!events.Exists(NotificationEvent.AssignToTask))
            {
                taskChanged = events.Exists(NotificationEvent.TaskChanged) ? "Changed" : "";
                statusChanged = events.Exists(NotificationEvent.StatusChanged) ? "Changed" : "";
                executorsChanged = events.Exists(NotificationEvent.ExecutorsChanged) ? "Changed" : "";
                executorGroupChanged = events.Exists(NotificationEvent.ExecutorGroupChanged) ? "Changed" : "";
                participantsChanged = events.Exists(NotificationEvent.ParticipantsChanged) ? "Changed" : "";
                // A comment counts only when the NewComments event occurred and the recipient may
                // see it (public, or recipient not a client). newComments is then "Changed", else
                // "hidden"; hiddenNewComments, for %shownewcommentsclass%, is empty when visible
                // and "hidden" otherwise.
                newComments = events.Exists(NotificationEvent.NewComments) && (isPublicComment || !isClient) ? "Changed" : "hidden";
                hiddenNewComments = events.Exists(NotificationEvent.NewComments) && (isPublicComment || !isClient) ? "" : "hidden";
                deadlineReached = events.Exists(NotificationEvent.DeadlineReached) ? "Changed" : "";
                reactionReached = events.Exists(NotificationEvent.ReactionReached) ? "Changed" : "";
                evaluationChanged = events.Exists(NotificationEvent.TaskEvaluated) ? "Changed" : "";
                priorityChanged = updatedColumns.Exists(UpdatedColumns.PriorityChanged) ? "Changed" : "";
                nameChanged = updatedColumns.Exists(UpdatedColumns.NameChanged) ? "Changed" : "";
                descriptionChanged = updatedColumns.Exists(UpdatedColumns.DescriptionChanged) ? "Changed" : "";
                milestoneChanged = updatedColumns.Exists(UpdatedColumns.MilestoneChanged) ? "Changed" : "";
                deadlineChanged = updatedColumns.Exists(UpdatedColumns.DeadlineChanged) ? "Changed" : "";
                filesChanged = updatedColumns.Exists(UpdatedColumns.FileListChanged) ? "Changed" : "";
                categoriesChanged = updatedColumns.Exists(UpdatedColumns.CategoriesChanged) ? "Changed" : "";
                participantsColumnChanged = updatedColumns.Exists(UpdatedColumns.ParticipantsChanged) ? "Changed" : "";
                projectChanged = updatedColumns.Exists(UpdatedColumns.ServiceChange) ? "Changed" : "";
                taskExpensesChanged = updatedColumns.Exists(UpdatedColumns.TaskExpensesChanged) ? "Changed" : "";
                reactionChanged = updatedColumns.Exists(UpdatedColumns.ReactionChanged) ? "Changed" : "";
            }
            else
            {
                // Here both comment tags get the same value: empty when a visible comment exists,
                // "hidden" otherwise.
                newComments = events.Exists(NotificationEvent.NewComments) && (isPublicComment || !isClient) ? "" : "hidden";
                hiddenNewComments = newComments;
            }

            var hasReaction = message.IndexOf("%recommendationaction%") > 0;
            if (hasReaction)
            {
                recommendationAction = "Visible";
            }

            // Tags missing from the template are no-ops for StringBuilder.Replace, so each
            // template uses only the class tags it needs.
            messageTemplate.Replace("%taskcreatedclass%", taskCreated);
            messageTemplate.Replace("%taskchangedclass%", taskChanged);
            messageTemplate.Replace("%statuschangedclass%", statusChanged);
            messageTemplate.Replace("%executorschangedclass%", executorsChanged);
            messageTemplate.Replace("%participantschangedclass%", participantsChanged);
            messageTemplate.Replace("%newcommentsclass%", newComments);
            messageTemplate.Replace("%deadlinereachedclass%", deadlineReached);
            messageTemplate.Replace("%prioritychangedclass%", priorityChanged);
            messageTemplate.Replace("%namechangedclass%", nameChanged);
            messageTemplate.Replace("%descriptionchangedclass%", descriptionChanged);
            messageTemplate.Replace("%milestonechangedclass%", milestoneChanged);
            messageTemplate.Replace("%deadlinechangedclass%", deadlineChanged);
            messageTemplate.Replace("%fileschangedclass%", filesChanged);
            messageTemplate.Replace("%categorieschangedclass%", categoriesChanged);
            messageTemplate.Replace("%participantschangedclass%", participantsColumnChanged);
            messageTemplate.Replace("%projectchangedclass%", projectChanged);
            messageTemplate.Replace("%taskexpenseschangedclass%", taskExpensesChanged);
            messageTemplate.Replace("%recommendationactionclass%", recommendationAction);
            messageTemplate.Replace("%reactionreachedclass%", reactionReached);
            messageTemplate.Replace("%reactionchangedclass%", reactionChanged);
            messageTemplate.Replace("%evaluationclass%", evaluationChanged);
            messageTemplate.Replace("%shownewcommentsclass%", hiddenNewComments);
            messageTemplate.Replace("%executorgroupchangedclass%", executorGroupChanged);

            message = messageTemplate.ToString();

            #endregion

            // Invariant culture keeps the id free of digit grouping, whatever culture was set
            // above.
            var taskId = _task.Id.ToString(CultureInfo.InvariantCulture);
            var id = taskId;
            // Main fields for which the recipient's role has a permission row with CanEdit null
            // count as closed; their tags render empty or as a placeholder. ToDictionary needs
            // each MainField at most once per task type and throws on a duplicate.
            var dClosedFields = _task.TaskType.TaskTypeMainFields.Where(x => x.TaskTypeMainFieldPermissions.Any(p =>
                    {
                        return p.RoleId == serviceUserRoleId && !p.CanEdit.HasValue;
                    }
                )).ToDictionary(x => x.MainField, x => true);
            var projectId = _task.ServiceId.ToString();
            var projectCode = _task.Service.Code;
            // For example, project code "HD" and id 1024 give "HD-1024"; this form is used only in
            // the body, while the subject takes its ids from selfSystemNumberTemplateChecker.
            var taskFullId = $"{projectCode}-{id}";
            var name = _task.Name;
            // A closed description renders empty, an open but empty one renders the None resource
            // text, and otherwise the task description is used.
            var descriptionClosed = dClosedFields.ContainsKey((int)TaskMainFieldsEnum.Description) ? "" : (!string.IsNullOrEmpty(_task.Description) ? _task.Description : ResourceHelper.GeneralResource("Notificationrule", "None", "Отсутствует"));
            // Same escaping as for the last comments: brackets first, then line breaks to <br/>,
            // and nothing for push.
            if (!string.IsNullOrEmpty(descriptionClosed) && template.TypeId != (int)NotificationType.Push)
            {
                descriptionClosed = descriptionClosed.Replace("<", "&#60;").Replace(">", "&#62;").Replace("\r\n", "<br/>").Replace("\n", "<br/>");
            }
            // Priority, status, project and type names are rendered in the recipient's language;
            // only priority depends on field permissions, and type is empty when the task has no
            // TypeId above zero.
            var priorityClosed = dClosedFields.ContainsKey((int)TaskMainFieldsEnum.Priority) ? "" : _task.Priority.NameXml.GetCurrentLanguageText();
            var status = _task.Status.NameXml.GetCurrentLanguageText();
            var project = _task.Service.NameXml.GetCurrentLanguageText();
            var type = _task.TypeId > 0 ? _task.TaskType.NameXml.GetCurrentLanguageText() : "";

            #region executor

            // A closed executors field renders empty, and an open field with no executors renders
            // the NotAssigned resource text.
            var executorClosed = "";
            if (!dClosedFields.ContainsKey((int)TaskMainFieldsEnum.Executors))
            {
                executorClosed = _task.Executors;
                if (string.IsNullOrEmpty(executorClosed))
                {
                    executorClosed = ResourceHelper.GeneralResource("Notificationrule", "NotAssigned", "Не назначены");
                }
            }

            #endregion

            #region participant

            // Same rule as executors: empty when the field is closed, NotAssigned text when no
            // participants are set.
            var participantClosed = "";
            if (!dClosedFields.ContainsKey((int)TaskMainFieldsEnum.Participants))
            {
                participantClosed = _task.Participants;
                if (string.IsNullOrEmpty(participantClosed))
                {
                    participantClosed = ResourceHelper.GeneralResource("Notificationrule", "NotAssigned", "Не назначены");
                }
            }

            #endregion

            #region coordinators

            // Coordinators have no permission check and always render, using NotAssigned text when
            // the list is empty.
            var coordinatorsClosed = _task.Coordinators;
            if (string.IsNullOrEmpty(coordinatorsClosed))
            {
                coordinatorsClosed = ResourceHelper.GeneralResource("Notificationrule", "NotAssigned", "Не назначены");
            }
            var reconciliationsAllCoordinators = "";
            var activeCoordinationListId = _task.ActiveCoordinationListId;
            // Names of the coordinators on the active list who have not yet coordinated, joined
            // with ", ". They are computed only when a tag asks for them, because this walks the
            // task's coordinator rows.
            if (activeCoordinationListId.HasValue)
            {
                if (messageSubject.Contains("%expectscoordinationof%") || message.Contains("%expectscoordinationof%"))
                {
                    reconciliationsAllCoordinators = string.Join(", ", _task.TaskCoordinators.Where(x => x.CoordinationListId == activeCoordinationListId.Value && !x.IsCoordinated).Select(e => e.User.Name));
                }
            }

            #endregion

            #region executor group

            // Executor-group data is loaded only when one of its three tags appears in the subject
            // or body and the ExecutorGroups field is open; otherwise all three tags render empty.
            var tagExecutorGroup = (messageSubject.Contains("%executorgroup%") || message.Contains("%executorgroup%"));
            var tagExecutorGroupName = (messageSubject.Contains("%executorgroupname%") || message.Contains("%executorgroupname%"));
            var tagExecutorGroupLeader = (messageSubject.Contains("%executorgroupleader%") || message.Contains("%executorgroupleader%"));

            if (!dClosedFields.ContainsKey((int)TaskMainFieldsEnum.ExecutorGroups) && (tagExecutorGroup | tagExecutorGroupName | tagExecutorGroupLeader))
            {
                // All three values default to the None resource text, which is kept when the task
                // has no executor group.
                executorGroup = executorGroupName = ResourceHelper.GeneralResource("Notificationrule", "None", "Отсутствует");
                executorGroupLeader = ResourceHelper.GeneralResource("Notificationrule", "None", "Отсутствует");
                if (_task.ExecutorGroup != null)
                {
                    if (tagExecutorGroupName)
                    {
                        executorGroupName = _task.ExecutorGroup.Name;
                    }

                    if (tagExecutorGroup | tagExecutorGroupLeader)
                    {
                        // Members are read once and reused for both the leader and the member
                        // list.
                        var users = _task.ExecutorGroup.ExecutorGroupExecutors.Select(x => new { UserId = x.UserId, UserName = x.User.Name, x.IsGroupLeader }).ToArray();

                        if (tagExecutorGroupLeader)
                        {
                            // The leader is the first member flagged IsGroupLeader; without one
                            // the None text stays.
                            var leader = users.FirstOrDefault(u => u.IsGroupLeader);
                            if (leader != null)
                            {
                                executorGroupLeader = leader.UserName;
                            }
                        }
                        if (tagExecutorGroup)
                        {
                            // Member names are sorted alphabetically, giving for example "Support
                            // (Ann, Bob)".
                            var usersNames = string.Join(", ", users.Select(u => u.UserName).OrderBy(u => u).ToArray());
                            executorGroup = $"{_task.ExecutorGroup.Name} ({usersNames})";
                        }
                    }

                }
            }

            #endregion

            #region category

            // A closed categories field renders empty, and an open one without categories renders
            // the NotSets resource text.
            var categoryClosed = "";
            if (!dClosedFields.ContainsKey((int)TaskMainFieldsEnum.Categories))
            {
                categoryClosed = _task.Categories;
                if (string.IsNullOrEmpty(categoryClosed))
                {
                    categoryClosed = ResourceHelper.GeneralResource("Task", "NotSets", "Не заданы");
                }
            }

            #endregion

            #region assets

            // Assets are queried only when the tag is used and the field is open. They are ordered
            // by asset Path, and a name gets its inventory number as a prefix when the asset type
            // asks for it and the number is non-empty, e.g. "INV7: Printer".
            string assets = "";
            if (!dClosedFields.ContainsKey((int)TaskMainFieldsEnum.Assets) &&
                (message.Contains("%assets%") || messageSubject.Contains("%assets%")))
            {
                var assetPaths = _dc.TaskAssets.Where(s => s.TaskId == task.Id).Select(s => s.Asset).OrderBy(s => s.Path);
                var assetNames = assetPaths.Select(s => s.AssetType.InventoryNumberInName && s.InventoryNumber != null && s.InventoryNumber != "" ? s.InventoryNumber + ": " + s.Name : s.Name);
                assets = string.Join(", ", assetNames);
                // NotSets resource text when the task has no linked assets.
                if (string.IsNullOrEmpty(assets))
                {
                    assets = ResourceHelper.GeneralResource("Task", "NotSets", "Не заданы");
                }
            }

            #endregion

            #region lastComments

            // Gated by the visibility of the Lifetime field rather than a field of its own, and
            // filled only for a NewComments event; clients receive only public comments.
            var lastCommentsClosed = "";
            if (!dClosedFields.ContainsKey((int)TaskMainFieldsEnum.Lifetime) &&
                events.Exists(NotificationEvent.NewComments))
            {
                if (isPublicComment || !isClient)
                {
                    lastCommentsClosed = lastComments;
                }
            }

            #endregion

            // Always empty, so %milestone% is removed from both subject and body.
            var milestoneClosed = "";

            #region deadline

            // A closed deadline renders empty and a missing one renders the None text; otherwise
            // it is the deadline in the recipient's zone, formatted by the thread culture.
            var deadlineClosed = "";
            if (!dClosedFields.ContainsKey((int)TaskMainFieldsEnum.Deadline))
            {
                if (!_task.Deadline.HasValue)
                {
                    deadlineClosed = ResourceHelper.GeneralResource("Notificationrule", "None", "Отсутствует");
                }
                else
                {
                    deadlineClosed = FormatHelper.ConvertToTimeZone(_task.Deadline.Value, _timeZoneId).ToString();
                }
            }

            #endregion

            var created = FormatHelper.ConvertToTimeZone(_task.Created, _timeZoneId).ToString();
            // A task never changed shows its creation time as the change time.
            var changed = !_task.Changed.HasValue ? FormatHelper.ConvertToTimeZone(_task.Created, _timeZoneId).ToString() : FormatHelper.ConvertToTimeZone(_task.Changed.Value, _timeZoneId).ToString();

            // Creator details; all of them stay empty when the Creator field is closed.
            string tester = "";
            string testerEmailLink = "";
            string tester2 = "";
            string testerDepartment = "";
            string testerPosition = "";
            string testerPhone = "";

            if (!dClosedFields.ContainsKey((int)TaskMainFieldsEnum.Creator))
            {
                // In the body, non-push channels get a mailto link from GetEmailOrName and push
                // gets the plain name. The subject's tester2 is always the plain name. A null
                // creator yields null through the ?. chain, which StringBuilder.Replace treats as
                // removal.
                tester = message.Contains("%tester%") ? template.TypeId != (int)NotificationType.Push
                    ? GetEmailOrName(_task.Creator)
                    : _task.Creator?.Name : "";
                // Link whose text is the creator's email, or empty when the creator or their email
                // is missing.
                testerEmailLink = message.Contains("%creatoremaillink%") ? GetEmailOrName(_task.Creator, true) : "";
                tester2 = messageSubject.Contains("%tester%") ? _task.Creator?.Name : "";
                testerDepartment = message.Contains("%creatordepartment%") || messageSubject.Contains("%creatordepartment%") ? _task.Creator?.Company.Name : "";
                testerPosition = message.Contains("%creatorposition%") || messageSubject.Contains("%creatorposition%") ? _task.Creator?.Position : "";
                testerPhone = message.Contains("%creatorphone%") || messageSubject.Contains("%creatorphone%") ? _task.Creator?.Phone : "";
            }

            // The editor is rendered like the creator: a mailto link for HTML channels, the plain
            // name for push, and the AlraNix resource text when the task has no editor.
            var editor = template.TypeId != (int)NotificationType.Push ? GetEmailOrName(_task.Editor) : _task.Editor?.Name;

            // Both labour tags default to the parenthesised NotHaveViewLabor resource text, and
            // show the task's hours and price only when the Expenses field is open.
            var timeLossClosed = $"({ResourceHelper.GeneralResource("Notificationrule", "NotHaveViewLabor", $"у вас нет прав на просмотр трудозатрат")})";
            var laborCostsClosed = $"({ResourceHelper.GeneralResource("Notificationrule", "NotHaveViewLabor", $"у вас нет прав на просмотр трудозатрат")})";
            if (!dClosedFields.ContainsKey((int)TaskMainFieldsEnum.Expenses))
            {
                timeLossClosed = FormatHelper.FormatNumber(_task.Hours);
                laborCostsClosed = FormatHelper.FormatNumber(_task.Price);
            }

            #region recommended action

            var recommendedAction = "";

            // Works out every role the recipient holds on the task and takes a recommended action
            // for the task's current status in its workflow. The action's comma-separated
            // TaskRoleTypes must list one of those roles as a code: 0 creator, 1 executor, 2
            // coordinator, 3 observer.
            if (message.Contains("%recommendedaction%") || messageSubject.Contains("%recommendedaction%"))
            {
                var isCreator = _task.CreatorId == _user.Id;
                // Membership in the task's executor group also counts as being an executor.
                var isExecutor = _task.TaskExecutors.Any(te => te.UserId == _user.Id);
                if (!isExecutor && _task.ExecutorGroup != null && _task.ExecutorGroup.ExecutorGroupExecutors.FirstOrDefault(e => e.UserId == _user.Id) != null)
                {
                    isExecutor = true;
                }
                // The recipient counts as a coordinator only while the status has IsConcurrence
                // set and they are on the active coordination list.
                var isCoordinator = _task.Status.IsConcurrence && _task.ActiveCoordinationList != null && _task.ActiveCoordinationList.Coordinators.Any(tc => tc.UserId == _user.Id);
                var isObserver = _task.TaskParticipants.Any(tp => tp.UserId == _user.Id);
                var workflow = _task.GetWorkflow(_dc);

                var recommendedActions = _dc.WorkflowStatusRecommendedActions.Where(a => a.WorkflowStatus.StatusId == _task.StatusId && a.WorkflowStatus.WorkflowId == workflow.Id && (
                    (isCreator && _dc.SDF_SplitString(a.TaskRoleTypes, ',').Any(s => s.part == 0.ToString())) ||
                    (isExecutor && _dc.SDF_SplitString(a.TaskRoleTypes, ',').Any(s => s.part == 1.ToString())) ||
                    (isObserver && _dc.SDF_SplitString(a.TaskRoleTypes, ',').Any(s => s.part == 3.ToString())) ||
                    (isCoordinator && _dc.SDF_SplitString(a.TaskRoleTypes, ',').Any(s => s.part == 2.ToString())))).FirstOrDefault();
                

                // When no action matches, the tag renders empty.
                recommendedAction = recommendedActions != null ? recommendedActions.RecommendedAction : "";
            }

            #endregion

            #region lifelife

            // Builds HTML history rows from the task's lifetime entries. A LastCommentsOnTop
            // setting that converts to true puts the newest entries first; otherwise the oldest
            // come first. Convert.ToBoolean throws on a value that is not a boolean string.
            var taskLifetime = "";

            if (!dClosedFields.ContainsKey((int)TaskMainFieldsEnum.Lifetime) && message.Contains("%lifetime%"))
            {
                var result = new StringBuilder();
                var noBack = _dc.Settings.FirstOrDefault(s => s.Key == "LastCommentsOnTop");
                var list = noBack != null && Convert.ToBoolean(noBack.Value)
                    ? _task.TaskLifetimes.OrderByDescending(t => t.Date)
                    : _task.TaskLifetimes.OrderBy(tl => tl.Date);

                foreach (var lifetime in list)
                {
                    var dateChangeStr = "";
                    var taskHistoryRow = "";
                    var dateTaskLifeWhithTimeZone = FormatHelper.ConvertToTimeZone(lifetime.Date, _timeZoneId);
                    if (dateTaskLifeWhithTimeZone == FormatHelper.ConvertToTimeZone(DateTime.Now, _timeZoneId))
                    {
                        dateChangeStr = ResourceHelper.GeneralResource("Notificationrule", "Today", "Сегодня");
                    }
                    else if (dateTaskLifeWhithTimeZone.AddDays(1) == FormatHelper.ConvertToTimeZone(DateTime.Now, _timeZoneId))
                    {
                        dateChangeStr = ResourceHelper.GeneralResource("Notificationrule", "Yesterday", "Вчера");
                    }
                    else
                    {
                        // Dates are printed with the full month name of the thread culture, e.g.
                        // "05 March 2024, 14:30".
                        dateChangeStr = dateTaskLifeWhithTimeZone.ToString("dd MMMM yyyy, HH:mm");
                    }
                    // добавляем статус
                    if (lifetime.Status != null)
                    {
                        // The status name is wrapped in <b> and quotes; the row text is plain
                        // HTML, so for push it is stripped later with the rest of the body.
                        taskHistoryRow += ResourceHelper.GeneralResource("Notificationrule", "TransferredStatus", "Переведена в статус") + " <b>\"" + lifetime.Status.NameXml.GetCurrentLanguageText() + "\"</b>. ";
                    }

                    // добавляем исполнителей
                    if (lifetime.Executors != null)
                    {
                        taskHistoryRow += ResourceHelper.GeneralResource("Task", "ExecutorsSet", "Назначены исполнители") + ": <b>" + lifetime.Executors + "</b>. ";
                    }

                    // добавлем комментарий 
                    string commentInSystem = ClearComment(template.TypeId != (int)NotificationType.Push ? lifetime.Comments?.Replace("<", "&#60;").Replace(">", "&#62;") : lifetime.Comments);
                    // The "comment added" note is added unless the entry is private and the
                    // recipient is a client.
                    if (commentInSystem != null && !(!lifetime.IsPublic && isClient))
                    {
                        taskHistoryRow += ResourceHelper.GeneralResource("Task", "CommentsAdded", "Добавлен комментарий") + ". ";
                    }

                    // Entries with nothing to report, meaning no status, no executors and no
                    // visible comment, produce no row at all.
                    if (taskHistoryRow.Length > 0)
                    { 

                        result.Append("<p><span class=\"TaskHistoryEditor\">");
                        result.Append(dateChangeStr);
                        result.Append(", ");
                        // Entries without a user are attributed to "Alranix".
                        result.Append(lifetime.User != null ? lifetime.User.Name : "Alranix");
                        result.Append(":</span> <span class=\"TaskHistorySystemComments\">");
                        result.Append(taskHistoryRow);
                        result.Append("</span>");

                        // добавляем комментарий
                        if (commentInSystem != null)
                        {
                            // Line breaks are converted after escaping so the new <br/> tags
                            // survive.
                            if (template.TypeId != (int)NotificationType.Push)
                            {
                                commentInSystem = commentInSystem.Replace("\r\n", "<br/>");
                            }
                        }

                        if (lifetime.Comments != null)
                        {
                            // The comment body follows the same visibility rule as the note:
                            // public, or a recipient who is not a client.
                            if (lifetime.IsPublic || !isClient)
                            { 
                                result.Append(
                                    "<br/>" +
            
                                    "<span class=\"TaskHistoryComments\">" +
                                    commentInSystem +
                                    "</span>"
                                );
                            }
                        }

                        result.Append("</p>");
                    }

                }
                taskLifetime = result.ToString();
            }

            #endregion

            #region files

            // Filled only when the attachments tag is used and the Files field is open; it falls
            // back to the NoFilesAttached resource text when the task's Files string is empty.
            var filesClosed = "";

            if (!dClosedFields.ContainsKey((int)TaskMainFieldsEnum.Files))
            {
                if (message.Contains("%attachments%") || messageSubject.Contains("%attachments%"))
                {
                    filesClosed = ResourceHelper.GeneralResource("Task", "NoFilesAttached", "Нет вложенных файлов");
                    if (!string.IsNullOrEmpty(_task.Files))
                    {
                        filesClosed = Task.GetFileNames(Task.GetFileNames(_task.Files));
                    }
                }
            }

            #endregion

            #region taskUsers

            // The body gets mailto links for each receiver, and the subject gets the names only.
            if (message.Contains("%notificationreceivers%"))
            {
                if (_taskUserList == null)
                {
                    _taskUserList = NotificationSender.GetTaskUserList(_dc, _task);
                }

                var notificationReceiversSb = new StringBuilder();
                var shortNotificationReceiversSb = new StringBuilder();
                // With checkReseiversList set, only users for whom
                // NotificationSender.NotificationRequired returns true for these events are
                // listed; the last argument tells it whether the comment is private.
                foreach (var taskUser in _taskUserList.Where(taskUser => !checkReseiversList || NotificationSender.NotificationRequired(_dc, taskUser, _task, events, !isPublicComment)))
                {
                    // A separator goes before every name except the first, e.g. "Ann, Bob".
                    notificationReceiversSb.Append(notificationReceiversSb.Length == 0 ? "" : ", ");
                    shortNotificationReceiversSb.Append(shortNotificationReceiversSb.Length == 0 ? "" : ", ");

                    notificationReceiversSb.Append("<a href=\"mailto:" + taskUser.Email + "\">" + taskUser.Name + "</a>");
                    shortNotificationReceiversSb.Append(taskUser.Name);
                }
                notificationReceivers = notificationReceiversSb.ToString();
                shortNotificationReceivers = shortNotificationReceiversSb.ToString();
            }

            #endregion

            #region reactionDate

            // The reaction date is gated by the SystemFields permission: empty when closed, the
            // None text when unset, and otherwise converted to the recipient's zone.
            var reactionDateClosed = "";
            if (!dClosedFields.ContainsKey((int)TaskMainFieldsEnum.SystemFields))
            {
                if (!_task.ReactionDate.HasValue)
                {
                    reactionDateClosed = ResourceHelper.GeneralResource("Notificationrule", "None", "Отсутствует");
                }
                else
                {
                    reactionDateClosed = FormatHelper.ConvertToTimeZone(_task.ReactionDate.Value, _timeZoneId).ToString();
                }
            }

            #endregion

            // Starts as a single space, so when there are no evaluations the tag becomes a space
            // rather than nothing.
            string evaluationUrl = " ";

            #region evaluation Macros

            // One link per non-archived evaluation, ordered by Number. Each link carries the
            // payload "evaluationId|taskId|userId", e.g. "3|1024|57", encrypted with the RSA
            // public key from the publicRSAKey app setting (Base64 of the key XML read as
            // ISO-8859-1). Padding is PKCS#1 v1.5 because the second Encrypt argument is false.
            if (message.Contains("%evaluation%"))
            {
                var evaluate = _dc.Evaluations.Where(e => e.isArchive == false).OrderBy(e => e.Number).ToList();
                foreach (var target in evaluate)
                {
                    try
                    {
                        RSACryptoServiceProvider rsaProvider = new RSACryptoServiceProvider();
                        string publicKey = Encoding.GetEncoding("iso-8859-1").GetString(Convert.FromBase64String(ConfigurationHelper.AppSettings["publicRSAKey"]));
                        rsaProvider.FromXmlString(publicKey);

                        var dataRow = $"{target.Id}|{_task.Id}|{_user.Id}";

                        var dataValueEncode = Encoding.ASCII.GetBytes(dataRow);
                        byte[] encryptValue = rsaProvider.Encrypt(dataValueEncode, false);
                        // The Base64 characters '/' and '+' become '|' and '{', so the token holds
                        // no '/' that would split the URL path.
                        string result = Convert.ToBase64String(encryptValue).Replace("/", "|").Replace("+", "{");

                        // Each link is appended after a <br>, so links stack vertically after the
                        // leading space.
                        evaluationUrl += $"<br><a href=\"{systemPath}/Task/ChangeStatusSetMark/{result}\">{target.NameXml.GetCurrentLanguageText()}</a>";
                    }
                    catch { }
                }
            }

            #endregion

            #region evaluateValue

            // Like evaluationUrl it starts as a single space, and it is filled only when the
            // SystemFields permission is open.
            var evaluateValue = " ";

            if (!dClosedFields.ContainsKey((int)TaskMainFieldsEnum.SystemFields))
            {
                if (message.Contains("%evaluationvalue%"))
                {
                    try
                    {
                        // A task with no evaluation throws here, the exception is swallowed, and
                        // the value stays a single space.
                        evaluateValue += _task.Evaluation.NameXml.GetCurrentLanguageText();
                    }
                    catch { }
                }
            }

            #endregion

            #region reconciliation

            var reconciliationMacros = "";

            if (message.Contains("%coordination%") || messageSubject.Contains("%coordination%"))
            {
                // Looks for the recipient among the active list's coordinators who have already
                // coordinated. If found, both flags become true and no link is produced; otherwise
                // the body gets a link to Task/CoordinateTaskFromMail with the task and user ids
                // in the query string.
                var currentUserCoordinator = _task.ActiveCoordinationList != null ? _task.ActiveCoordinationList.Coordinators.FirstOrDefault(c => c.UserId == _user.Id && c.IsCoordinated) : null;
                var taskCoordinatedStatus = false;
                var reconciliationStatus = false;
                if (currentUserCoordinator != null)
                {
                    taskCoordinatedStatus = currentUserCoordinator.IsCoordinated;
                    reconciliationStatus = true;
                }
                // A '/' is inserted between the base path and the route when the base does not
                // already end with one.
                reconciliationMacros = (taskCoordinatedStatus || reconciliationStatus) ? "" : $"<a href =\"{(systemPath.Last().ToString(CultureInfo.InvariantCulture) == "/" ? systemPath : systemPath + "/")}Task/CoordinateTaskFromMail?id={_task.Id}&mailuserid={_user.Id}\">Согласовать</a>";
            }

            #endregion

            #region confirmation of task closing
            if (message.Contains("%confirmationforcreator%"))
            {
                // Only the task's creator gets these links, and only while the task's status has
                // IsFixed set.
                if (_task.CreatorId == _user.Id && _task.Status.IsFixed)
                {
                    var evaluate = _dc.Evaluations.Where(e => e.isArchive == false).OrderBy(e => e.Number).ToList();
                    StringBuilder links = new StringBuilder();
                    foreach (var target in evaluate)
                    {
                        try
                        {
                            RSACryptoServiceProvider rsaProvider = new RSACryptoServiceProvider();
                            string publicKey = Encoding.GetEncoding("iso-8859-1").GetString(Convert.FromBase64String(ConfigurationHelper.AppSettings["publicRSAKey"]));
                            rsaProvider.FromXmlString(publicKey);

                            var dataRow = $"{target.Id}|{_task.Id}|{_user.Id}";

                            // Here the encrypted text is the ConfirmationOfTicketEvaluation
                            // resource used as a format string, with the
                            // "evaluationId|taskId|userId" row as its argument. The link text also
                            // shows the evaluation id in parentheses.
                            var dataValueEncode = Encoding.ASCII.GetBytes(string.Format(ResourceHelper.GeneralResource("Notificationrule.ConfirmationOfTicketEvaluation"), dataRow));
                            byte[] encryptValue = rsaProvider.Encrypt(dataValueEncode, false);
                            string result = Convert.ToBase64String(encryptValue).Replace("/", "|").Replace("+", "{");


                            links.Append($"<br><a href=\"{systemPath}task.ivp/evaluatetaskandclose/{result}\">{target.NameXml.GetCurrentLanguageText()} ({target.Id})</a>");
                        }
                        catch { }
                    }
                    try
                    {
                        RSACryptoServiceProvider rsaProvider = new RSACryptoServiceProvider();
                        string publicKey = Encoding.GetEncoding("iso-8859-1").GetString(Convert.FromBase64String(ConfigurationHelper.AppSettings["publicRSAKey"]));
                        rsaProvider.FromXmlString(publicKey);
                    }
                    catch { }

                    message = message.Replace("%confirmationforcreator%", links.ToString());
                }


            }
            #endregion
            #region questionnaire
            // Only the first match's number is used: "%questionnaireform(12)%" selects
            // questionnaire 12. Every form tag is then replaced by that questionnaire's questions,
            // each with an answer list where default answers are bold and each answer shows its
            // mark in parentheses.
            var regexQuestionnaireForm = new Regex(@"%questionnaireform\([0-9]+\)%");
            var questionnaireFormMatch = regexQuestionnaireForm.Match(message);
            if (questionnaireFormMatch.Success)
            {
                // The inline form is rendered only for the task's creator.
                if (_task.CreatorId == _user.Id)
                {
                    int qid = Convert.ToInt32(questionnaireFormMatch.Value.Replace("%questionnaireform(", "").Replace(")%", ""));
                    Questionnaire questionnaire = _dc.Questionnaires.FirstOrDefault(x => x.Id == qid);
                    if (questionnaire != null)
                    {
                        StringBuilder linksq = new StringBuilder();
                        foreach (var target in questionnaire.QuestionnaireQuestions)
                        {
                            linksq.AppendFormat("<p>{0}</p>", target.Question);
                            linksq.Append("<ul>");
                            foreach(var answer in target.QuestionnaireAnswers)
                            {
                                linksq.Append("<li>");
                                if(answer.IsDefault)
                                {
                                    linksq.Append("<b>");
                                }
                                linksq.AppendFormat("{0}({1})", answer.Answer, answer.Mark);
                                if (answer.IsDefault)
                                {
                                    linksq.Append("</b>");
                                }
                                linksq.Append("</li>");
                            }
                            linksq.Append("</ul>");
                        }
                        message = Regex.Replace(message, @"%questionnaireform\([0-9]+\)%", linksq.ToString());
                    }
                }
                // Any form tag still present, because the recipient is not the creator or the
                // questionnaire was not found, is removed.
                message = Regex.Replace(message, @"%questionnaireform\([0-9]+\)%", "");

            }
            var regexQuestionnaireLink = new Regex(@"%questionnairelink\([0-9]+\)%");
            var questionnaireLinkMatch = regexQuestionnaireLink.Match(message);
            if (questionnaireLinkMatch.Success)
            {
                // The link is shown to every recipient; as with the form, all link tags use the
                // questionnaire from the first match.
                int qid = Convert.ToInt32(questionnaireLinkMatch.Value.Replace("%questionnairelink(", "").Replace(")%", ""));
                Questionnaire questionnaire = _dc.Questionnaires.FirstOrDefault(x => x.Id == qid);
                if (questionnaire != null)
                {
                    var systemPathForCreate = systemPath;
                    // Adds the separator that the base path lost when it was trimmed.
                    if (systemPathForCreate[systemPathForCreate.Length - 1] != '/')
                    {
                        systemPathForCreate += "/";
                    }
                    // Payload "taskId|questionnaireId", e.g. "1024|12", encoded by
                    // FormatHelper.EncodeRsa and placed in the questionnaire.ivp/questionnaire/
                    // route.
                    string encodedValue = FormatHelper.EncodeRsa(string.Format("{0}|{1}", _task.Id, questionnaire.Id));
                    string link = string.Format("<a href=\"{0}questionnaire.ivp/questionnaire/{1}\">{2}</a>", systemPathForCreate, encodedValue, ResourceHelper.GeneralResource("Notificationrule", "FillQuestionnaire", "Заполнить анкету"));
                    message = Regex.Replace(message, @"%questionnairelink\([0-9]+\)%", link);
                }
                else
                {
                    // An unknown questionnaire id removes all link tags.
                    message = Regex.Replace(message, @"%questionnairelink\([0-9]+\)%", "");
                }
            }
            #endregion

            #region escalation data when template type email

            var reactionEscalationValue = "";
            var resolutionEscalationValue = "";
            // escalationMacros has the form "tag,value"; for example
            // "%reaction_escalation_value%,2" puts "2" into the reaction tag. Anything after a
            // second comma is dropped, and an unknown tag leaves both values empty.
            if (!string.IsNullOrEmpty(escalationMacros) && escalationMacros.Contains(","))
            {
                var escalationData = escalationMacros.Split(',');
                switch (escalationData[0])
                {
                    case "%reaction_escalation_value%":
                        reactionEscalationValue = escalationData[1];
                        break;
                    case "%resolution_escalation_value%":
                        resolutionEscalationValue = escalationData[1];
                        break;
                }
            }

            #endregion

            #region change status by email macros

            // Macro callbacks run on the subject before its plain tags; the subject supports
            // status-change links and extended fields, but not the mail-reply mark macros.
            messageSubject = Regex.Replace(messageSubject, @"%changestatus\{(.*?)\}setmark{(.*?)}%", FuncChangeStatusSetMark);
            messageSubject = Regex.Replace(messageSubject, @"%onlychangestatus\{(.*?)\}%", FuncOnlyChangeStatus);
            if (Regex.IsMatch(messageSubject, @"%extendedfield\{(.*?)\}%"))
            {
                messageSubject = Regex.Replace(messageSubject, @"%extendedfield\{(.*?)\}%", FuncGetExtendedField);
            }
            // Values used only in the subject: %id% and %fullid% come from
            // selfSystemNumberTemplateChecker, creator and editor are plain names, the receiver
            // list holds names only, and assets and recommended action have HTML tags stripped
            // because the subject is plain text.
            StringBuilder descriptionsReplacer = new StringBuilder(messageSubject);
            descriptionsReplacer.Replace("%id%", selfSystemNumberTemplateChecker.GetIdPrefix(taskId));
            descriptionsReplacer.Replace("%fullid%", selfSystemNumberTemplateChecker.GetFullIdPrefix(taskId, projectCode));
            descriptionsReplacer.Replace("%projectid%", projectId);
            descriptionsReplacer.Replace("%projectcode%", projectCode);
            descriptionsReplacer.Replace("%name%", name);
            descriptionsReplacer.Replace("%description%", descriptionClosed);
            descriptionsReplacer.Replace("%executors%", executorClosed);
            descriptionsReplacer.Replace("%executorgroup%", executorGroup);
            descriptionsReplacer.Replace("%executorgroupname%", executorGroupName);
            descriptionsReplacer.Replace("%executorgroupleader%", executorGroupLeader);
            descriptionsReplacer.Replace("%participants%", participantClosed);
            descriptionsReplacer.Replace("%categories%", categoryClosed);
            descriptionsReplacer.Replace("%priority%", priorityClosed);
            descriptionsReplacer.Replace("%status%", status);
            descriptionsReplacer.Replace("%project%", project);
            descriptionsReplacer.Replace("%milestone%", milestoneClosed);
            descriptionsReplacer.Replace("%lastcomments%", lastCommentsClosed);
            descriptionsReplacer.Replace("%created%", created);
            descriptionsReplacer.Replace("%changed%", changed);
            descriptionsReplacer.Replace("%deadline%", deadlineClosed);
            descriptionsReplacer.Replace("%tester%", tester2);
            // Without an editor the subject shows the literal "AlraNix" rather than the resource
            // text used in the body.
            descriptionsReplacer.Replace("%editor%", _task.EditorId.HasValue ? _task.Editor.Name : "AlraNix");
            descriptionsReplacer.Replace("%hours%", timeLossClosed);
            descriptionsReplacer.Replace("%expenses%", laborCostsClosed);
            descriptionsReplacer.Replace("%systempath%", systemPath);
            descriptionsReplacer.Replace("%notificationreceivers%", shortNotificationReceivers);
            descriptionsReplacer.Replace("%reaction%", reactionDateClosed);
            descriptionsReplacer.Replace("%creatordepartment%", testerDepartment);
            descriptionsReplacer.Replace("%creatorposition%", testerPosition);
            descriptionsReplacer.Replace("%creatorphone%", testerPhone);
            descriptionsReplacer.Replace("%coordinators%", coordinatorsClosed);
            descriptionsReplacer.Replace("%expectscoordinationof%", reconciliationsAllCoordinators);
            descriptionsReplacer.Replace("%type%", type);
            descriptionsReplacer.Replace("%evaluation%", evaluationUrl);
            descriptionsReplacer.Replace("%evaluationvalue%", evaluateValue);
            descriptionsReplacer.Replace("%reaction_escalation_value%", reactionEscalationValue);
            descriptionsReplacer.Replace("%resolution_escalation_value%", resolutionEscalationValue);
            descriptionsReplacer.Replace("%assets%", System.Text.RegularExpressions.Regex.Replace(assets, "<[^>]+>", ""));
            descriptionsReplacer.Replace("%attachments%", filesClosed);
            descriptionsReplacer.Replace("%recommendedaction%", System.Text.RegularExpressions.Regex.Replace(recommendedAction, "<[^>]+>", ""));



            messageSubject = descriptionsReplacer.ToString();

            // The body also supports the mail-reply macros %mark{...}% and
            // %changestatus{...}mark{...}%. All macro callbacks run before the plain tag
            // replacement below.
            message = Regex.Replace(message, @"%changestatus\{(.*?)\}setmark{(.*?)}%", FuncChangeStatusSetMark);
            message = Regex.Replace(message, @"%mark\{(.*?)\}%", FuncSetMarkByEmailLink);
            message = Regex.Replace(message, @"%changestatus{(.*?)}mark\{(.*?)\}%", FuncChangeStatusSetMarkByEmailLink);
            message = Regex.Replace(message, @"%onlychangestatus\{(.*?)\}%", FuncOnlyChangeStatus);
            if (Regex.IsMatch(message, @"%extendedfield\{(.*?)\}%"))
            {
                message = Regex.Replace(message, @"%extendedfield\{(.*?)\}%", FuncGetExtendedField);
            }

            #endregion

            // Body values differ from the subject: raw task id and the "code-id" full id, mailto
            // links for creator, editor and receivers, plus the lifetime history, the coordination
            // link and the creator email link.
            StringBuilder messageReplacer = new StringBuilder(message);
            messageReplacer.Replace("%id%", taskId);
            messageReplacer.Replace("%fullid%", taskFullId);
            messageReplacer.Replace("%projectid%", projectId);
            messageReplacer.Replace("%projectcode%", projectCode);
            messageReplacer.Replace("%name%", name);
            messageReplacer.Replace("%description%", descriptionClosed);
            messageReplacer.Replace("%executors%", executorClosed);
            messageReplacer.Replace("%executorgroup%", executorGroup);
            messageReplacer.Replace("%executorgroupname%", executorGroupName);
            messageReplacer.Replace("%executorgroupleader%", executorGroupLeader);
            messageReplacer.Replace("%participants%", participantClosed);
            messageReplacer.Replace("%categories%", categoryClosed);
            messageReplacer.Replace("%assets%", assets);
            messageReplacer.Replace("%priority%", priorityClosed);
            messageReplacer.Replace("%status%", status);
            messageReplacer.Replace("%project%", project);
            messageReplacer.Replace("%milestone%", milestoneClosed);
            messageReplacer.Replace("%lastcomments%", lastCommentsClosed);
            messageReplacer.Replace("%created%", created);
            messageReplacer.Replace("%changed%", changed);
            messageReplacer.Replace("%deadline%", deadlineClosed);
            messageReplacer.Replace("%tester%", tester);
            messageReplacer.Replace("%creatoremaillink%", testerEmailLink);
            messageReplacer.Replace("%editor%", editor);
            messageReplacer.Replace("%hours%", timeLossClosed);
            messageReplacer.Replace("%expenses%", laborCostsClosed);
            messageReplacer.Replace("%systempath%", systemPath);
            messageReplacer.Replace("%notificationreceivers%", notificationReceivers);
            messageReplacer.Replace("%lifetime%", taskLifetime);
            messageReplacer.Replace("%attachments%", filesClosed);
            messageReplacer.Replace("%recommendedaction%", recommendedAction);
            messageReplacer.Replace("%reaction%", reactionDateClosed);
            messageReplacer.Replace("%evaluation%", evaluationUrl);
            messageReplacer.Replace("%evaluationvalue%", evaluateValue);
            messageReplacer.Replace("%creatordepartment%", testerDepartment);
            messageReplacer.Replace("%creatorposition%", testerPosition);
            messageReplacer.Replace("%creatorphone%", testerPhone);
            messageReplacer.Replace("%coordination%", reconciliationMacros);
            messageReplacer.Replace("%coordinators%", coordinatorsClosed);
            messageReplacer.Replace("%expectscoordinationof%", reconciliationsAllCoordinators);
            messageReplacer.Replace("%type%", type);
            messageReplacer.Replace("%reaction_escalation_value%", reactionEscalationValue);
            messageReplacer.Replace("%resolution_escalation_value%", resolutionEscalationValue);

            // Templates can hold a creation section between %createstart% and %createend% and a
            // change section between %changestart% and %changeend%. For an assignment the change
            // section is removed and the creation markers are dropped; otherwise the reverse
            // happens.
            string remMessageTag1;
            string remMessageTag2;
            if (events.Exists(NotificationEvent.AssignToTask))
            {
                remMessageTag1 = "%changestart%";
                remMessageTag2 = "%changeend%";

                messageReplacer.Replace("%createstart%", "");
                messageReplacer.Replace("%createend%", "");
            }
            else
            {
                remMessageTag1 = "%createstart%";
                remMessageTag2 = "%createend%";

                messageReplacer.Replace("%changestart%", "");
                messageReplacer.Replace("%changeend%", "");
            }

            message = messageReplacer.ToString();
            // Only the first such section is cut. Example: with "%createstart%" at index 10 and
            // "%createend%" (11 characters) at index 50, len = 50 - 10 + 11 = 51, removing
            // everything from the start marker through the end marker. With no start marker, ind
            // is -1 and nothing is removed.
            var ind = message.IndexOf(remMessageTag1);
            var len = message.IndexOf(remMessageTag2) - ind + remMessageTag2.Length;
            if (ind > -1 && len > -1)
            {
                message = message.Remove(ind, len);
            }

            // Push bodies have every HTML tag stripped, so the <br/> and link markup built above
            // turn into plain text.
            Body = templateType == NotificationTemplateType.Push ? Regex.Replace(message, "<[^>]+>", string.Empty) : message;

            #region notification parameters

            if (templateType == NotificationTemplateType.Email)
            {
                // Recipient reads "Name<email>", or just the email when the user has no name.
                Recipient = _user.Name != null
                    ? _user.Name + "<" + _user.Email + ">"
                    : _user.Email;

                // When externalSystemNumberTemplateChecker finds an external number in the task
                // name, that number is moved to the front of the subject, and any copy already in
                // the subject is removed.
                var str = externalSystemNumberTemplateChecker.Check(name);
                if (!string.IsNullOrEmpty(str))
                {
                    messageSubject = messageSubject.Replace(str, "");
                    messageSubject = str + " " + messageSubject;
                }
                // Subjects longer than 500 characters are cut to their first 499.
                Subject = messageSubject.Length > 500 ? messageSubject.Substring(0, 499) : messageSubject;
            }

            if (templateType == NotificationTemplateType.Sms)
            {
                Subject = ResourceHelper.GeneralResource("Notificationrule", "SMSNotification", "SMS уведомление");
                Recipient = _user.MobilePhone;
                // With CutMessage set, a body of 70 or more characters is cut to its first 68;
                // line breaks are then removed whether or not it was cut.
                if (template.CutMessage && Body.Length >= 70)
                {
                    Body = Body.Substring(0, 68);
                }
                Body = Body.Replace("\r", "").Replace("\n", "");
            }

            if (templateType == NotificationTemplateType.Push)
            {
                // Push uses the literal recipient "token" and, with CutMessage set, cuts bodies of
                // 230 or more characters to 229 before removing line breaks.
                Subject = ResourceHelper.GeneralResource("Notificationrule", "PushNotification", "Push уведомление");
                Recipient = "token";
                if (template.CutMessage && Body.Length >= 230)
                {
                    Body = Body.Substring(0, 229);
                }
                Body = Body.Replace("\r", "").Replace("\n", "");
            }

            #endregion

            // Deadline and reaction dates are reported only for their matching events, so the
            // caller can tell which deadline triggered the notification.
            DeadlineDate = events.Exists(NotificationEvent.DeadlineReached) && _task.Deadline != null ? _task.Deadline : null;
            ReactionDate = events.Exists(NotificationEvent.ReactionReached) && _task.ReactionDate != null ? _task.ReactionDate : null;
            SentDate = null;
            TaskId = _task.Id;
        }

        /// <summary>
        /// For a null user, returns "" when a link is wanted and the AlraNix resource text
        /// otherwise. A user with an email gets a mailto link whose text is the email (isEmailLink)
        /// or the name. A user without an email gets "" or the plain name.
        /// </summary>
        private string GetEmailOrName(User user, bool isEmailLink = false)
        {
            if (user == null)
            {
                return isEmailLink
                    ? ""
                    : $"{ResourceHelper.GeneralResource("Notificationrule", "AlraNix", "AlraNix")}";
            }

            return user.Email != null
                ? $"<a href=\"mailto:{user.Email}\">{(isEmailLink ? user.Email : user.Name)}</a>"
                : isEmailLink ? "" : user.Name;
        }

        /// <summary>
        /// Returns null for empty input. It drops the [SYSTEM] marker and turns [/SYSTEM] into a
        /// line break plus "&lt;/br&gt;", then removes any block opened and closed by the same
        /// bracketed name. Example: "[x]note[/x]Done" becomes "Done". If nothing remains it returns
        /// null, which callers treat as having no comment.
        /// </summary>
        private static string ClearComment(string comment)
        {
            if (string.IsNullOrEmpty(comment))
            {
                return null;
            }
            comment = comment.Replace("[SYSTEM]", "").Replace("[/SYSTEM]", Environment.NewLine + "</br>");
            // The \1 back-reference makes a block end only at the closing tag with the same name
            // as its opening tag.
            comment = new Regex(@"\[(.+?)\](.+?)\[/\1\]").Replace(comment, string.Empty);
            return !string.IsNullOrEmpty(comment) ? comment : null;
        }

        /// <summary>
        /// Builds two comma-joined summaries of what happened: a full one with every event, and a
        /// short one keeping only the events the recipient's rule subscribes to. It returns them as
        /// "full|short". Each fragment starts with ", " so the list can be joined and the leading
        /// comma trimmed at the end.
        /// </summary>
        private static string GetDescriptions(AlraNixDataContext dc, NotificationEvent events, User user, Task task, UpdatedColumns updatedColumns,
            bool isClient, bool isPublicComment, NotificationTemplateType templateType)
        {
            string str;
            var shortDescription = new StringBuilder();
            var descriptions = new StringBuilder();

            // The rule, from NotificationSender.GetNotificationRule, decides which events reach
            // the short text; without a rule every event does.
            var specifiedRule = NotificationSender.GetNotificationRule(task, user, null, dc);

            // A manual notification with no rule only says the recipient was assigned to the task
            // (TaskEscalated resource), in both texts.
            if (specifiedRule == null && events.Exists(NotificationEvent.ManualNotification))
            {
                str = ", " + ResourceHelper.GeneralResource("Notificationrule", "TaskEscalated", "назначены на заявку");
                descriptions.Append(str);
                shortDescription.Append(str);
            }
            else
            {
                if (specifiedRule != null && specifiedRule.AssignToTask)
                {
                    // The assignment text is added only when the rule tracks assignments and
                    // NotificationSender.UserAssignedToTask confirms this user was assigned.
                    if (NotificationSender.UserAssignedToTask(dc, task, user, events))
                    {
                        string assignEvent = null;
                        // A single history row means the task was just created: the creation text
                        // is used, followed by the recipient's role text unless they are the
                        // opener.
                        if (task.TaskHistories.Count() == 1)
                        {
                            assignEvent = ResourceHelper.GeneralResource("Notificationrule", "AssignToTaskCreator", "создана новая заявка");
                            if (NotificationSender.GetRoleAssignTask(specifiedRule.AssignToTask, dc, user, task) != RoleInEvent.Opener)
                                assignEvent +=  ", " + NotificationSender.GetMsgRoleAssignTask(specifiedRule.AssignToTask, dc, user, task);
                        }
                        else
                        {
                            assignEvent = NotificationSender.GetMsgRoleAssignTask(specifiedRule.AssignToTask, dc, user, task);
                        }
                        str = ", " + assignEvent;
                        descriptions.Append(str);
                        shortDescription.Append(str);
                    }
                }
                if (events.Exists(NotificationEvent.StatusChanged))
                {
                    str = ", " + ResourceHelper.GeneralResource("Task", "Status", "статус") + ": " + task.Status.NameXml.GetCurrentLanguageText();
                    descriptions.Append(str);
                    // The short text includes the status only without a rule, or when the rule's
                    // status list contains the task's current status; an empty list leaves it out.
                    if (specifiedRule == null || specifiedRule.NotificationStatuses.Count > 0 && specifiedRule.NotificationStatuses.Any(ns => ns == task.StatusId))
                    {
                        shortDescription.Append(str);
                    }
                }
                if (events.Exists(NotificationEvent.ExecutorsChanged))
                {
                    str = ", " + ResourceHelper.GeneralResource("Notificationrule", "ChangedListExecutors", "изменился список исполнителей");
                    descriptions.Append(str);
                    if (specifiedRule == null || specifiedRule.ExecutorsChanged)
                    {
                        shortDescription.Append(str);
                    }
                }
                if (events.Exists(NotificationEvent.ExecutorGroupChanged))
                {
                    str = ", " + ResourceHelper.GeneralResource("Notificationrule", "ChangedGroupExecutors", "изменилась группа исполнителей");
                    descriptions.Append(str);
                    if (specifiedRule == null || specifiedRule.ExecutorGroupChanged)
                    {
                        shortDescription.Append(str);
                    }
                }
                if (events.Exists(NotificationEvent.ParticipantsChanged))
                {
                    str = ", " + ResourceHelper.GeneralResource("Notificationrule", "ChangedListObservers", "изменился список наблюдателей");
                    descriptions.Append(str);
                    if (specifiedRule == null || specifiedRule.ParticipantsChanged)
                    {
                        shortDescription.Append(str);
                    }
                }
                if (events.Exists(NotificationEvent.CoordinatorsChanged))
                {
                    str = ", " + ResourceHelper.GeneralResource("Notificationrule", "ChangedListCoordinators", "изменился список согласующих");
                    descriptions.Append(str);
                    if (specifiedRule == null || specifiedRule.CoordinatorsChanged)
                    {
                        shortDescription.Append(str);
                    }
                }
                // The "changes highlighted" note goes only into the full text, and is left out for
                // assignments and push notifications, where no highlight classes are shown.
                if (!events.Exists(NotificationEvent.AssignToTask) && templateType != NotificationTemplateType.Push)
                {
                    descriptions.Append(" (" + ResourceHelper.GeneralResource("Notificationrule", "ChangesHighlighted", "изменения выделены цветом") + ")");
                }
                // The full text lists each changed column group, while the short text gets one
                // generic EditTask phrase when the rule subscribes to task changes.
                if (events.Exists(NotificationEvent.TaskChanged))
                {
                    var sb = new StringBuilder();
                    if (updatedColumns.Exists(UpdatedColumns.ServiceChange))
                    {
                        sb.Append(", " + ResourceHelper.GeneralResource("Notificationrule", "ChangedService", "изменился сервис"));
                    }
                    if (updatedColumns.Exists(UpdatedColumns.NameChanged) ||
                        updatedColumns.Exists(UpdatedColumns.DeadlineChanged) ||
                        updatedColumns.Exists(UpdatedColumns.DescriptionChanged) ||
                        updatedColumns.Exists(UpdatedColumns.ReactionChanged))
                    {
                        sb.Append(", " + ResourceHelper.GeneralResource("Notificationrule", "ChangedProperties", "изменились свойства"));
                    }
                    if (updatedColumns.Exists(UpdatedColumns.CategoriesChanged))
                    {
                        sb.Append(", " + ResourceHelper.GeneralResource("Notificationrule", "ChangedCategory", "изменились категории"));
                    }
                    if (updatedColumns.Exists(UpdatedColumns.PriorityChanged))
                    {
                        sb.Append(", " + ResourceHelper.GeneralResource("Notificationrule", "ChangedPriority", "изменился приоритет"));
                    }
                    if (updatedColumns.Exists(UpdatedColumns.FileListChanged))
                    {
                        sb.Append(", " + ResourceHelper.GeneralResource("Notificationrule", "ChangedListFiles", "изменился список файлов"));
                    }
                    if (updatedColumns.Exists(UpdatedColumns.MilestoneChanged))
                    {
                        sb.Append(", " + ResourceHelper.GeneralResource("Notificationrule", "ChangedPhaseFormat", "изменился <span class=\"changed\">этап сервиса</span>"));
                    }
                    if (updatedColumns.Exists(UpdatedColumns.TaskExpensesChanged))
                    {
                        sb.Append(", " + ResourceHelper.GeneralResource("Notificationrule", "ChangedLaborCosts", "изменились <span class=\"changed\">трудозатраты</span>"));
                    }
                    if (updatedColumns.Exists(UpdatedColumns.CompletionStatusChanged))
                    {
                        sb.Append(", " + ResourceHelper.GeneralResource("Notificationrule", "ChangedPerformanceTask", "изменился <span class=\"changed\">% выполнения заявки</span>"));
                    }

                    descriptions.Append(sb);
                    if (specifiedRule == null || specifiedRule.TaskChanged)
                    {
                        shortDescription.Append(", " + ResourceHelper.GeneralResource("Notificationrule", "EditTask", "изменилась заявка"));
                    }
                }
                if (events.Exists(NotificationEvent.NewComments) &&
                    (events.Exists(NotificationEvent.NewComments)))
                { 
                    // Comments that a client may not see are left out of both texts.
                    if (isPublicComment || !isClient)
                    {
                        str = ", " + ResourceHelper.GeneralResource("Notificationrule", "AddComment", "добавлен комментарий");
                        descriptions.Append(str);
                        if (specifiedRule == null || specifiedRule.NewComments)
                            shortDescription.Append(str);
                    }
                }
                if (events.Exists(NotificationEvent.DeadlineReached))
                {
                    str = ", " + ResourceHelper.GeneralResource("Notificationrule", "ExpiredTask", "истек срок заявки");
                    descriptions.Append(str);
                    if (specifiedRule == null || specifiedRule.DeadlineReached)
                    {
                        shortDescription.Append(str);
                    }
                }
                if (events.Exists(NotificationEvent.ReactionReached))
                {
                    str = ", " + ResourceHelper.GeneralResource("Notificationrule", "ExpiredReactionTask", "время реакции истекло");
                    descriptions.Append(str);
                    if (specifiedRule == null || specifiedRule.ReactionReached)
                    {
                        shortDescription.Append(str);
                    }
                }
                if (events.Exists(NotificationEvent.TaskCoordinated))
                {
                    str = ", " + ResourceHelper.GeneralResource("Notificationrule", "TaskCoordinated", "заявка согласована");
                    descriptions.Append(str);
                    if (specifiedRule == null || specifiedRule.TaskCoordinated)
                    {
                        shortDescription.Append(str);
                    }
                }
                // Evaluation always reaches the short text, whatever the rule says.
                if (events.Exists(NotificationEvent.TaskEvaluated))
                {
                    str = ", " + ResourceHelper.GeneralResource("Notificationrule", "TaskEvaluated", "заявка оценена");
                    descriptions.Append(str);
                    shortDescription.Append(str);
                }
            }

            str = descriptions.ToString();
            // Example: ", status: Open, comment added" becomes "Status: Open, comment added". The
            // leading comma is trimmed and the first letter capitalised when more than one
            // character remains.
            descriptions.Clear().Append(str.Trim().TrimStart(',').Trim());
            if (descriptions.Length > 1)
            {
                descriptions[0] = char.ToUpper(descriptions[0]);
            }

            str = shortDescription.ToString();
            shortDescription.Clear().Append(str.Trim().TrimStart(',').Trim());

            if (shortDescription.Length > 1)
            {
                shortDescription[0] = char.ToUpper(shortDescription[0]);
            }
            else
            {
                // When nothing reached the short text, it takes the full text up to its first
                // comma. Example: a full text of "Status: Open, comment added" gives a short text
                // of "Status: Open".
                shortDescription.Append(descriptions.ToString().Split(',')[0]);
            }
            descriptions.Append('.');
            shortDescription.Append('.');

            // Both parts end with '.', e.g. "Status: Open, comment added.|Comment added."; the
            // constructor splits this on '|'.
            return descriptions.Append('|').Append(shortDescription).ToString();
        }

        /// <summary>
        /// Callback for %mark{"Label", 5}%. It builds a mailto link that, when clicked, opens a
        /// mail to the service's address whose subject carries the mark, task and user. Any failure
        /// leaves a single space in place of the macro.
        /// </summary>
        private string FuncSetMarkByEmailLink(Match m)
        {
            string result = " ";
            if (m.Success)
            {
                string name = null;
                string value = null;
                Group g = m.Groups[1];
                // Reads a quoted label and a digit run, e.g. "\"Good\", 5" gives name "Good" and
                // value "5". Without a match, the label falls back to the EvaluateTask resource
                // text and the value stays null.
                var regex = new Regex("(\".*?\")\\s*,\\s*(\\d*)\\s*");
                if (regex.IsMatch(g.Value))
                {
                    var gr = regex.Matches(g.Value)[0].Groups;
                    name = gr[1].Value.Replace('"', ' ').Trim();
                    value = gr[2].Value;
                }
                if (string.IsNullOrEmpty(name))
                {
                    name = ResourceHelper.GeneralResource("Notificationrule", "EvaluateTask", "Оцените заявку");
                }
                StringBuilder sb = new StringBuilder();
                try
                {
                    // The payload "mark|taskId|userId" is passed through FormatHelper.XorStrings
                    // and URL-encoded into the mail subject after "setEv:".
                    var temp = FormatHelper.XorStrings($"{value}|{_task.Id}|{_user.Id}", null);
                    // The sender address is the service's EmailFrom; if that is missing, it is the
                    // EmailFrom of the service's SMTP entry or, failing that, the default SMTP
                    // entry.
                    var smtp = _task.Service.Smtp ?? _dc.Smtps.Where(s => s.IsDefault).FirstOrDefault();
                    var emailFrom = _task.Service.EmailFrom ?? (smtp != null ? smtp.EmailFrom : null);
                    // "%23" is the percent-encoded '#', so the task number stays inside the mailto
                    // subject.
                    var subject = $"{ResourceHelper.GeneralResource("Task", "Evaluation", "Оценка заявки")} %23{_task.Id} setEv:{System.Net.WebUtility.UrlEncode(temp)}";
                    result = sb.Append($"<a href=\"mailto:{emailFrom}?subject={subject}\">{name}</a>").ToString();
                }
                catch { }
            }
            return result;
        }

        /// <summary>
        /// Callback for %changestatus{3}mark{"Label", 5}%. The first group gives the status id from
        /// its first digit run, and the second gives label and mark as in FuncSetMarkByEmailLink.
        /// The payload is "stateId|mark|taskId|userId", e.g. "3|5|1024|57".
        /// </summary>
        private string FuncChangeStatusSetMarkByEmailLink(Match m)
        {
            string result = " ";
            if (m.Success)
            {
                string name = null;
                string value = null;
                string stateId = null;
                Group g = m.Groups[1];
                Group gg = m.Groups[2];
                var regex = new Regex(@"(\d+)");
                if (regex.IsMatch(g.Value))
                {
                    stateId = regex.Matches(g.Value)[0].Groups[1].Value;
                }
                var nameAndValueRegex = new Regex("(\".*?\")\\s*,\\s*(\\d*)\\s*");
                if (nameAndValueRegex.IsMatch(gg.Value))
                {
                    var gr = nameAndValueRegex.Matches(gg.Value)[0].Groups;
                    name = gr[1].Value.Replace('"', ' ').Trim();
                    value = gr[2].Value;
                }

                if (string.IsNullOrEmpty(name))
                {
                    name = ResourceHelper.GeneralResource("Notificationrule", "EvaluateTask", "Оцените заявку");
                }
                StringBuilder sb = new StringBuilder();
                try
                {
                    var temp = FormatHelper.XorStrings($"{stateId}|{value}|{_task.Id}|{_user.Id}", null);
                    var smtp = _task.Service.Smtp ?? _dc.Smtps.Where(s => s.IsDefault).FirstOrDefault();
                    var emailFrom = _task.Service.EmailFrom ?? (smtp != null ? smtp.EmailFrom : null);
                    var subject = $"{ResourceHelper.GeneralResource("Task", "Evaluation", "Оценка заявки")} #{_task.Id} setEv:{System.Net.WebUtility.UrlEncode(temp)}";
                    result = sb.Append($"<a href=\"mailto:{emailFrom}?subject={subject}\">{name}</a>").ToString();
                }
                catch { }
            }
            return result;
        }

        /// <summary>
        /// Callback for %changestatus{"Label",3}setmark{2}%. It yields a link to
        /// Task/ChangeStatusSetMark carrying the RSA-encrypted payload
        /// "stateId|evaluationId|taskId|userId", e.g. "3|2|1024|57", encrypted and made path-safe
        /// as in the constructor's evaluation links.
        /// </summary>
        private string FuncChangeStatusSetMark(Match m)
        {
            string result = " ";
            if (m.Success)
            {
                string name = null;
                string stateId = null;
                string evaluateId = null;
                var evaluate = _dc.Evaluations.Where(e => e.isArchive == false).OrderBy(e => e.Number).ToList();
                Group g = m.Groups[1];
                Group gg = m.Groups[2];
                // Every part is optional, so this pattern always matches: "\"Close\",3" gives
                // label "Close" and status "3", and a bare "3" gives an empty label.
                var regex = new Regex("(\".*?\")?,?(\\d*)?");
                if (regex.IsMatch(g.Value))
                {
                    var group = regex.Matches(g.Value)[0].Groups;
                    name = group[1].Value.Replace('"', ' ').Trim();
                    stateId = group[2].Value;
                }
                var reg = new Regex(@"(\d+)");
                if (reg.IsMatch(gg.Value))
                {
                    var group = reg.Matches(gg.Value)[0].Groups;
                    evaluateId = group[1].Value;
                }
                // With no label, the link text is the name of the evaluation with that id if it is
                // not archived, and otherwise the "Change status" resource text.
                if (string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(evaluateId))
                {
                    name = evaluate.Any(e => e.Id.ToString() == evaluateId) ? evaluate.First(e => e.Id.ToString() == evaluateId).NameXml.GetCurrentLanguageText() : ResourceHelper.GeneralResource("Notificationrule", "Change status", "Изменить статус");
                }
                else if (string.IsNullOrEmpty(name))
                {
                    name = ResourceHelper.GeneralResource("Notificationrule", "Change status", "Изменить статус");
                }
                StringBuilder sb = new StringBuilder();
                try
                {
                    RSACryptoServiceProvider rsaProvider = new RSACryptoServiceProvider();
                    string publicKey = Encoding.GetEncoding("iso-8859-1").GetString(Convert.FromBase64String(ConfigurationHelper.AppSettings["publicRSAKey"]));
                    rsaProvider.FromXmlString(publicKey);

                    var dataRow = $"{stateId}|{evaluateId}|{_task.Id}|{_user.Id}";

                    var dataValueEncode = Encoding.ASCII.GetBytes(dataRow);
                    byte[] encryptValue = rsaProvider.Encrypt(dataValueEncode, false);

                    result = sb.Append(string.Format("<a href=\"{0}/Task/ChangeStatusSetMark/{1}\">{2}</a>", _systemPath, Convert.ToBase64String(encryptValue).Replace("/", "|").Replace("+", "{"), name)).ToString();
                }
                catch { }
            }
            return result;
        }

        /// <summary>
        /// Callback for %extendedfield{12}%. It renders the value of the task type's field whose id
        /// is the first digit run in the braces, and returns "" if no such field exists for the
        /// task's type. Any exception logs an error row and then falls through, so the generic
        /// macro-format error row below is logged too and "" is returned.
        /// </summary>
        private string FuncGetExtendedField(Match m)
        {
            int fieldId;
            if (m.Success && int.TryParse(new Regex(@"(\d+)").Match(m.Groups[1].Value).Value, out fieldId))
                try
                {
                    string fieldValue = string.Empty;
                    var fields = _dc.TaskTypeFields.FirstOrDefault(ttf => ttf.Id == fieldId && ttf.TypeId == _task.TypeId);
                    if (fields != null)
                    {
                        // File fields list the task's non-deleted files for that field as links to
                        // task/viewfile, one per line; with no files the value is empty.
                        if (fields.FieldTypeId == (int)FieldType.File)
                        {
                            var res = _dc.TaskFiles.Where(f => f.TaskId == _task.Id && f.FieldId == fieldId && !f.IsDeleted).Select(f => new { Id = f.Id, Name = f.Name }).ToList();
                            if (!res.Any())
                            {
                                fieldValue = string.Empty;
                            }
                            List<string> linkList = new List<string>();
                            foreach (var file in res)
                            {
                                linkList.Add($"<a class=\"noul\" href=\"{ _systemPath.TrimEnd(new[] { '/' })}/task/viewfile/{file.Id}\" target=\"_blank\">{file.Name}</a>");
                            }
                            fieldValue = string.Join("<br />", linkList);
                        }
                        else
                        {
                            // Every other field type is rendered by Task.GetAttribute, using the
                            // recipient's time zone and the base path.
                            fieldValue = _task.GetAttribute(fieldId, fields, _timeZoneId, _systemPath, false);
                        }
                        switch (fields.FieldTypeId)
                        {
                            // For type 4, "true", "да" or the Common.Yes resource text becomes the
                            // Common Yes text, and anything else becomes No.
                            case 4:
                                if (fieldValue.ToLower() == "true" || fieldValue.ToLower() == "да" || fieldValue == ResourceHelper.GeneralResource("Common.Yes"))
                                {
                                    fieldValue = ResourceHelper.GeneralResource("Common", "Yes");
                                }
                                else
                                {
                                    fieldValue = ResourceHelper.GeneralResource("Common", "No");
                                }
                                break;
                            // For type 5 a numeric value is a combo-box entry id and is replaced
                            // by that entry's name; First throws when the id is unknown, which
                            // lands in the catch below.
                            case 5:
                                int comboboxValueId;
                                if (int.TryParse(fieldValue, out comboboxValueId))
                                {
                                    fieldValue = _dc.TaskTypeComboBoxes.First(ttcb => ttcb.Id == comboboxValueId).NameXml.GetCurrentLanguageText();
                                }
                                break;
                        }
                    }
                    return fieldValue;
                }
                catch (Exception e1)
                {
                    var eventLog = new EventLog
                    {
                        Date = DateTime.Now,
                        Name_EN = "Error",
                        Name_RU = "Ошибка",
                        Description_RU = $"Ошибка при получении значения дополнительного поля. FieldId = {fieldId}, TaskId = {_task.Id}",
                        Description_EN = $"Error in getting value of addditional field. FieldId = {fieldId}, TaskId = {_task.Id}",
                        TypeId = (int)EventLogType.CreateNotificationError
                    };
                    try
                    {
                        _dc.EventLog.Add(eventLog);
                        // Rows are only added to the context when _isExternal is false; any
                        // logging failure is ignored, so rendering never stops because of the log.
                        if (_isExternal)
                            _dc.SubmitChanges();
                    }
                    catch
                    { }
                }
            // Reached when the match failed or the braces held no number, and also after an
            // exception above.
            var eventLog1 = new EventLog
            {
                Date = DateTime.Now,
                Name_EN = "Error",
                Name_RU = "Ошибка",
                Description_RU = $"Ошибка в формате макроса дополнительного поля при генерации уведомления для заявки №{_task.Id}",
                Description_EN = $"Error in template macros for extended field when generating a notification for the application # {_task.Id}",
                TypeId = (int)EventLogType.CreateNotificationError
            };
            try
            {
                _dc.EventLog.Add(eventLog1);
                if (_isExternal)
                    _dc.SubmitChanges();
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// Callback for %onlychangestatus{"Label",3}%. It builds the same ChangeStatusSetMark link
        /// as FuncChangeStatusSetMark, with an empty evaluation slot, e.g. the payload
        /// "3||1024|57". A group containing "setmark" is not parsed, so the label falls back to
        /// "Change status" and the status id stays null.
        /// </summary>
        private string FuncOnlyChangeStatus(Match m)
        {
            string result = " ";
            if (m.Success)
            {
                string name = null;
                string stateId = null;
                Group g = m.Groups[1];
                var regex = new Regex("(\".*?\")?,?(\\d*)?");
                if (!Regex.IsMatch(g.Value, "setmark"))
                {
                    if (regex.IsMatch(g.Value))
                    {
                        var gr = regex.Matches(g.Value)[0].Groups;
                        name = gr[1].Value.Replace('"', ' ').Trim();
                        stateId = gr[2].Value;
                    }
                }

                if (string.IsNullOrEmpty(name))
                {
                    name = ResourceHelper.GeneralResource("Notificationrule", "Change status", "Изменить статус");
                }
                StringBuilder sb = new StringBuilder();
                try
                {
                    RSACryptoServiceProvider rsaProvider = new RSACryptoServiceProvider();
                    string publicKey = Encoding.GetEncoding("iso-8859-1").GetString(Convert.FromBase64String(ConfigurationHelper.AppSettings["publicRSAKey"]));
                    rsaProvider.FromXmlString(publicKey);

                    var dataRow = $"{stateId}|{string.Empty}|{_task.Id}|{_user.Id}";

                    var dataValueEncode = Encoding.ASCII.GetBytes(dataRow);
                    byte[] encryptValue = rsaProvider.Encrypt(dataValueEncode, false);
                    result = sb.Append(string.Format("<a href=\"{0}/Task/ChangeStatusSetMark/{1}\">{2}</a>", _systemPath, Convert.ToBase64String(encryptValue).Replace("/", "|").Replace("+", "{"), name)).ToString();
                }
                catch { }
            }
            return result;
        }
    }
}

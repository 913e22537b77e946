/*
 * Stores a rule that turns one template ticket into new tickets on a daily, weekly, monthly or
 * annual schedule. InitRule loads the template and fills the display-only properties, and
 * GenerateTask calls it again itself. GenerateTask copies the template into a new ticket tracked
 * by the passed context. It then moves NextCreateDate forward through RecalculateNextCreateDate
 * and, for count-limited rules, lowers MaxRepeats. GenerateTasks repeats this, saves, then sets
 * notification flags and saves again, so the rule's NextCreateDate and MaxRepeats change on each
 * generated ticket.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Text;
using System.Transactions;
using AlraNix.Domain.Exceptions;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models.Base;
using AlraNix.Domain.Notifications;
using System;
using System.Collections.Generic;
using AlraNix.Domain.Services;
using AlraNix.Common.Domain;
using AlraNix.Common.Helpers;
using Microsoft.EntityFrameworkCore;

namespace AlraNix.Domain.Models
{
    /// <summary>
    /// Mapped to the TaskRepeatRule table; every NotMapped member below is derived at run time and
    /// never stored.
    /// </summary>
    [Table("TaskRepeatRule")]
    public class TaskRepeatRule : EntityBase, IEntity
    {
        /// <summary>
        /// Filled only by InitRule from TemplateTaskId; null when that id is zero or negative or no
        /// such ticket exists.
        /// </summary>
        [NotMapped]
		public Task TemplateTask { get; set; }

        /// <summary>
        /// Inverse view over the stored Active flag, so setting Paused to true stores Active as
        /// false.
        /// </summary>
        [NotMapped]
        public bool Paused
        {
            get
            {
                return !Active;
            }
            set
            {
                Active = !value;
            }
        }

        [NotMapped]
        public string TemplateName { get; set; }

        [NotMapped]
        public string ServiceName { get; set; }

        [NotMapped]
        public string PausedHint { get; set; }

        /// <summary>
        /// Opens a fresh context for each loaded rule to fill the derived properties; any exception
        /// is swallowed, so after a failure TemplateTask, TemplateName, ServiceName and PausedHint
        /// can stay null.
        /// </summary>
        public override void OnLoaded()
        {
            try
            {
                using (var dc = new AlraNixDataContext())
                {
                    InitRule(dc);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// All lookups run through the caller's context. ServiceName is empty when there is no
        /// template, when its ServiceId is not positive, or when no service row matches.
        /// </summary>
        public void InitRule(AlraNixDataContext dc)
        {
            // A missing or unset template yields null, so later null checks on TemplateTask
            // report it.
            TemplateTask = TemplateTaskId > 0 && dc.Tasks.Any(t => t.Id == TemplateTaskId) ? dc.Tasks.FirstOrDefault(t => t.Id == TemplateTaskId) : null;
            // For example, TemplateTaskId 12 with name Backup gives "12. Backup"; a found template
            // with an empty name also falls back to the not-exist resource text.
            TemplateName = TemplateTask != null && !string.IsNullOrEmpty(TemplateTask.Name) ? string.Format("{0}. {1}", TemplateTaskId, TemplateTask.Name) : ResourceHelper.GeneralResource("TaskRepeat.TemplateNotExist");
            ServiceName = TemplateTask != null && TemplateTask.ServiceId > 0 ? (dc.Services.Where(s => s.Id == TemplateTask.ServiceId).Select(s => s.Name).FirstOrDefault() ?? "") : "";
            PausedHint = Paused ? ResourceHelper.GeneralResource("TaskRepeat.Paused") : ResourceHelper.GeneralResource("TaskRepeat.Active");
        }

        /// <summary>
        /// Builds a readable summary; commas in the stored value gain a following space, so "1,15"
        /// shows as "1, 15". Daily rules show only RepeatTime, and an unknown PeriodicityType
        /// yields an empty string.
        /// </summary>
        [NotMapped]
        public string RuleString
        {
            get
            {
                var sb = new StringBuilder();
                var periodic = PeriodicityValue ?? ResourceHelper.GeneralResource("Service.NotSpecified");
                periodic = periodic.Replace(",", ", ");
                switch (PeriodicityType)
                {
                    case (int)PeriodType.Daily:
                        sb.Append(RepeatTime);
                        break;
                    case (int)PeriodType.Weekly:
                        // Weekly digits follow DayOfWeek numbering with 0 for Sunday, the same
                        // numbering RecalculateNextCreateDate checks, so "1,3" becomes the Monday
                        // and Wednesday resource names followed by RepeatTime.
                        periodic = periodic.Replace("1", ResourceHelper.GeneralResource("TaskRepeat.Monday"))
                                           .Replace("2", ResourceHelper.GeneralResource("TaskRepeat.Tuesday"))
                                           .Replace("3", ResourceHelper.GeneralResource("TaskRepeat.Wednesday"))
                                           .Replace("4", ResourceHelper.GeneralResource("TaskRepeat.Thursday"))
                                           .Replace("5", ResourceHelper.GeneralResource("TaskRepeat.Friday"))
                                           .Replace("6", ResourceHelper.GeneralResource("TaskRepeat.Saturday"))
                                           .Replace("0", ResourceHelper.GeneralResource("TaskRepeat.Sunday"));
                        sb.AppendFormat("{0} {1}", periodic, RepeatTime);
                        break;
                    // Monthly day numbers and annual day.month pairs are shown as stored, followed
                    // by RepeatTime.
                    case (int)PeriodType.Monthly:
                    case (int)PeriodType.Annually:
                        sb.AppendFormat("{0} {1}", periodic, RepeatTime);
                        break;
                }

                return sb.ToString();
            }

        }

        /// <summary>
        /// Returns the localized period name; any PeriodicityType outside the four known values
        /// gives an empty string.
        /// </summary>
        public string GetRulePeriod()
        {
            switch (PeriodicityType)
            {
                case (int)PeriodType.Daily:
                    return ResourceHelper.GeneralResource("TaskRepeat.Daily");
                case (int)PeriodType.Weekly:
                    return ResourceHelper.GeneralResource("TaskRepeat.Weekly");
                case (int)PeriodType.Monthly:
                    return ResourceHelper.GeneralResource("TaskRepeat.Monthly");
                case (int)PeriodType.Annually:
                    return ResourceHelper.GeneralResource("TaskRepeat.Annually");
                default:
                    return "";
            }
        }

        /// <summary>
        /// Starts the search from the server's current local time.
        /// </summary>
        public void RecalculateNextCreateDate()
        {
            RecalculateNextCreateDate(DateTime.Now);
        }

        /// <summary>
        /// Takes the starting moment into the rule's TimeZone and applies RepeatTime to get a
        /// candidate. It then steps the candidate forward one day at a time until its day fits the
        /// pattern, and stores the result back in local time. Once NextCreateDate is set, every
        /// call moves at least one day, so repeated calls walk from one occurrence to the next; an
        /// unknown PeriodicityType keeps the candidate's day.
        /// </summary>
        public void RecalculateNextCreateDate(DateTime date)
        {
            // Clamping to StartDate keeps any occurrence from being placed before the rule starts.
            if (date < StartDate)
                date = StartDate;

            // The input is treated as server-local time, converted by system zone id into the
            // rule's TimeZone, and passed through ToCustomTime with RepeatTime to form the first
            // candidate.
            var recalculatededDate = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(date, TimeZoneInfo.Local.Id, TimeZone).ToCustomTime(RepeatTime);

            switch (PeriodicityType)
            {
                // The candidate's own day is kept only on the first calculation and only when the
                // input is not later than it. For a rule in the server's zone at 09:00, a first
                // call at 08:00 keeps today; a call at 10:00 moves to tomorrow.
                case (int)PeriodType.Daily:
                    if (NextCreateDate != null || date > recalculatededDate)
                    {
                        recalculatededDate = recalculatededDate.AddDays(1);
                    }
                    break;
                // Values are DayOfWeek numbers; an empty or non-numeric entry makes int.Parse
                // throw FormatException. With "1,3", a Tuesday candidate steps one day to
                // Wednesday and stops.
                case (int)PeriodType.Weekly:
                    var days = PeriodicityValue.Split(',').Select(int.Parse).ToList();
                    if (NextCreateDate != null || !days.Contains((int)recalculatededDate.DayOfWeek) || date > recalculatededDate)
                    {
                        recalculatededDate = recalculatededDate.AddDays(1);
                        while (!days.Contains((int)recalculatededDate.DayOfWeek))
                        {
                            recalculatededDate = recalculatededDate.AddDays(1);
                        }
                    }
                    break;
                // Values are days of the month, checked one calendar day at a time. With "31", a
                // candidate on the 30th of a 30-day month walks through the next month until it
                // reaches a 31st.
                case (int)PeriodType.Monthly:
                    days = PeriodicityValue.Split(',').Select(int.Parse).ToList();
                    if (NextCreateDate != null || !days.Contains(recalculatededDate.Day) || date > recalculatededDate)
                    {
                        recalculatededDate = recalculatededDate.AddDays(1);
                        while (!days.Contains(recalculatededDate.Day))
                        {
                            recalculatededDate = recalculatededDate.AddDays(1);
                        }
                    }
                    break;
                // Each entry is "day.month", for example "1.1,1.7"; from a candidate in March, the
                // loop walks forward to the first of July.
                case (int)PeriodType.Annually:
                    var annualDates = PeriodicityValue.Split(',').Select(x => new { Day = int.Parse(x.Split('.')[0]), Month = int.Parse(x.Split('.')[1]) }).ToList();
                    if (NextCreateDate != null || !annualDates.Any(d => d.Day == date.Day && d.Month == date.Month) || date > recalculatededDate)
                    {
                        recalculatededDate = recalculatededDate.AddDays(1);
                        while (!annualDates.Any(d => d.Day == recalculatededDate.Day && d.Month == recalculatededDate.Month))
                        {
                            recalculatededDate = recalculatededDate.AddDays(1);
                        }
                    }
                    break;
            }

            // A candidate still equal to DateTime.MinValue is rejected with ArgumentException
            // before anything is stored.
            if (recalculatededDate == DateTime.MinValue)
                throw new ArgumentException("Recalculate NextCreateDate Error!");

            // ConvertToTimeZone gets the rule's TimeZone and the local zone id, the reverse pair
            // of the conversion above, so the stored value is compared with server-local times
            // elsewhere.
            NextCreateDate = recalculatededDate.ConvertToTimeZone(TimeZone, TimeZoneInfo.Local.Id);

            if (NextCreateDate != null)
            {
                // This is a final guard. If the converted date falls before the input date, the
                // schedule is advanced again from it, following the rule's pattern.
                if (date > NextCreateDate)
                {
                    // The recursive call starts from the stored value. Because NextCreateDate is
                    // now set, it moves at least one more day, and its own guard compares against
                    // that stored value, not the first input.
                    RecalculateNextCreateDate(NextCreateDate.Value);
                }
            }
        }

        /// <summary>
        /// Uses the current time as the new ticket's creation date rather than the scheduled
        /// occurrence.
        /// </summary>
        public Task GenerateTask(AlraNixDataContext dc, ITaskService taskService) => GenerateTask(dc, false, taskService);

        /// <summary>
        /// Works in a fixed order: refresh the template, reject paused rules, pick the creation
        /// date, enforce end limits, then build the copy. After that it sets service-level dates,
        /// advances the schedule, counts the repeat, records lifetime entries and adds child
        /// tickets. The ticket is added to dc but not saved here, and checks that throw before
        /// dc.Tasks.Add leave no new ticket tracked.
        /// </summary>
        public Task GenerateTask(AlraNixDataContext dc, bool useNextCreateDate, ITaskService taskService)
        {
            InitRule(dc);
            var task = dc.Set<Task>().CreateProxy();

            if (Paused)
                throw new TaskRepeatException("Правило приостановлено.", "Rule is paused.", EventLogType.InternalError, Id);

            if (TemplateTask != null)
            {
                var createDate = DateTime.Now;

                // With scheduling on, Created is the planned occurrence, calculated from now first
                // if the rule has never been calculated, instead of the moment of the call.
                if (useNextCreateDate)
                {
                    if (NextCreateDate == null)
                    {
                        RecalculateNextCreateDate();
                    }

                    if (NextCreateDate != null)
                    {
                        createDate = NextCreateDate.Value;
                    }
                }

                // A null MaxRepeats never equals 0, so a count-limited rule without a number is
                // never reported as exhausted here.
                if (EndType == (int)EndPeriodType.ByMaxRepeatsCount && MaxRepeats == 0)
                    throw new TaskRepeatException(string.Format("Число повторений правила №{0} исчерпано.", Id), string.Format("The number of repeats in rule №{0} exhausted.", Id), EventLogType.InternalError, Id);

                // A null EndDate makes this comparison false, so such a rule never counts as
                // overdue.
                if (EndType == (int)EndPeriodType.ByDate && createDate > EndDate)
                    throw new TaskRepeatException(string.Format("Правило №{0} просрочено.", Id), string.Format("The rule №{0} is overdue.", Id), EventLogType.InternalError, Id);

                // The ticket is linked to this rule through the navigation property rather than by
                // setting an id.
                dc.Tasks.Add(task);
                task.TaskRepeatRule = this;

                // Reference-type values such as Creator, TaskType, Service and Priority are the
                // template's own objects, shared rather than cloned. Editor is the template's
                // creator, and TemplateTask.Priority must not be null because its Id is read
                // below.
                task.Name = TemplateTask.Name;
                task.IssuerId = TemplateTask.IssuerId;
                task.Description = TemplateTask.Description;
                task.Creator = TemplateTask.Creator;
                task.Editor = TemplateTask.Creator;
                task.TaskType = TemplateTask.TaskType;
                task.Service = TemplateTask.Service;
                task.Created = createDate;
                task.CreateByAgent = true;
                task.Changed = createDate;
                task.Priority = TemplateTask.Priority;
                task.PriorityId = TemplateTask.Priority.Id;
                task.Data = TemplateTask.Data;

                // Field values become new rows holding only the listed columns, so editing the
                // generated ticket does not touch the template's rows.
                if (TemplateTask.TaskFieldValues.Any())
                {
                    task.TaskFieldValues.AddRange(TemplateTask.TaskFieldValues.Select(s => new TaskFieldValues { BitValue = s.BitValue, ComboboxId = s.ComboboxId, DateValue = s.DateValue, DeleteDate = s.DeleteDate, FieldId = s.FieldId, NumericValue = s.NumericValue, Value = s.Value }));
                }
                task.MassIncidents = TemplateTask.MassIncidents;

                task.Parent = TemplateTask.Parent;
                task.ParentId = TemplateTask.ParentId;

                // New join rows point at the template's categories, and the cached text joins
                // their names, for example "Network, Printers".
                var categories = TemplateTask.TaskCategories.Select(c => c.Category).ToList();
                task.TaskCategories.AddRange(categories.Select(c => new TaskCategory { Category = c, CategoryId = c.Id }));
                task.Categories = string.Join(", ", categories.Select(c => c.Name).ToArray());

                // Assets get new link rows for the same asset objects; CacheAssets runs only after
                // the links are in place.
                task.TaskAssets.AddRange(TemplateTask.TaskAssets.Select(a => new TaskAsset { Asset = a.Asset }));
                TaskCacheHelper.CacheAssets(task, dc);

                // once generated tasks cant be removed/added to batch
                // so we need to set Batch to new one or it will disappear after editing generated task
                var batch = TaskHelper.GetNextBatchNumber(dc, task);
                // File rows are duplicated with the template's content and authorship but stamped
                // with the batch number fetched just above.
                task.TaskFiles.AddRange(TemplateTask.TaskFiles.Select(f => new TaskFile() { Data = f.Data, Created = f.Created, CreatorId = f.CreatorId, DeletedDate = f.DeletedDate, IsDeleted = f.IsDeleted, Name = f.Name, User = f.User, Batch = batch }));
                TaskCacheHelper.CacheFiles(task, dc);

                // The starting status is the first initial status in the template's workflow; when
                // there is none, or its Status is null, the template's current status is used.
                var templateWorkflow = TemplateTask.GetWorkflow(dc);
                var initialStatuses = templateWorkflow.WorkflowStatuses.Where(s => s.Status.IsInitial);

                var status = initialStatuses.Any() ? initialStatuses.Select(ws => ws.Status).First() ?? TemplateTask.Status : TemplateTask.Status;
                task.Status = status;
                task.StatusId = status.Id;

                // When details are copied, executors, participants and the executor group come
                // from the template. Otherwise, service defaults are applied, and each applied
                // default sets its notification flag.
                if (CopyDetails)
                {
                    var templateTaskExecutors = TemplateTask.TaskExecutors.ToList();

                    if (templateTaskExecutors.Any())
                    {
                        task.TaskExecutors.AddRange(templateTaskExecutors
                            .Select(e => new TaskExecutor { User = e.User }));

                        task.Executors = TemplateTask.Executors;
                    }

                    var templateTaskParticipants = TemplateTask.TaskParticipants.ToList();

                    if (templateTaskParticipants.Any())
                    {
                        task.TaskParticipants.AddRange(templateTaskParticipants
                            .Select(e => new TaskParticipant { User = e.User }));

                        task.Participants = TemplateTask.Participants;
                    }

                    if (TemplateTask.ExecutorGroupId != null)
                    {
                        task.ExecutorGroup = TemplateTask.ExecutorGroup;
                    }
                }
                else
                {
                    // The default helpers return user ids, which are then loaded as users and
                    // linked with both UserId and User set.
                    var templateTaskExecutors = Models.Task.AddDefaultServiceExecutors(dc, task).ToList();

                    if (templateTaskExecutors.Any())
                    {
                        var users = dc.Users.Where(u => templateTaskExecutors.Contains(u.Id)).ToList();

                        task.TaskExecutors.AddRange(users
                            .Select(e => new TaskExecutor { UserId = e.Id, User = e }));

                        task.CacheExecutors(dc);

                        // Flags are combined with OR, so executors, participants and group changes
                        // can all be raised for one ticket.
                        task.ChangesObserver.NotificationEvent |= NotificationEvent.ExecutorsChanged;
                    }

                    var templateTaskParticipants = Models.Task.AddDefaultServiceObservers(dc, task).ToList();

                    if (templateTaskParticipants.Any())
                    {
                        var users = dc.Users.Where(u => templateTaskParticipants.Contains(u.Id)).ToList();

                        task.TaskParticipants.AddRange(users
                            .Select(e => new TaskParticipant { UserId = e.Id, User = e }));

                        task.CacheParticipants(dc);

                        task.ChangesObserver.NotificationEvent |= NotificationEvent.ParticipantsChanged;
                    }

                    var groupTask = Models.Task.AddDefaultServiceExecutorGroup(dc, task);
                    if (groupTask != null)
                    {
                        task.ExecutorGroup = groupTask;
                        task.CacheExecutorGroup(dc);

                        task.ChangesObserver.NotificationEvent |= NotificationEvent.ExecutorGroupChanged;
                    }
                }

                // Deadline and reaction date come from the service level. Reaction and resolution
                // times come from taskService using the service's schedule, so task.Service must
                // be set by this point.
                var siteLevelSettings = task.GetServiceLevel(dc);

                task.Deadline = task.GetDeadlineByPriority(siteLevelSettings);
                task.ReactionDate = task.GetReactionDateByPriority(siteLevelSettings);
                task.ReactionTime = taskService.CalculateReactionTime(task, task.Service.Schedule);
                task.ResolutionTime = taskService.CalculateResolutionTime(task, task.Service.Schedule);

                // The schedule advances from this ticket's creation date. For example, with a
                // daily 09:00 rule and NextCreateDate on Monday at 09:00, the ticket is created
                // Monday and NextCreateDate becomes Tuesday 09:00.
                RecalculateNextCreateDate(createDate);

                // Starting from MaxRepeats 2, two calls succeed and leave 0, so the third is
                // rejected by the exhausted check above; a null value stays null.
                if (EndType == (int)EndPeriodType.ByMaxRepeatsCount)
                    MaxRepeats -= 1;

                task.LastStatusChangedDate = DateTime.Now;
                // Lifetime entries name the template's creator as editor, because no interactive
                // user is involved.
                task.SetStatusAndEditorToLifetime(status.Id, TemplateTask.Creator);
                task.SaveUsersToLifetime();

                // Child-ticket failures are gathered as strings inside the helper and never stop
                // the parent ticket from being returned.
                var errors = CreateComplexOrderTasks(dc, task, taskService);

                return task;
            }

            throw new TaskRepeatException("Заявка шаблон не найдена.", "Ticket template not found", EventLogType.InternalError, Id);
        }

        /// <summary>
        /// For task types that use complex orders, builds one child ticket per configured template,
        /// attaches it to the parent and adds it to dc. Each template runs in its own try, so a
        /// failure adds "name - message" to the list and the loop goes on. A child that throws
        /// never reaches the two Add calls at the end, so it is neither attached nor tracked.
        /// </summary>
        private List<string> CreateComplexOrderTasks(AlraNixDataContext dc, Task parentTask, ITaskService taskService)
        {
            var errors = new List<string>();

            var templates = parentTask.TaskType.TaskTypeComplexOrderTemplate.ToList();
            if (!parentTask.TaskType.UseComplexOrder || (parentTask.TaskType.UseComplexOrder && templates.Count == 0))
            {
                return errors;
            }

            foreach (var template in templates)
            {
                try
                {
                    var task = new Task();

                    // Children are stamped with the current time, not the parent's possibly
                    // scheduled creation date.
                    var createDate = DateTime.Now;

                    task.Name = template.TemplateName;
                    task.IssuerId = parentTask.IssuerId;
                    task.Description = template.TemplateDescription;
                    task.Creator = parentTask.Creator;
                    task.Editor = parentTask.Creator;
                    task.TaskType = template.TaskType;
                    task.Service = template.Service;
                    task.Created = createDate;
                    task.CreateByAgent = true;
                    task.Changed = createDate;
                    task.Priority = parentTask.Priority;

                    // The batch number is fetched but its result is not kept on the child.
                    TaskHelper.GetNextBatchNumber(dc, task);

                    var templateWorkflow = task.GetWorkflow(dc);
                    var initialStatuses = templateWorkflow.WorkflowStatuses.Where(s => s.Status.IsInitial);

                    // With no initial status in the child's workflow, the child falls back to the
                    // rule's template status, not the parent's.
                    var status = initialStatuses.Any() ? initialStatuses.Select(ws => ws.Status).First() ?? TemplateTask.Status : TemplateTask.Status;
                    task.Status = status;
                    task.StatusId = status.Id;

                    var templateTaskExecutors = Models.Task.AddDefaultServiceExecutors(dc, task).ToList();

                    if (templateTaskExecutors.Any())
                    {
                        var users = dc.Users.Where(u => templateTaskExecutors.Contains(u.Id)).ToList();

                        task.TaskExecutors.AddRange(users
                            .Select(e => new TaskExecutor { UserId = e.Id, User = e }));

                        task.CacheExecutors(dc);
                    }

                    var templateTaskParticipants = Models.Task.AddDefaultServiceObservers(dc, task).ToList();

                    if (templateTaskParticipants.Any())
                    {
                        var users = dc.Users.Where(u => templateTaskParticipants.Contains(u.Id)).ToList();

                        task.TaskParticipants.AddRange(users
                            .Select(e => new TaskParticipant { UserId = e.Id, User = e }));

                        task.CacheParticipants(dc);
                    }

                    // The group comes from the first service executor rule for the child's service
                    // that has no category and does have a group.
                    var groupTask = dc.ServiceExecutorRules.Where(x => x.ServiceId == task.ServiceId && x.CategoryId == null && x.ExecutorGroupId != null).Select(x => x.ExecutorGroup).FirstOrDefault();
                    if (groupTask != null)
                    {
                        task.ExecutorGroup = groupTask;
                        task.ExecutorGroupId = groupTask.Id;
                    }

                    var siteLevelSettings = task.GetServiceLevel(dc);

                    task.Deadline = task.GetDeadlineByPriority(siteLevelSettings);
                    task.ReactionDate = task.GetReactionDateByPriority(siteLevelSettings);
                    task.ReactionTime = taskService.CalculateReactionTime(task, task.Service.Schedule);
                    task.ResolutionTime = taskService.CalculateResolutionTime(task, task.Service.Schedule);

                    task.LastStatusChangedDate = DateTime.Now;
                    // As for the parent, lifetime entries name the template's creator as editor.
                    task.SetStatusAndEditorToLifetime(status.Id, TemplateTask.Creator);
                    task.SaveUsersToLifetime();

                    // The child is linked as a subtask and tracked, and both are saved whenever
                    // the caller saves the context.
                    parentTask.Tasks.Add(task);

                    dc.Tasks.Add(task);
                }
                catch (Exception e)
                {
                    errors.Add(template.TemplateName + " - " + e.Message);
                }
            }

            return errors;
        }

        /// <summary>
        /// Builds, without running it, a query over manual transitions of one workflow: no
        /// auto-transition type and no concurrence. A transition matches on the role id, the
        /// creator's user id or one of the user's functional role names. A new ticket, with Id 0,
        /// gets only starting transitions whose FromStatusId is null; an existing one gets those
        /// leaving its current status.
        /// </summary>
        private IQueryable<WorkflowStatusMatrix> GetTaskWorkflowStatusMatrixes(AlraNixDataContext dc, Task task, User user, int roleId, int workflowId, int creatorId)
        {
            var userFunctionalRoles = FunctionalRoleHelper.GetUserRoleNames(dc, task, user).ToArray();
            var exists = task.Id > 0;
            var create = !exists;

            var matrixes = dc.WorkflowStatusMatrixes.Where(wsm => wsm.WorkflowId == workflowId &&
                                                                  wsm.AutoTransitionType == null &&
                                                                  wsm.IsConcurrence == false &&
                                                                  (create ? wsm.FromStatusId == null : wsm.FromStatusId == task.StatusId) &&
                                                                  (wsm.RoleId == roleId || wsm.UserId == creatorId || (wsm.FunctionalRoleClassName != null && userFunctionalRoles.Contains(wsm.FunctionalRoleClassName))));

            if (exists)
            {
                // The previous status is the FromStatusId of the transition with the latest
                // ToStatusDate.
                var prevStatusId = dc.uf_GetTaskStatusTransitions(task.Id).OrderByDescending(t => t.ToStatusDate).Select(t => t.FromStatusId).FirstOrDefault();

                if (prevStatusId != null)
                {
                    // Rows without a role, or with a role but no extra conditions, always stay.
                    // Role rows with conditions stay only when one condition names the previous
                    // status, so a condition on status 5 keeps the row only for tickets that came
                    // from 5.
                    matrixes =
                        matrixes.Where(
                            m =>
                                m.RoleId == null ||
                                (m.RoleId != null && !m.WorkflowAdditionalConditions.Any()) ||
                                (m.RoleId != null && m.WorkflowAdditionalConditions.Any() &&
                                 m.WorkflowAdditionalConditions.Any(wac => wac.StatusId == prevStatusId)));
                }
                else
                {
                    // With no transition history, role rows that carry extra conditions are
                    // dropped entirely.
                    matrixes =
                        matrixes.Where(
                            m =>
                                m.RoleId == null ||
                                (m.RoleId != null && !m.WorkflowAdditionalConditions.Any()));
                }
            }

            return matrixes;
        }

        /// <summary>
        /// Runs GenerateTask count times with scheduling on, so each ticket takes the next
        /// occurrence and lowers the repeat budget. A count of zero or less creates nothing but
        /// still calls both saves. Notifications run only after the first save has gone through,
        /// and their changes are stored by the second.
        /// </summary>
        public List<TaskRepeatException> GenerateTasks(AlraNixDataContext dc, int count, ITaskService taskService)
        {
            var errors = new List<TaskRepeatException>();

            var tasks = new List<Task>();

            for (var i = 0; i < count; i++)
            {
                try
                {
                    tasks.Add(GenerateTask(dc, true, taskService));
                }
                catch (TaskRepeatException e)
                {
                    errors.Add(e);
                }
                catch (Exception e)
                {
                    // A ticket that failed half-way is taken out of the context, so the save below
                    // stores only the finished ones.
                    dc.Tasks.RemoveRange(dc.Tasks.Local.Where(t => t.Id == 0 && t.TaskRepeatRuleId == Id && !tasks.Contains(t)).ToList());
                    // Other exceptions are wrapped with the same message in both language slots
                    // and tagged with this rule's id.
                    errors.Add(new TaskRepeatException(e.Message, e.Message, EventLogType.InternalError, Id));
                }
            }

            dc.SubmitChanges();

            // Flags are rebuilt from each ticket's final collections and replace any set during
            // generation, while UpdatedColumns is reset to None.
            foreach (var task in tasks)
            {
                var notificationEvent = NotificationEvent.None;
                var updatedColumns = UpdatedColumns.None;

                if (task.ExecutorGroup != null)
                {
                    notificationEvent |= NotificationEvent.ExecutorGroupChanged;
                }

                if (task.TaskExecutors.Any())
                {
                    notificationEvent |= NotificationEvent.ExecutorsChanged;
                }

                if (task.TaskParticipants.Any())
                {
                    notificationEvent |= NotificationEvent.ParticipantsChanged;
                }

                if (task.TaskCoordinators.Any())
                {
                    notificationEvent |= NotificationEvent.CoordinatorsChanged;
                }

                task.ChangesObserver.NotificationEvent = notificationEvent;
                task.ChangesObserver.UpdatedColumns = updatedColumns;
                task.ProcessNotifications(true, dc, null);
            }

            dc.SubmitChanges();

            return errors;
        }

        /// <summary>
        /// Returns true only when the given moment is later than the server's current time and its
        /// day fits the pattern. Daily rules need only the future test, and unknown types give
        /// false. For a weekly "1,5" rule, a Friday moment later today is true, while the same
        /// moment after it passes is false.
        /// </summary>
        public bool MustCreateTask(DateTime date)
        {
            switch (PeriodicityType)
            {
                case (int)PeriodType.Daily:
                    if (DateTime.Now < date) return true;
                    break;
                case (int)PeriodType.Weekly:
                    var days = PeriodicityValue.Split(',').Select(int.Parse).ToList();
                    if (days.Contains((int)date.DayOfWeek))
                    {
                        if (DateTime.Now < date) return true;
                    }
                    break;
                case (int)PeriodType.Monthly:
                    days = PeriodicityValue.Split(',').Select(int.Parse).ToList();
                    if (days.Contains(date.Day))
                    {
                        if (DateTime.Now < date) return true;
                    }
                    break;
                case (int)PeriodType.Annually:
                    var annualDates = PeriodicityValue.Split(',').Select(x => new { Day = int.Parse(x.Split('.')[0]), Month = int.Parse(x.Split('.')[1]) }).ToList();
                    if (annualDates.Any(d => d.Day == date.Day && d.Month == date.Month))
                    {
                        if (DateTime.Now < date) return true;
                    }
                    break;
            }

            return false;
        }

        /// <summary>
        /// For annual rules, drops day.month entries that cannot occur, rewrites PeriodicityValue
        /// with the rest and reports whether any remain; other types return true with no checks.
        /// February allows up to day 29 in any year, and other months are checked against the
        /// current year, so "31.4,15.6" becomes "15.6". A month outside 1 to 12 makes the DateTime
        /// constructor throw.
        /// </summary>
        public bool ValidatePeriodicityValue()
        {
            if (PeriodicityType != (int)PeriodType.Annually)
                return true;

            var values = new List<string>();

            foreach (var value in PeriodicityValue.Split(',').ToList())
            {
                var day = int.Parse(value.Split('.')[0]);
                var month = int.Parse(value.Split('.')[1]);

                if (month == 2 && day <= 29)
                {
                    values.Add(value);
                    continue;
                }

                if (new DateTime(DateTime.Now.Year, month, 1).DaysInMonth() >= day)
                {
                    values.Add(value);
                }
            }

            PeriodicityValue = string.Join(",", values.ToArray());

            return values.Any();


        }

        /// <summary>
        /// Starts with an empty ticket collection so a new rule can have generated tickets attached
        /// before it is saved.
        /// </summary>
        public TaskRepeatRule()
        {
            Task = new HashSet<Task>();
        }

        [Key]
        public int Id { get; set; }

        /// <summary>
        /// Zero or less is treated by InitRule as no template.
        /// </summary>
        public int TemplateTaskId { get; set; }

        /// <summary>
        /// Compared against PeriodType values cast to int.
        /// </summary>
        public int PeriodicityType { get; set; }

        /// <summary>
        /// Comma-separated weekday numbers, month days or day.month pairs, depending on
        /// PeriodicityType.
        /// </summary>
        public string PeriodicityValue { get; set; }

        /// <summary>
        /// Given to ToCustomTime to set the occurrence time, and shown as-is in RuleString.
        /// </summary>
        [Required]
        public string RepeatTime { get; set; }

        /// <summary>
        /// Lower bound for schedule calculation; earlier inputs are moved up to it.
        /// </summary>
        public DateTime StartDate { get; set; }

        /// <summary>
        /// Compared against EndPeriodType values; only ByMaxRepeatsCount and ByDate are enforced in
        /// GenerateTask.
        /// </summary>
        public int EndType { get; set; }

        public DateTime? EndDate { get; set; }

        /// <summary>
        /// Remaining repeats, lowered by one for each generated ticket when the rule ends by count.
        /// </summary>
        public int? MaxRepeats { get; set; }

        public bool CopyDetails { get; set; }

        public bool Active { get; set; }

        /// <summary>
        /// Stored in server-local time after conversion from the rule's zone.
        /// </summary>
        public DateTime? NextCreateDate { get; set; }

        /// <summary>
        /// System time zone id used for both conversions in RecalculateNextCreateDate.
        /// </summary>
        public string TimeZone { get; set; }

        /// <summary>
        /// Tickets generated from this rule, linked through their TaskRepeatRule navigation.
        /// </summary>
        [InverseProperty("TaskRepeatRule")]
        public virtual ICollection<Task> Task { get; set; }
    }
}

/*
 * Decides which users of a task are notified about a set of events, picks their templates for each
 * channel, and queues or sends the messages. Rules resolve in three tiers: the user's own rule for
 * the task's service and role, then the service's rule that has no user, then the workflow's rule.
 * ProcessNotification filters users through NotificationRequired. NewGenerateNotification then
 * gathers rules, picks one template per channel via NewGetTemplates and GetTemplatesByRule, and
 * passes each NotificationMail to NewStoreNotification. Email, SMS and push rows wait in the data
 * context until SubmitChanges, while web push, Telegram and WhatsApp messages are sent at once.
 * GetTemplate and StoreNotification form a separate path for email or SMS only.
 */
using AlraNix.Common.Helpers;
using AlraNix.Domain.Enums;
using AlraNix.Domain.Helpers;
using static AlraNix.Domain.Helpers.TaskHelper;
using AlraNix.Domain.Models;
using AlraNix.Domain.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TaskStatus = AlraNix.Domain.Models.Status;

namespace AlraNix.Domain.Notifications
{
    /// <summary>
    /// The class holds no fields, so each call reads rules, settings and users through the dc
    /// passed in and shares no state with other calls.
    /// </summary>
    public static class NotificationSender
    {
        /// <summary>
        /// Builds messages on every channel for each related user whose merged rule accepts the
        /// events, then saves everything with one SubmitChanges. Each message receives the full
        /// related-user list, not only the users that passed the filter.
        /// </summary>
        public static void ProcessNotification(AlraNixDataContext dc, Task task, string lastComments, NotificationEvent events, UpdatedColumns updatedColumns)
        {
            // The list is built once, so the NotificationRequired filter and every message see the
            // same users; the two false flags go to GetRelatedUsers unchanged.
            var users = task.GetRelatedUsers(dc, events, false, false).ToList();
            foreach (var user in users.Where(u => NotificationRequired(dc, u, task, events, false)))
            {
                NewGenerateNotification(dc, users, user, task, updatedColumns, events, lastComments, false);
            }
            // This one SubmitChanges writes the Email, SMS and push rows queued during the loop.
            // Telegram, WhatsApp and web push messages were already sent inside
            // NewStoreNotification.
            dc.SubmitChanges();
        }

        /// <summary>
        /// Sends one fixed template to every given user, as email when isEmail is true and as SMS
        /// otherwise, with no rule lookup and no NotificationRequired check. escalationMacros is
        /// handed to NotificationMail. This overload only adds rows to the context and never calls
        /// SubmitChanges, so the caller must save them.
        /// </summary>
        public static void ProcessNotification(AlraNixDataContext dc, Task task, string lastComments, NotificationEvent events, UpdatedColumns updatedColumns, User[] users, NotificationTemplate template, bool isEmail, string escalationMacros = null)
        {
            // A null template means nothing to send, so no checkers are built and no rows are
            // queued.
            if (template == null) return;
            // Both number checkers are created once and shared by every message built in the loop.
            var externalChecker = new ExternalSystemNumberTemplateChecker(dc);
            var serviceChecker = new SelfSystemNumberTemplateChecker(dc);
            foreach (var user in users)
            {
                // Each message gets the whole recipient array as its user list. The template type
                // follows isEmail, and the same flag, inverted, later marks the stored row as SMS.
                var msg = new NotificationMail(dc, users.ToList(), user, task, lastComments, events, updatedColumns, template,
                    isEmail ? NotificationTemplateType.Email : NotificationTemplateType.Sms, false, false, serviceChecker,
                    externalChecker, escalationMacros, true);

                // Attachments are rebuilt for every user, so each queued row gets its own
                // NotificationAttachment objects. When SetAttachment is off or the task has no
                // files, the list stays empty and StoreNotification adds none.
                var attaches = new List<NotificationAttachment>();
                if (template.SetAttachment)
                {
                    // GetFiles(false) is the same call NewGenerateNotification makes for the All
                    // attachment type. Each tuple maps its first item to FileName and its second
                    // to Data.
                    var files = task.GetFiles(false);
                    if (files != null && files.Any())
                        attaches = files.Select(file => new NotificationAttachment { Data = file.Item2, FileName = file.Item1 }).ToList();
                }

                // !isEmail sets IsSms. StoreNotification silently drops the message when the
                // subject, recipient or body is empty, or when TaskId is -1.
                StoreNotification(dc, msg, !isEmail, attaches);
            }
        }

        /// <summary>
        /// Tells whether the user has just been put on the task in one of their roles, judged
        /// against the old-participant lists kept in the newest TaskLifetime (highest Id). It
        /// returns true on the first role that qualifies, and false when the user has no role or no
        /// role qualifies. GetUserAssignedRolesToTask applies the same tests but collects every
        /// qualifying role.
        /// </summary>
        public static bool UserAssignedToTask(AlraNixDataContext dc, Task task, User user, NotificationEvent events)
        {
            var roles = task.GetUserRolesOnTask(user.Id, dc);
            if (!roles.Any())
            {
                return false;
            }
            // Ordering by Id and taking the last item gives the newest lifetime. When the task has
            // none, every role except Opener fails, because each of those tests requires a
            // lifetime.
            var lastLifeTime = task.TaskLifetimes.OrderBy(tl => tl.Id).LastOrDefault();
            foreach (var role in roles)
            {
                // The role ints are cast to UserRoleOnTask, and values that match no case are
                // passed over.
                switch ((Task.UserRoleOnTask)role)
                {
                    case Task.UserRoleOnTask.Executor:
                        // An executor counts as newly assigned when OldExecutorsIds is empty or
                        // does not contain the user's id. Example: with OldExecutorsIds "3,7",
                        // user 5 gives true and user 7 gives false. Every comma-separated piece
                        // goes through Convert.ToInt32, so the stored list must hold only
                        // integers.
                        if (events.Exists(NotificationEvent.ExecutorsChanged) && lastLifeTime != null
                            && (string.IsNullOrEmpty(lastLifeTime.OldExecutorsIds) || lastLifeTime.OldExecutorsIds.Split(',').All(s => Convert.ToInt32(s) != user.Id)))
                            return true;
                        break;
                    case Task.UserRoleOnTask.ExecutorsGroupOperator:
                        // Unlike the other roles, OldExecutorGroupOperatorIds is not split into a
                        // list. The whole string is compared with the user's id written as text.
                        if (events.Exists(NotificationEvent.ExecutorGroupChanged) && lastLifeTime != null
                            && lastLifeTime.OldExecutorGroupOperatorIds != user.Id.ToString())
                            return true;
                        break;
                    case Task.UserRoleOnTask.InExecutorGroup:
                        if (events.Exists(NotificationEvent.ExecutorGroupChanged) && lastLifeTime != null
                            && (string.IsNullOrEmpty(lastLifeTime.OldExecutorGroupMembersIds) || lastLifeTime.OldExecutorGroupMembersIds.Split(',').All(s => Convert.ToInt32(s) != user.Id)))
                            return true;
                        break;
                    case Task.UserRoleOnTask.Coordinator:
                        // A coordinator can qualify through either of two events. This first test
                        // works like the executor test, applied to OldCoordinatorsIds.
                        if (events.Exists(NotificationEvent.CoordinatorsChanged) && lastLifeTime != null
                            && (string.IsNullOrEmpty(lastLifeTime.OldCoordinatorsIds)
                                || lastLifeTime.OldCoordinatorsIds.Split(',').All(s => Convert.ToInt32(s) != user.Id)))
                            return true;

                        // For CurrentCoordinatorsNotification, the user qualifies when there were
                        // no previous coordinators or when every current coordinator is this user.
                        // All also returns true when GetCurrentCoordinators yields nothing.
                        if (events.Exists(NotificationEvent.CurrentCoordinatorsNotification) && lastLifeTime != null
                            && (string.IsNullOrEmpty(lastLifeTime.OldCoordinatorsIds) || task.GetCurrentCoordinators(dc).All(s => Convert.ToInt32(s.Id) == user.Id)))
                            return true;
                        break;
                    case Task.UserRoleOnTask.Observer:
                        if (events.Exists(NotificationEvent.ParticipantsChanged) && lastLifeTime != null
                            && (string.IsNullOrEmpty(lastLifeTime.OldParticipantsIds) || lastLifeTime.OldParticipantsIds.Split(',').All(s => Convert.ToInt32(s) != user.Id)))
                            return true;
                        break;
                    case Task.UserRoleOnTask.Opener:
                        // The opener qualifies on any AssignToTask event. On TaskChanged the
                        // opener qualifies only when the two newest history entries have different
                        // creators, e.g. creators 4 and 9. A task with one history entry, or with
                        // the same creator twice, does not qualify.
                        if (events.Exists(NotificationEvent.AssignToTask))
                            return true;
                        if (events.Exists(NotificationEvent.TaskChanged))
                        {
                            var lastTwoHistoryCreators = task.TaskHistories.OrderByDescending(x => x.Id).Select(x => x.CreatorId).Take(2).ToArray();
                            if (lastTwoHistoryCreators.Length == 2 && lastTwoHistoryCreators[0] != lastTwoHistoryCreators[1])
                                return true;
                        }
                        break;
                }
            }

            return false;

        }

        /// <summary>
        /// Builds the user's merged rule with GetNotificationRule and passes it to the rule-based
        /// overload. A user with no applicable rule gets false.
        /// </summary>
        public static bool NotificationRequired(AlraNixDataContext dc, User user, Task task, NotificationEvent events, bool privateComment)
        {
            var sendRule = GetNotificationRule(task, user, null, dc);
            return NotificationRequired(dc, user, task, sendRule, events, privateComment);
        }

        /// <summary>
        /// Decides from a merged rule whether this user should hear about the events. The checks
        /// run in order, and the first one that decides wins: editor suppression, missing rule,
        /// fresh assignment, the private-comment block for clients, then one test per event flag.
        /// </summary>
        public static bool NotificationRequired(AlraNixDataContext dc, User user, Task task, TaskNotificationRule sendRule, NotificationEvent events, bool privateComment)
        {
            // The EditorTaskNotificationEvent setting controls whether the user who made the edit
            // is told about it. When the setting exists and its value is anything other than TRUE,
            // in any letter case, the editor is skipped, except for tasks that came from mail, a
            // bot or an agent. When the setting is missing, nobody is skipped here.
            var onlyUserEditingOption = dc.Settings.FirstOrDefault(s => s.Key == "EditorTaskNotificationEvent");
            if (onlyUserEditingOption != null && onlyUserEditingOption.Value.ToUpperInvariant() != "TRUE" && task.EditorId == user.Id && !task.IsFromMail && !task.IsFromBot && !task.IsFromAgent)
                return false;

            // With no user, service or workflow rule for the user's roles, there is nothing to
            // apply.
            if (sendRule == null)
                return false;

            // When the rule allows assignment notices and any assignment-related event is present,
            // a fresh assignment confirmed by UserAssignedToTask is enough, whatever the per-event
            // flags below say.
            if (sendRule.AssignToTask && (events.Exists(NotificationEvent.ExecutorsChanged) || events.Exists(NotificationEvent.ExecutorGroupChanged)
                                          || events.Exists(NotificationEvent.CoordinatorsChanged) || events.Exists(NotificationEvent.ParticipantsChanged)
                                          || events.Exists(NotificationEvent.TaskChanged) || events.Exists(NotificationEvent.AssignToTask))
                                          && UserAssignedToTask(dc, task, user, events))
            {
                return true;
            }

            // The role for the client test comes from the user's non-deleted view for the task's
            // service. When there is no such view, the user's general role is used. A Client role
            // type marks the user as an agent.
            var serviceViewRole = dc.ServiceUserSimplyViews.Where(su => !su.IsDeleted && su.UserId == user.Id && su.ServiceId == task.ServiceId).Select(s => s.Role).FirstOrDefault()
                ?? user.Role;
            var isUserAgent = serviceViewRole.TypeId == (int)RoleType.Client;
            // isPrivatComment is true exactly when privateComment is false.
            var isPrivatComment = !privateComment;

            // This test uses equality, not Exists. A client is therefore blocked here only when
            // NewComments is the only event and privateComment is true. When other events are
            // combined with it, the later checks still run.
            if (events == NotificationEvent.NewComments && isUserAgent && !isPrivatComment)
                return false;

            if (events.Exists(NotificationEvent.TaskChanged) && sendRule.TaskChanged)
                return true;

            // The | operator binds tighter than &&, so the last part reads (!isUserAgent |
            // isPrivatComment). Non-clients always qualify here, while clients qualify only when
            // privateComment was false.
            if (events.Exists(NotificationEvent.NewComments) && sendRule.NewComments && !isUserAgent | isPrivatComment)
                return true;

            if (events.Exists(NotificationEvent.ExecutorsChanged) && sendRule.ExecutorsChanged)
                return true;

            if (events.Exists(NotificationEvent.ParticipantsChanged) && sendRule.ParticipantsChanged)
                return true;

            if (events.Exists(NotificationEvent.DeadlineReached) && sendRule.DeadlineReached)
                return true;

            if (events.Exists(NotificationEvent.ReactionReached) && sendRule.ReactionReached)
                return true;

            if (events.Exists(NotificationEvent.TaskCoordinated) && sendRule.TaskCoordinated)
                return true;

            if (events.Exists(NotificationEvent.ExecutorGroupChanged) && sendRule.ExecutorGroupChanged)
                return true;

            if (events.Exists(NotificationEvent.CoordinatorsChanged) && sendRule.CoordinatorsChanged)
                return true;

            // CurrentCoordinatorsNotification has no flag of its own; the rule's AssignToTask flag
            // gates it.
            if (events.Exists(NotificationEvent.CurrentCoordinatorsNotification) && sendRule.AssignToTask)
                return true;

            if (events.Exists(NotificationEvent.TaskEvaluated) && sendRule.TaskEvaluated)
                return true;

            // Status changes are matched against the status list merged from the rule templates,
            // not against the StatusChanged flag. Example: a task now in status 12 qualifies only
            // if some applicable rule template names status 12.
            if (events.Exists(NotificationEvent.StatusChanged) && sendRule.NotificationStatuses.Count > 0 && sendRule.NotificationStatuses.Any(ns => ns == task.StatusId))
                return true;

            return false;
        }

        /// <summary>
        /// Returns the task's related users as a list, using the GetRelatedUsers overload that
        /// takes no events or flags.
        /// </summary>
        public static List<User> GetTaskUserList(AlraNixDataContext dc, Task task)
        {
            return task.GetRelatedUsers(dc).ToList();
        }

        /// <summary>
        /// True when the user has any service view row for the task's service, whatever its role.
        /// </summary>
        public static bool CreatorExistsInService(Task task, User user)
        {
            return user.ServiceUserSimplyViews.Any(su => su.ServiceId == task.ServiceId);
        }

        /// <summary>
        /// Builds one merged rule for the user on this task from up to three tiers. Each tier is
        /// consulted only for roles the earlier tiers left uncovered: the user's own rules for the
        /// service, then the service's rules with no user, then the workflow's rules. Flags are
        /// OR-ed and status ids unioned, so any collected rule that enables an event enables it for
        /// the user. Returns null when no tier has a rule. The user and service arguments are
        /// replaced by fresh copies from dc, and First throws if either is missing.
        /// </summary>
        public static TaskNotificationRule GetNotificationRule(Task task, User user, Service service, AlraNixDataContext dc)
        {
            user = dc.Users.First(u => u.Id == user.Id);
            service = dc.Services.First(s => s.Id == task.ServiceId);
            var userRolesOnTask = task.GetUserRolesOnTask(user.Id, dc).ToList();
            var sendRules = user.NotificationRules.Where(r => r.ServiceId == service.Id && userRolesOnTask.Contains(r.RoleId)).ToList();

            // Each matched rule removes one occurrence of its role, so the roles left in the list
            // still need a rule. Example: for roles Executor and Observer with a user rule only
            // for Executor, Observer is left for the service tier.
            foreach (var roleId in sendRules.Select(sr => sr.RoleId))
            {
                userRolesOnTask.Remove(roleId);
            }

            if (userRolesOnTask.Any())
            {
                // get send rules for service
                sendRules.AddRange(service.NotificationRules.Where(r => !r.UserId.HasValue && userRolesOnTask.Contains(r.RoleId)).ToList());

                // Only service rules whose role is still open remove a role here. User rules
                // already removed their roles above, so they no longer match.
                foreach (var roleId in sendRules.Where(sr => userRolesOnTask.Any(ur => ur == sr.RoleId)).Select(sr => sr.RoleId))
                {
                    userRolesOnTask.Remove(roleId);
                }

                if (userRolesOnTask.Any())
                {
                    // get global rules
                    var workflow = task.GetWorkflow(dc);
                    // Workflow rules are selected by role alone, with no check on ServiceId or
                    // UserId.
                    sendRules.AddRange(workflow.NotificationRules.Where(r => userRolesOnTask.Contains(r.RoleId)).ToList());
                }
            }
            if (sendRules.Any())
            {
                // Example: an Executor rule with NewComments on and an Observer rule with
                // TaskChanged on merge into one rule with both flags on. Only the flags listed
                // below are carried over; every other field keeps the default of a new
                // TaskNotificationRule.
                var result = new TaskNotificationRule();
                foreach (var rule in sendRules)
                {
                    result.AssignToTask |= rule.AssignToTask;
                    result.CoordinatorsChanged |= rule.CoordinatorsChanged;
                    result.DeadlineReached |= rule.DeadlineReached;
                    result.ExecutorGroupChanged |= rule.ExecutorGroupChanged;
                    result.ExecutorsChanged |= rule.ExecutorsChanged;
                    result.NewComments |= rule.NewComments;
                    result.ParticipantsChanged |= rule.ParticipantsChanged;
                    result.ReactionReached |= rule.ReactionReached;
                    result.StatusChanged |= rule.StatusChanged;
                    result.TaskChanged |= rule.TaskChanged;
                    result.TaskCoordinated |= rule.TaskCoordinated;
                    result.TaskEvaluated |= rule.TaskEvaluated;
                    // Only rule templates tied to a status contribute here. Their status ids feed
                    // the StatusChanged tests in NotificationRequired and GetTemplate.
                    result.NotificationStatuses.AddRange(rule.NotificationRuleTemplates.Where(x => x.NotificationStatusId != null).Select(x=>x.NotificationStatusId!.Value).ToList());
                }

                // Duplicates gathered from several rules are removed in place while keeping
                // first-seen order, e.g. 3, 5, 3 becomes 3, 5.
                var cat = result.NotificationStatuses.DistinctBy(ns => ns).ToList();
                result.NotificationStatuses.Clear();
                result.NotificationStatuses.AddRange(cat);
                return result;
            }
            return null;
        }

        /// <summary>
        /// Returns the service's first rule for the given role, whether or not it belongs to a
        /// user, or null when none matches.
        /// </summary>
        public static NotificationRule GetNotificationRule(Task.UserRoleOnTask roleOnTask, Service service)
        {
            return service.NotificationRules.FirstOrDefault(r => (int)roleOnTask == r.RoleId);
        }

        /// <summary>
        /// Maps each user id to a NotificationRule with the same three tiers as
        /// GetNotificationRule, but using a few bulk queries over query instead of one lookup per
        /// user, and without merging. Results are paired with ids by position after sorting by Id,
        /// so users and query must describe the same users. Users with no rule in any tier get an
        /// all-false rule, so every id from users appears in the result.
        /// </summary>
        public static Dictionary<int, NotificationRule> GetNotificationRules(Task task, System.Linq.IQueryable<User> query, IEnumerable<User> users, AlraNixDataContext dc)
        {
            var sendUserRules = new Dictionary<int, NotificationRule>();
            var service = task.Service;

            var usersIds = users.OrderBy(u => u.Id).Select(u => u.Id).ToList();

            // First tier: each user's first rule for the task's service, or null, in ascending Id
            // order. The i-th result belongs to the i-th sorted id.
            var firstQueryResultList = query.OrderBy(u => u.Id).Select(u => u.NotificationRules.FirstOrDefault(r => r.ServiceId == task.ServiceId)).ToList();
            for (var i = 0; i < usersIds.Count; i++)
            {
                sendUserRules.Add(usersIds.ElementAt(i), firstQueryResultList.ElementAt(i));
            }

            // Second tier, only for users without a user rule: the first service rule with no user
            // whose role equals the role in one of the user's service views. These results come
            // back in Id order and fill the null entries one by one.
            var secondWhere = query.Where(u => u.NotificationRules.FirstOrDefault(r => r.ServiceId == task.ServiceId) == null).OrderBy(u => u.Id)
                .Select(u => dc.NotificationRules.FirstOrDefault(r => r.ServiceId == task.ServiceId && !r.UserId.HasValue && u.ServiceUserSimplyViews.Any(su => su.ServiceId == service.Id && su.RoleId == r.RoleId))).ToList();
            var secondWhereIds = sendUserRules.Where(x => x.Value == null).Select(x => x.Key).ToList();
            for (var i = 0; i < secondWhereIds.Count; i++)
            {
                sendUserRules[secondWhereIds[i]] = secondWhere.ElementAt(i);
            }

            var notificationList = new List<NotificationRule>();
            var workflow = task.GetWorkflow(dc);
            // The third tier's open ids go into a Contains filter. When more than 2000 users are
            // still open, the ids are split into batches of 2000. Example: 4500 open users give
            // 4500 / 2000 + 1 = 3 batches of 2000, 2000 and 500 ids. The two branches match roles
            // differently: the batched one checks any service view, the single query checks the
            // first ServiceUserViews row.
            if (sendUserRules.Count(x => x.Value == null) > 2000)
            {
                var count = sendUserRules.Count(x => x.Value == null) / 2000 + 1;
                for (var step = 0; step < count; step++)
                {
                    var query3 = query.Where(u => sendUserRules.Where(x => x.Value == null).Select(x => x.Key).Skip(step * 2000).Take(2000).Contains(u.Id)).OrderBy(u => u.Id);
                    var result3 = query3.Select(u => dc.NotificationRules.FirstOrDefault(r => r.WorkflowId == workflow.Id && u.ServiceUserSimplyViews.Any(su => su.ServiceId == service.Id && su.RoleId == r.RoleId))).ToList();
                    notificationList.AddRange(result3);
                }
            }
            else
            {
                var query3 = query.Where(u => sendUserRules.Where(x => x.Value == null).Select(x => x.Key).Contains(u.Id)).OrderBy(u => u.Id);
                var result3 = query3.Select(u => dc.NotificationRules.FirstOrDefault(r => r.WorkflowId == workflow.Id
                    && dc.ServiceUserViews.FirstOrDefault(su => su.UserId == u.Id && su.ServiceId == service.Id).RoleId == r.RoleId)).ToList();
                notificationList = result3;
            }

            // Third-tier results fill the still-null entries by position. Any entry that is still
            // null afterwards gets the all-false default below.
            var thirdWhereIds = sendUserRules.Where(x => x.Value == null).Select(x => x.Key).ToList();
            for (var i = 0; i < thirdWhereIds.Count; i++)
            {
                sendUserRules[thirdWhereIds[i]] = notificationList.ElementAt(i);
            }
            var thirdQueryMustContinueIds = sendUserRules.Where(x => x.Value == null).Select(x => x.Key).ToList();
            foreach (var sendUserRule in thirdQueryMustContinueIds)
            {
                // The default turns every flag off, so every flag test made on this entry fails.
                sendUserRules[sendUserRule] = new NotificationRule
                {
                    AssignToTask = false,
                    TaskChanged = false,
                    StatusChanged = false,
                    NewComments = false,
                    ExecutorsChanged = false,
                    ParticipantsChanged = false,
                    DeadlineReached = false,
                    ReactionReached = false,
                    CoordinatorsChanged = false,
                    TaskCoordinated = false,
                    ExecutorGroupChanged = false
                };
            }
            return sendUserRules;
        }

        /// <summary>
        /// Picks one email or SMS template for the user in a fixed priority order. Assignment comes
        /// first, then status change, coordination, task change, executors, coordinators,
        /// participants, executor group, deadline, reaction, evaluation, and new comments last.
        /// Returns null when the user has no rule or no enabled event matches.
        /// </summary>
        public static NotificationTemplate GetTemplate(AlraNixDataContext dc, User user, Task task, NotificationEvent events, bool isEmail)
        {
            var sendRule = GetNotificationRule(task, user, null, dc);
            if (sendRule == null)
                return null;
            // The assignment template is used only when the rule allows assignment notices, a role
            // other than None is found, and UserAssignedToTask confirms a fresh assignment. Its
            // roles then come from GetUserRoleOnTaskForEvent for that role kind.
            var role = GetRoleAssignTask(sendRule.AssignToTask, dc, user, task);
            if (role != RoleInEvent.None && UserAssignedToTask(dc, task, user, events))
                return GetTemplateByRule(dc, task, user, NotificationEvent.AssignToTask, role, isEmail);
            if (events.Exists(NotificationEvent.StatusChanged) && sendRule.NotificationStatuses.Count > 0 && sendRule.NotificationStatuses.Any(ns => ns == task.StatusId))
                return GetTemplateByRule(dc, task, user, NotificationEvent.StatusChanged, isEmail);
            if (events.Exists(NotificationEvent.TaskCoordinated) && sendRule.TaskCoordinated)
                return GetTemplateByRule(dc, task, user, NotificationEvent.TaskCoordinated, isEmail);
            if (events.Exists(NotificationEvent.TaskChanged) && sendRule.TaskChanged)
                return GetTemplateByRule(dc, task, user, NotificationEvent.TaskChanged, isEmail);
            if (events.Exists(NotificationEvent.ExecutorsChanged) && sendRule.ExecutorsChanged)
                return GetTemplateByRule(dc, task, user, NotificationEvent.ExecutorsChanged, isEmail);
            if (events.Exists(NotificationEvent.CoordinatorsChanged) && sendRule.CoordinatorsChanged)
                return GetTemplateByRule(dc, task, user, NotificationEvent.CoordinatorsChanged, isEmail);
            if (events.Exists(NotificationEvent.ParticipantsChanged) && sendRule.ParticipantsChanged)
                return GetTemplateByRule(dc, task, user, NotificationEvent.ParticipantsChanged, isEmail);
            if (events.Exists(NotificationEvent.ExecutorGroupChanged) && sendRule.ExecutorGroupChanged)
                return GetTemplateByRule(dc, task, user, NotificationEvent.ExecutorGroupChanged, isEmail);
            if (events.Exists(NotificationEvent.DeadlineReached) && sendRule.DeadlineReached)
                return GetTemplateByRule(dc, task, user, NotificationEvent.DeadlineReached, isEmail);
            if (events.Exists(NotificationEvent.ReactionReached) && sendRule.ReactionReached)
                return GetTemplateByRule(dc, task, user, NotificationEvent.ReactionReached, isEmail);
            if (events.Exists(NotificationEvent.TaskEvaluated) && sendRule.TaskEvaluated)
                return GetTemplateByRule(dc, task, user, NotificationEvent.TaskEvaluated, isEmail);
            // This client test looks only at the user's service views and ignores the general
            // role, unlike NotificationRequired. isPrivatComment reads IsPublic of the newest
            // lifetime and is false when the task has none, so a client then gets no comment
            // template.
            var isUserAgent = user.ServiceUserSimplyViews.Any(su => !su.IsDeleted && su.UserId == user.Id && su.ServiceId == task.ServiceId && su.Role.TypeId == (int)RoleType.Client);
            var isPrivatComment = task.TaskLifetimes.Where(tl => tl.TaskId == task.Id).OrderByDescending(tl => tl.Id).Select(tl => tl.IsPublic).FirstOrDefault();
            if (events.Exists(NotificationEvent.NewComments) && sendRule.NewComments && (!isUserAgent || isPrivatComment))
                return GetTemplateByRule(dc, task, user, NotificationEvent.NewComments, isEmail);
            return null;
        }

        /// <summary>
        /// Classifies the user's assignment using the newest lifetime. Returns None when the rule
        /// lacks AssignToTask or the task has no lifetime. Otherwise it returns the first match
        /// among Opener, Executor, ExecutorsGroup and Participants, and Coordinator for any user
        /// who matches none of them.
        /// </summary>
        public static RoleInEvent GetRoleAssignTask(bool ruleassign, AlraNixDataContext dc, User user, Task task)
        {
            var lastLifeTime = task.TaskLifetimes.OrderByDescending(t => t.Id).FirstOrDefault();
            if (!ruleassign || lastLifeTime == null) return RoleInEvent.None;

            // The opener matches when the newest lifetime records a creator, or the task has
            // exactly one history entry, and the user is the task's creator.
            if (!string.IsNullOrEmpty(lastLifeTime.Creator) || task.TaskHistories.Count == 1)//opener
                if (task.CreatorId == user.Id)//opener
                    return RoleInEvent.Opener;

            // Executor and participant matches need a change recorded in the lifetime, current
            // membership, and absence from the old id list, so only newly added users match. Group
            // members and operators need only the recorded group change and current membership.
            if (!string.IsNullOrEmpty(lastLifeTime.Executors)//executor
                && task.GetExecutors(dc).Any(p => p.Id == user.Id) && !RequestHelper.GetIdsFromString(lastLifeTime.OldExecutorsIds).Contains(user.Id))
                return RoleInEvent.Executor;

            if (!string.IsNullOrEmpty(lastLifeTime.ExecutorsGroup)) //Executors group operator and members
                if (task.GetExecutorGroupMembersIds(dc).Contains(user.Id) || task.GetExecutorGroupOperatorIds(dc).Contains(user.Id))
                    return RoleInEvent.ExecutorsGroup;

            if (!string.IsNullOrEmpty(lastLifeTime.Participants)//observer
                && task.TaskParticipants.Any(p => p.UserId == user.Id) && !RequestHelper.GetIdsFromString(lastLifeTime.OldParticipantsIds).Contains(user.Id))
                return RoleInEvent.Participants;

            return RoleInEvent.Coordinator;
        }

        /// <summary>
        /// Builds the localized assignment text, listing every role the user was assigned in after
        /// the AssignToTaskInRole prefix, separated by commas. Example: a user who opened the task
        /// and was newly made executor gets the prefix followed by the Opener and Executor texts
        /// joined by a comma. When no role matches, the rule lacks AssignToTask, or there is no
        /// lifetime, the shorter AssignToTask text is returned.
        /// </summary>
        public static string GetMsgRoleAssignTask(bool ruleassign, AlraNixDataContext dc, User user, Task task)
        {
            var msg = ResourceHelper.GeneralResource("Notificationrule", "AssignToTaskInRole", "вы назначены на заявку как") + " ";
            // isAdd records that a role text was already appended. It decides whether the next
            // role needs a leading comma, and whether the prefixed message or the default text is
            // returned.
            var isAdd = false;
            var defmsg = ResourceHelper.GeneralResource("Notificationrule", "AssignToTask", "вы назначены на заявку");
            var lastLifeTime = task.TaskLifetimes.OrderByDescending(t => t.Id).FirstOrDefault();
            if (!ruleassign || lastLifeTime == null) return defmsg;

            if (!string.IsNullOrEmpty(lastLifeTime.Creator) || task.TaskHistories.Count == 1)//opener
                if (task.CreatorId == user.Id)//opener
                {
                    isAdd = true;
                    msg += ResourceHelper.GeneralResource("Task", "Opener");
                }

            if (!string.IsNullOrEmpty(lastLifeTime.Executors)//executor
                && task.GetExecutors(dc).Any(p => p.Id == user.Id) && !RequestHelper.GetIdsFromString(lastLifeTime.OldExecutorsIds).Contains(user.Id))
            {
                if (!isAdd) isAdd = true;
                else msg += ", ";
                msg += ResourceHelper.GeneralResource("Task", "Executor");
            }

            // A group member or operator is listed only when the executor group changed in the
            // last lifetime.
            if (!string.IsNullOrEmpty(lastLifeTime.ExecutorsGroup) && (task.GetExecutorGroupMembersIds(dc).Contains(user.Id)
                                                                   || task.GetExecutorGroupOperatorIds(dc).Contains(user.Id))) //Executors group operator and members
            {
                if (!isAdd) isAdd = true;
                else msg += ", ";
                msg += ResourceHelper.GeneralResource("Task", "InExecutorGroup");
            }

            // The coordinator text depends only on the newest lifetime having a coordination list;
            // the user is not checked here.
            if (lastLifeTime.CoordinationList != null) //Coordinator
            {
                if (!isAdd) isAdd = true;
                else msg += ", ";
                msg += ResourceHelper.GeneralResource("Task", "Coordinator");
            }

            if (task.TaskParticipants.Any(p => p.UserId == user.Id)
                && !RequestHelper.GetIdsFromString(lastLifeTime.OldParticipantsIds).Contains(user.Id)) //observer
            {
                if (!isAdd) isAdd = true;
                else msg += ", ";
                msg += ResourceHelper.GeneralResource("Task", "Observer");
            }

            if (isAdd)
                return msg;
            return defmsg;
        }

        /// <summary>
        /// Looks up a template using every role the user holds on the task.
        /// </summary>
        public static NotificationTemplate GetTemplateByRule(AlraNixDataContext dc, Task task, User user, NotificationEvent events, bool isEmail)
        {
            var userRolesOnTask = task.GetUserRolesOnTask(user.Id, dc).ToList();

            return GetTemplateByRule(dc, task, user, userRolesOnTask, events, isEmail);
        }

        /// <summary>
        /// Looks up a template using the roles GetUserRoleOnTaskForEvent returns for the role kind
        /// found by GetRoleAssignTask.
        /// </summary>
        public static NotificationTemplate GetTemplateByRule(AlraNixDataContext dc, Task task, User user, NotificationEvent events, RoleInEvent roleEvnt, bool isEmail)
        {
            var userRolesOnTask = task.GetUserRoleOnTaskForEvent(user.Id, dc, roleEvnt).ToList();

            return GetTemplateByRule(dc, task, user, userRolesOnTask, events, isEmail);
        }

        /// <summary>
        /// Tries each role in turn. Within a role it tries the user's own service rule, then the
        /// service rule with no user, then the workflow rule with neither service nor user, and
        /// returns the first template found. These rules are read from dc directly, not from a
        /// merged rule. If no role yields a template, SMS gets null and email falls back to a
        /// default template; First throws when no template is marked default.
        /// </summary>
        public static NotificationTemplate GetTemplateByRule(AlraNixDataContext dc, Task task, User user, IEnumerable<int> userRolesOnTask, NotificationEvent events, bool isEmail)
        {
            NotificationTemplate template = null;
            foreach (var userRoleOnTask in userRolesOnTask)
            {
                var sendRule = dc.NotificationRules.FirstOrDefault(r => r.ServiceId == task.ServiceId && r.UserId.HasValue && r.UserId == user.Id && r.RoleId == userRoleOnTask);
                if (sendRule != null)
                {
                    template = GetNotificationRuleTemplate(sendRule, task.StatusId, events, isEmail);
                }
                // A template from the user's own rule is returned at once through the else branch.
                // The service and workflow tiers are tried only when it is null.
                if (template == null)
                {
                    sendRule = dc.NotificationRules.FirstOrDefault(r => r.ServiceId == task.ServiceId && !r.UserId.HasValue && r.RoleId == userRoleOnTask);
                    if (sendRule != null)
                    {
                        template = GetNotificationRuleTemplate(sendRule, task.StatusId, events, isEmail);
                    }
                }
                else return template;
                if (template == null)
                {
                    var workflow = task.GetWorkflow(dc);
                    sendRule = dc.NotificationRules.FirstOrDefault(r => r.WorkflowId == workflow.Id && !r.ServiceId.HasValue && !r.UserId.HasValue && r.RoleId == userRoleOnTask);
                    if (sendRule != null)
                    {
                        template = GetNotificationRuleTemplate(sendRule, task.StatusId, events, isEmail);
                    }
                }
                if (template != null)
                    return template;
            }
            if (!isEmail)
                return null;

            // The fallback is the first template with isDefault set, whatever its type.
            return dc.NotificationTemplates.First(nt => nt.isDefault);
        }

        /// <summary>
        /// Finds the rule's template entry for one event and channel. Status changes match on the
        /// task's current status id. Other events match the Event column, which holds the event's
        /// numeric value as invariant-culture text, e.g. a value of 16 is stored as "16". Email
        /// entries need a TemplateId and SMS entries a non-zero SMSTemplateId. The method returns
        /// the matching template navigation property, or null.
        /// </summary>
        public static NotificationTemplate GetNotificationRuleTemplate(NotificationRule rule, int statusId, NotificationEvent nEvent, bool isEmail)
        {
            NotificationRuleTemplate template;
            if (nEvent == NotificationEvent.StatusChanged)
            {
                template = isEmail
                    ? rule.NotificationRuleTemplates.FirstOrDefault(rt => rt.NotificationStatusId == statusId && rt.TemplateId.HasValue)
                    : rule.NotificationRuleTemplates.FirstOrDefault(rt => rt.NotificationStatusId == statusId && rt.SMSTemplateId.HasValue && rt.SMSTemplateId != 0);
            }
            else
            {
                var eventKey = ((int)nEvent).ToString(CultureInfo.InvariantCulture);
                template = isEmail
                    ? rule.NotificationRuleTemplates.FirstOrDefault(nt => nt.Event == eventKey && nt.TemplateId.HasValue)
                    : rule.NotificationRuleTemplates.FirstOrDefault(nt => nt.Event == eventKey && nt.SMSTemplateId.HasValue && nt.SMSTemplateId != 0);
            }
            return template == null ? null : (isEmail ? template.NotificationTemplate : template.NotificationTemplateSms);
        }

        /// <summary>
        /// Queues one email or SMS row for the single-template path. Messages missing a subject,
        /// recipient or body, or with TaskId -1, are dropped without error. The row is only added
        /// to the context and is written when the caller submits changes.
        /// </summary>
        private static void StoreNotification(AlraNixDataContext dc, NotificationMail notificationMail, bool isSms, List<NotificationAttachment> attaches)
        {
            if (string.IsNullOrEmpty(notificationMail.Subject) || string.IsNullOrEmpty(notificationMail.Recipient)
                || string.IsNullOrEmpty(notificationMail.Body) || notificationMail.TaskId == -1)
                return;

            Notification notification = new Notification
                                        {
                                            InsertDate = DateTime.Now,
                                            Recipient = notificationMail.Recipient,
                                            Subject = notificationMail.Subject,
                                            Body = notificationMail.Body,
                                            DeadlineDate = notificationMail.DeadlineDate,
                                            SentDate = null,
                                            TaskId = notificationMail.TaskId,
                                            ReactionDate = notificationMail.ReactionDate,
                                            IsSms = isSms,
                                            EmailFrom = notificationMail.EmailFrom,
                                            SmtpId = notificationMail.SmtpId
                                        };

            if (attaches != null && attaches.Any())
                notification.NotificationAttachments.AddRange(attaches);
            dc.Notifications.Add(notification);
        }

        /// <summary>
        /// Notifies every related user about an evaluation. Unlike ProcessNotification, there is no
        /// NotificationRequired filter, so whether anything is sent depends only on the templates
        /// NewGenerateNotification finds. No updated columns and an empty comment are passed, and
        /// all changes are saved once at the end.
        /// </summary>
        public static void GenerateEvaluationNotifications(AlraNixDataContext dc, Task task)
        {
            // events starts empty and receives only the TaskEvaluated flag.
            NotificationEvent events = 0;
            events |= NotificationEvent.TaskEvaluated;
            var users = task.GetRelatedUsers(dc, events, false, false).ToList();

            foreach (var user in users)
            {
                NewGenerateNotification(dc, users, user, task, 0, events, "", false);
            }
            dc.SubmitChanges();
        }

        /// <summary>
        /// Computes the user's roles and unmerged rules, then returns one template per channel.
        /// Assignment roles are worked out only when the events include AssignToTask or some rule
        /// enables assignment notices; otherwise the assignment step is skipped.
        /// </summary>
        public static Dictionary<NotificationTemplateType, NotificationTemplate> NewGetTemplates(AlraNixDataContext dc, User user, Task task, NotificationEvent events)
        {
            var userRolesOnTask = task.GetUserRolesOnTask(user.Id, dc).ToList();

            var sendRules = NewGetNotificationRule(task, user, userRolesOnTask, dc);

            List<Task.UserRoleOnTask> rolesAssign;
            if (!events.Exists(NotificationEvent.AssignToTask) && !sendRules.Any(x => x.AssignToTask))
                rolesAssign = new List<Task.UserRoleOnTask>();
            else
                rolesAssign = GetUserAssignedRolesToTask(dc, task, user, userRolesOnTask, events);
            return NewGetTemplates(dc, user, task, sendRules, userRolesOnTask, rolesAssign, events);
        }

        /// <summary>
        /// Fills one template per channel in priority order: assignment templates, then each event
        /// in the list below, then new comments. Once a channel key is set it is never replaced, so
        /// earlier sources win for that channel. Example: if the status template has only an email
        /// entry and the task-change template has email and SMS, the result takes email from the
        /// status template and SMS from the task-change template.
        /// </summary>
        public static Dictionary<NotificationTemplateType, NotificationTemplate> NewGetTemplates(AlraNixDataContext dc, User user, Task task, List<NotificationRule> sendRules, List<int> userRoles, List<Task.UserRoleOnTask> assignRoles, NotificationEvent events)
        {
            // Five is the number of channels GetNotificationRuleTemplates can add: Email, SMS,
            // Push, Telegram and WhatsApp. Once all five are filled, no further lookup can change
            // the result, so the method returns early.
            const int allTemplateTypesCount = 5;
            var templates = new Dictionary<NotificationTemplateType, NotificationTemplate>();

            if (assignRoles.Any())
            {
                // Assignment templates come only from rules with AssignToTask set, looked up by
                // the assigned roles rather than all of the user's roles.
                templates = GetTemplatesByRule(dc, task, user, sendRules.Where(x => x.AssignToTask).ToList(), templates, NotificationEvent.AssignToTask, assignRoles);
                if (templates.Count == allTemplateTypesCount)
                    return templates;
            }

            // The StatusChanged filter does not test a flag; it accepts a rule that has a template
            // for the task's current status.
            var eventFilters = new List<(NotificationEvent Event, Func<NotificationRule, bool> Filter)>
            {
                (NotificationEvent.StatusChanged, r => r.NotificationRuleTemplates.Any(ns => ns.NotificationStatusId == task.StatusId)),
                (NotificationEvent.TaskCoordinated, r => r.TaskCoordinated),
                (NotificationEvent.TaskChanged, r => r.TaskChanged),
                (NotificationEvent.ExecutorsChanged, r => r.ExecutorsChanged),
                (NotificationEvent.ParticipantsChanged, r => r.ParticipantsChanged),
                (NotificationEvent.CoordinatorsChanged, r => r.CoordinatorsChanged),
                (NotificationEvent.ExecutorGroupChanged, r => r.ExecutorGroupChanged),
                (NotificationEvent.DeadlineReached, r => r.DeadlineReached),
                (NotificationEvent.ReactionReached, r => r.ReactionReached),
                (NotificationEvent.TaskEvaluated, r => r.TaskEvaluated)
            };

            foreach (var eventFilter in eventFilters)
            {
                // Each event that is present and matches some rule adds templates from the
                // matching rules only. The check after each event stops as soon as all five
                // channels are set.
                if (events.Exists(eventFilter.Event) && sendRules.Any(eventFilter.Filter))
                    templates = GetTemplatesByRule(dc, task, user, sendRules.Where(eventFilter.Filter).ToList(), templates, userRoles, eventFilter.Event);
                if (templates.Count == allTemplateTypesCount)
                    return templates;
            }

            // NewComments is handled last, and only for non-clients or when the newest lifetime is
            // public. With no lifetime the value is false, so a client then gets no comment
            // template.
            var isUserAgent = user.ServiceUserSimplyViews.Any(su => !su.IsDeleted && su.UserId == user.Id && su.ServiceId == task.ServiceId && su.Role.TypeId == (int)RoleType.Client);
            var isPrivatComment = task.TaskLifetimes.Where(tl => tl.TaskId == task.Id).OrderByDescending(tl => tl.Id).Select(tl => tl.IsPublic).FirstOrDefault();
            if (events.Exists(NotificationEvent.NewComments) && sendRules.Any(r => r.NewComments) && (!isUserAgent || isPrivatComment))
                templates = GetTemplatesByRule(dc, task, user, sendRules.Where(r => r.NewComments).ToList(), templates, userRoles, NotificationEvent.NewComments);

            return templates;
        }

        /// <summary>
        /// Runs the same three-tier lookup as GetNotificationRule but returns the rules unmerged,
        /// stopping as soon as every role is covered. The role list is copied first, so removing
        /// covered roles leaves the caller's list intact; NewGenerateNotification reuses that list
        /// afterwards.
        /// </summary>
        public static List<NotificationRule> NewGetNotificationRule(Task task, User user, List<int> userTaskRoles, AlraNixDataContext dc)
        {
            var service = dc.Services.First(s => s.Id == task.ServiceId);
            var userRolesOnTask = userTaskRoles.Select(x => x).ToList();
            var sendRules = user.NotificationRules.Where(r => r.ServiceId == service.Id && userRolesOnTask.Contains(r.RoleId)).ToList();

            foreach (var roleId in sendRules.Select(sr => sr.RoleId))
            {
                userRolesOnTask.Remove(roleId);
            }

            if (!userRolesOnTask.Any())
                return sendRules;

            // get send rules for service
            sendRules.AddRange(service.NotificationRules.Where(r => !r.UserId.HasValue && userRolesOnTask.Contains(r.RoleId)).ToList());

            foreach (var roleId in sendRules.Where(sr => userRolesOnTask.Any(ur => ur == sr.RoleId)).Select(sr => sr.RoleId))
            {
                userRolesOnTask.Remove(roleId);
            }

            if (!userRolesOnTask.Any())
                return sendRules;

            // get global rules
            var workflow = task.GetWorkflow(dc);
            sendRules.AddRange(workflow.NotificationRules.Where(r => userRolesOnTask.Contains(r.RoleId)).ToList());
            return sendRules;
        }

        /// <summary>
        /// Получает шаблоны которые соответствуют события на заявки
        /// </summary>
        /// <param name="dc"></param>
        /// <param name="task"></param>
        /// <param name="user"></param>
        /// <param name="rules">Правило на отправку для роли</param>
        /// <param name="templates">Добавляет расширение шаблонов роли для пользователя </param>
        /// <param name="events"></param>
        /// <param name="roleEvnt"></param>
        /// <returns></returns>
        public static Dictionary<NotificationTemplateType, NotificationTemplate> GetTemplatesByRule(AlraNixDataContext dc, Task task, User user, List<NotificationRule> rules, Dictionary<NotificationTemplateType, NotificationTemplate> templates, NotificationEvent events, List<Task.UserRoleOnTask> roleEvnt)
        {
            // Turns the assignment roles into distinct role ids in ascending order, so lower ids
            // are tried first, then runs the main lookup for the given event.
            var userRolesOnTask = roleEvnt.Select(x => (int)x).Distinct().OrderBy(x => x).ToList();

            return GetTemplatesByRule(dc, task, user, rules, templates, userRolesOnTask, events);
        }

        /// <summary>
        /// For each role, tries the user's own service rule, then the service rule with no user,
        /// then the workflow rule, all taken from the given rules list. It returns as soon as a
        /// user or service rule adds any channel, or after the workflow step if the dictionary
        /// holds anything. Because that last test also counts entries from earlier events, a
        /// non-empty dictionary ends the loop after the first role. The dictionary passed in is
        /// modified and returned.
        /// </summary>
        public static Dictionary<NotificationTemplateType, NotificationTemplate> GetTemplatesByRule(AlraNixDataContext dc, Task task, User user, List<NotificationRule> rules, Dictionary<NotificationTemplateType, NotificationTemplate> templates, IEnumerable<int> userRolesOnTask, NotificationEvent events)
        {
            Workflow workflow = null;
            foreach (var userRoleOnTask in userRolesOnTask)
            {
                var sendRule = rules.FirstOrDefault(r => r.ServiceId == task.ServiceId && r.UserId.HasValue && r.UserId == user.Id && r.RoleId == userRoleOnTask);
                var before = templates.Count;
                if (sendRule != null)
                {
                    templates = GetNotificationRuleTemplates(sendRule, task.StatusId, events, templates);
                    if (before != templates.Count)
                        return templates;
                }

                sendRule = rules.FirstOrDefault(r => r.ServiceId == task.ServiceId && !r.UserId.HasValue && r.RoleId == userRoleOnTask);
                if (sendRule != null)
                {
                    templates = GetNotificationRuleTemplates(sendRule, task.StatusId, events, templates);
                    if (before != templates.Count)
                        return templates;
                }

                // The workflow is loaded the first time a role reaches this tier, then reused for
                // later roles.
                if(workflow == null) workflow = task.GetWorkflow(dc);
                
                sendRule = rules.FirstOrDefault(r => r.WorkflowId == workflow.Id && !r.ServiceId.HasValue && !r.UserId.HasValue && r.RoleId == userRoleOnTask);
                if (sendRule != null)
                    templates = GetNotificationRuleTemplates(sendRule, task.StatusId, events, templates);

                if (templates.Any())
                    return templates;
            }
            return templates;
        }

        /// <summary>
        /// Adds channel templates from the rule's entry for this event, but only for channels not
        /// yet in the dictionary. Status changes prefer the entry for the current status and fall
        /// back to the event's own entry.
        /// </summary>
        public static Dictionary<NotificationTemplateType, NotificationTemplate> GetNotificationRuleTemplates(NotificationRule rule, int statusId, NotificationEvent nEvent, Dictionary<NotificationTemplateType, NotificationTemplate> templates)
        {
            NotificationRuleTemplate template = null;
            if (nEvent != NotificationEvent.StatusChanged)
            {
                template = rule.NotificationRuleTemplates.FirstOrDefault(nt => nt.Event == ((int)nEvent).ToString(CultureInfo.InvariantCulture));
            }
            else
            {
                template = rule.NotificationRuleTemplates.FirstOrDefault(rt => rt.NotificationStatusId == statusId)
                        ?? rule.NotificationRuleTemplates.FirstOrDefault(nt => nt.Event == ((int)nEvent).ToString(CultureInfo.InvariantCulture));
            }

            // Email is added unless TemplateId is 0, so a null TemplateId adds an Email key with a
            // null value. Push is added likewise whenever PushTemplateId is not 0.
            // NewGenerateNotification later replaces such null values with a default template.
            // SMS, Telegram and WhatsApp are added only for a non-null, non-zero id.
            if (template != null)
            {
                if (!templates.ContainsKey(NotificationTemplateType.Email) && template.TemplateId != 0)
                    templates.Add(NotificationTemplateType.Email, template.TemplateId == null ? null : template.NotificationTemplate);
                if (!templates.ContainsKey(NotificationTemplateType.Sms) && !(template.SMSTemplateId == null || template.SMSTemplateId == 0))
                    templates.Add(NotificationTemplateType.Sms, template.NotificationTemplateSms);
                if (!templates.ContainsKey(NotificationTemplateType.Push) && template.PushTemplateId != 0)
                    templates.Add(NotificationTemplateType.Push, template.NotificationTemplatePush);
                if (!templates.ContainsKey(NotificationTemplateType.Telegram) && !(template.TelegramTemplateId == null || template.TelegramTemplateId == 0))
                    templates.Add(NotificationTemplateType.Telegram, template.NotificationTemplateTelegram);
                if (!templates.ContainsKey(NotificationTemplateType.Whatsapp) && !(template.WhatsappTemplateId == null || template.WhatsappTemplateId == 0))
                    templates.Add(NotificationTemplateType.Whatsapp, template.NotificationTemplateWhatsapp);
            }

            return templates;
        }

        /// <summary>
        /// Builds and delivers every channel's message for one user. Roles and rules are computed
        /// once and shared by the assignment check and by template selection, and assignment roles
        /// are worked out only when some rule enables assignment notices. Each channel's template
        /// yields a NotificationMail and optional files, which go to NewStoreNotification.
        /// SubmitChanges is not called here.
        /// </summary>
        public static void NewGenerateNotification(AlraNixDataContext dc, List<User> taskUserList, User user, Task task, UpdatedColumns updatedColumns, NotificationEvent events, string lastComments, bool privateComment)
        {
            var userRolesOnTask = task.GetUserRolesOnTask(user.Id, dc).ToList();
            var rulesAgentForTemplate = NewGetNotificationRule(task, user, userRolesOnTask, dc);
            var rolesAssignForTemplate = rulesAgentForTemplate.Any(x => x.AssignToTask) ? GetUserAssignedRolesToTask(dc, task, user, userRolesOnTask, events) : new List<Task.UserRoleOnTask>();
            var templates = NewGetTemplates(dc, user, task, rulesAgentForTemplate, userRolesOnTask, rolesAssignForTemplate, events);
            // When no channel has a template, the user gets nothing.
            if (templates == null || templates.Count == 0) return;
            var externalChecker = new ExternalSystemNumberTemplateChecker(dc);
            var serviceChecker = new SelfSystemNumberTemplateChecker(dc);
            foreach (var template in templates)
            {
                // Push is skipped for users who have no device with IsInvalid null or false, and
                // Telegram for users without a TelegramId, before any message is built.
                if (template.Key == NotificationTemplateType.Push)
                {
                    if (!user.UserDevices.Any(x => x.IsInvalid == null || !x.IsInvalid.Value))
                        continue;
                }

                if (template.Key == NotificationTemplateType.Telegram)
                {
                    if (user.TelegramId is null)
                        continue;
                }

                var column = template.Value;

                // A null template on any channel except SMS is replaced by a default. Email uses
                // the default Email-type template, while Push, Telegram and WhatsApp use the
                // default Push-type template. A channel still without a template after this is
                // skipped.
                if (template.Key != NotificationTemplateType.Sms && column == null)
                {
                    switch (template.Key)
                    {
                        case NotificationTemplateType.Email:
                            column = dc.NotificationTemplates.FirstOrDefault(x => x.TypeId == (int)NotificationType.Email && x.isDefault);
                            break;
                        case NotificationTemplateType.Push:
                            column = dc.NotificationTemplates.FirstOrDefault(x => x.TypeId == (int)NotificationType.Push && x.isDefault);
                            break;
                        case NotificationTemplateType.Telegram:
                            column = dc.NotificationTemplates.FirstOrDefault(x => x.TypeId == (int)NotificationType.Push && x.isDefault);
                            break;
                        case NotificationTemplateType.Whatsapp:
                            column = dc.NotificationTemplates.FirstOrDefault(x => x.TypeId == (int)NotificationType.Push && x.isDefault);
                            break;
                    }
                }

                if (column != null)
                {
                    if (template.Key == NotificationTemplateType.Telegram)
                    {
                        if (user.TelegramId is null)
                            continue;
                    }
                    
                    var msg = new NotificationMail(dc, taskUserList, user, task, lastComments, events, updatedColumns, column, template.Key, false, privateComment, serviceChecker,
                                                   externalChecker, null, true);
                    ICollection<Tuple<string, byte[]>> files = null;
                    // For email and Telegram, the All type attaches every task file. OnlyNew
                    // attaches new files only when the update touched the file list or a file
                    // field; otherwise files stays null.
                    if (template.Key == NotificationTemplateType.Email && column.SetAttachment)
                    {
                        if (column.AttachmentType == (int)NotificationTemplateAttachmentType.All)
                        {
                            files = task.GetFiles(false);
                        }
                        if (column.AttachmentType == (int)NotificationTemplateAttachmentType.OnlyNew)
                        {
                            if ((updatedColumns.Exists(UpdatedColumns.FileListChanged) || updatedColumns.Exists(UpdatedColumns.AdditionalFieldFileChanged)))
                                files = task.GetFiles(true);
                        }
                    }

                    if (template.Key == NotificationTemplateType.Telegram && column.SetAttachment)
                    {
                        if (column.AttachmentType == (int)NotificationTemplateAttachmentType.All)
                        {
                            files = task.GetFiles(false);
                        }
                        if (column.AttachmentType == (int)NotificationTemplateAttachmentType.OnlyNew)
                        {
                            if ((updatedColumns.Exists(UpdatedColumns.FileListChanged) || updatedColumns.Exists(UpdatedColumns.AdditionalFieldFileChanged)))
                                files = task.GetFiles(true);
                        }
                    }
                    
                    // WhatsApp receives file ids instead of file contents. The ids are joined into
                    // one entry's name with empty data, e.g. ids 12 and 15 become the single entry
                    // "12,15". When there are no ids, files stays null.
                    if (template.Key == NotificationTemplateType.Whatsapp && column.SetAttachment)
                    {
                        List<int> filesId = new List<int>();
                    
                        if (column.AttachmentType == (int)NotificationTemplateAttachmentType.All)
                        {
                            filesId = task.GetFileIds(false);
                        }
                        if (column.AttachmentType == (int)NotificationTemplateAttachmentType.OnlyNew)
                        {
                            if ((updatedColumns.Exists(UpdatedColumns.FileListChanged) || updatedColumns.Exists(UpdatedColumns.AdditionalFieldFileChanged)))
                                filesId = task.GetFileIds(true);
                        }

                        if (filesId.Count > 0)
                        {
                            files = new List<Tuple<string, byte[]>>()
                            {
                                new Tuple<string, byte[]>(String.Join(",", filesId), new byte[]{})
                            };
                        }
                    }
                    
                    NewStoreNotification(dc, msg, template.Key, user, files);
                }
            }
        }

        /// <summary>
        /// Delivers one channel's message. Email and SMS become Notification rows and push becomes
        /// a PushNotification row, all added to the context for the caller to save. Web push,
        /// Telegram and WhatsApp are sent at once; each send is waited on for at most five seconds,
        /// and any exception it throws is caught, so a slow or failing send does not stop other
        /// channels or users.
        /// </summary>
        private static void NewStoreNotification(AlraNixDataContext dc, NotificationMail notificationMail, NotificationTemplateType templateType, User user, ICollection<Tuple<string, byte[]>> files = null)
        {
            // && binds tighter than ||, so subject and recipient are required on every channel
            // except Telegram and WhatsApp. An empty body or a TaskId of -1 drops the message on
            // every channel.
            if ((templateType != NotificationTemplateType.Telegram && templateType != NotificationTemplateType.Whatsapp) && (string.IsNullOrEmpty(notificationMail.Subject) || string.IsNullOrEmpty(notificationMail.Recipient))
                || string.IsNullOrEmpty(notificationMail.Body) || notificationMail.TaskId == -1)
                return;
            switch (templateType)
            {
                case NotificationTemplateType.Email:
                case NotificationTemplateType.Sms:

                    Notification notification = new Notification
                    {
                        Recipient = notificationMail.Recipient,
                        Subject = notificationMail.Subject,
                        Body = notificationMail.Body,
                        DeadlineDate = notificationMail.DeadlineDate,
                        SentDate = null,
                        TaskId = notificationMail.TaskId,
                        ReactionDate = notificationMail.ReactionDate,
                        IsSms = templateType == NotificationTemplateType.Sms,
                        EmailFrom = notificationMail.EmailFrom,
                        InsertDate = DateTime.Now,
                        SmtpId = notificationMail.SmtpId,
                    };

                    dc.Notifications.Add(notification);

                    // Each file tuple becomes an attachment, with its name as FileName and its
                    // bytes as Data.
                    if (files != null)
                        notification.NotificationAttachments.AddRange(
                            files.Select(file => new NotificationAttachment
                                { Data = file.Item2, FileName = file.Item1 }));
                    break;
                case NotificationTemplateType.Push:
                    // Every push row starts with Badge 1 and status New.
                    PushNotification pushNotification = new PushNotification()
                    {
                        Message = notificationMail.Body,
                        InsertDate = DateTime.Now,
                        TaskId = notificationMail.TaskId,
                        Badge = 1,
                        Status = PushNotification.PushStatus.New
                    };
                    foreach (var device in user.UserDevices.Where(x => x.IsInvalid == null || !x.IsInvalid.Value))
                    {
                        // Web devices are sent to directly, with an empty string when
                        // RegistrationId is null. Wait stops waiting after five seconds even if
                        // the send has not finished, and exceptions are caught. All other valid
                        // devices are linked to the shared push row.
                        if (device.UserDeviceType == (int) UserDeviceTypeEnum.Web)
                        {
                            WebNotification webNotification = new WebNotification();
                            try
                            {
                                webNotification.SendWebAsync(device.RegistrationId ?? "", notificationMail.Body, notificationMail.TaskId).Wait(new TimeSpan(0, 0, 5));
                            }
                            catch
                            {
                                // ignored
                            }
                        }
                        else
                        {
                            pushNotification.PushNotificationDevices.Add(new PushNotificationDevice()
                            {
                                UserDevice = device,
                                Status = PushNotification.PushStatus.New
                            });                            
                        }
                    }

                    // The push row is queued only when at least one non-web device was linked, so
                    // a user with only web devices leaves no row.
                    if (pushNotification.PushNotificationDevices.Count > 0)
                    {
                        dc.PushNotifications.Add(pushNotification);
                    }
                    break;
                case NotificationTemplateType.Telegram:
                    // Picks the user's Telegram dialog: first a dialog tied to this task, then one
                    // with no task, then any other, and within each group the one with the latest
                    // LastMessageDate. Without a dialog, or with a blank body, nothing is sent.
                    var lastUserConnection = dc.BotDialogs
                        .Where(s => s.BotAccount.BotType == BotTypeEnum.Telegram && s.UserId == user.Id)
                        .OrderBy(s => s.TaskId != null && s.TaskId == notificationMail.TaskId ? 1 : (s.TaskId == null ? 2 : 3))
                        .ThenByDescending(s => s.LastMessageDate)
                        .FirstOrDefault();
                    if (lastUserConnection != null && !String.IsNullOrWhiteSpace(notificationMail.Body))
                    {
                        try
                        {
                            // The five-second Wait stops waiting but does not cancel the send.
                            TelegramService.SendCommentAsync(dc, lastUserConnection, notificationMail.Body, files).Wait(new TimeSpan(0, 0, 5));
                        }
                        catch
                        {
                            // ignored
                        }
                    }
                    break;
                case NotificationTemplateType.Whatsapp:
                    // WhatsApp dialogs are chosen with the same ranking as Telegram dialogs.
                    var whatsappUserConnection = dc.BotDialogs
                        .Where(s => s.BotAccount.BotType == BotTypeEnum.Whatsapp && s.UserId == user.Id)
                        .OrderBy(s => s.TaskId != null && s.TaskId == notificationMail.TaskId ? 1 : (s.TaskId == null ? 2 : 3))
                        .ThenByDescending(s => s.LastMessageDate)
                        .FirstOrDefault();
                    if (whatsappUserConnection != null && !String.IsNullOrWhiteSpace(notificationMail.Body))
                    {
                        string attachmentUrl = null;
                        // An attachment link is built only when the first file entry has a name
                        // and the SystemPath setting is set. Otherwise attachmentUrl stays null
                        // and only the text is sent.
                        string fileName = files?.FirstOrDefault()?.Item1;
                        if (!String.IsNullOrWhiteSpace(fileName))
                        {
                            var systemPath = dc.GetSettingByKey("SystemPath");
                            if (!String.IsNullOrWhiteSpace(systemPath))
                            {
                                var names = files.Select(f => f.Item1).ToList();
                                // The token is FormatHelper.EncodeRsa applied to the current time
                                // and the comma-joined ids of the task's non-deleted files whose
                                // names are among the entries' names. The link appends
                                // /api/WhatsappFiles to SystemPath after trimming any trailing
                                // slash.
                                string tokenAccess = FormatHelper.EncodeRsa($"{DateTime.Now}||{string.Join(",", dc.TaskFiles.Where(f => f.TaskId == notificationMail.TaskId && !f.IsDeleted && names.Contains(f.Name)).Select(f => f.Id))}");
                                attachmentUrl = $"{systemPath.TrimEnd('/')}/api/WhatsappFiles?token={tokenAccess}";
                            }
                        }
                        
                        try
                        {
                            WhatsappService.SendCommentAsync(dc, whatsappUserConnection, notificationMail.Body, attachmentUrl).Wait(new TimeSpan(0, 0, 5));
                        }
                        catch
                        {
                            // ignored
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Returns every role in which the user counts as newly assigned. It uses the same tests as
        /// UserAssignedToTask but collects all matches instead of stopping at the first. An empty
        /// role list gives an empty result, and a coordinator can be listed twice when both
        /// coordinator events qualify.
        /// </summary>
        public static List<Task.UserRoleOnTask> GetUserAssignedRolesToTask(AlraNixDataContext dc, Task task, User user, IEnumerable<int> userRoles, NotificationEvent events)
        {
            List<Task.UserRoleOnTask> roleOnTasks = new List<Task.UserRoleOnTask>();
            var roles = userRoles;
            if (!roles.Any())
            {
                return roleOnTasks;
            }
            // As in UserAssignedToTask, every role except Opener needs at least one lifetime to
            // qualify.
            var lastLifeTime = task.TaskLifetimes.OrderBy(tl => tl.Id).LastOrDefault();
            foreach (var role in roles)
            {
                switch ((Task.UserRoleOnTask)role)
                {
                    case Task.UserRoleOnTask.Executor:
                        if (events.Exists(NotificationEvent.ExecutorsChanged) && lastLifeTime != null
                            && (string.IsNullOrEmpty(lastLifeTime.OldExecutorsIds) || lastLifeTime.OldExecutorsIds.Split(',').All(s => Convert.ToInt32(s) != user.Id)))
                            roleOnTasks.Add(Task.UserRoleOnTask.Executor);
                        break;
                    case Task.UserRoleOnTask.ExecutorsGroupOperator:
                        if (events.Exists(NotificationEvent.ExecutorGroupChanged) && lastLifeTime != null
                            && lastLifeTime.OldExecutorGroupOperatorIds != user.Id.ToString())
                            roleOnTasks.Add(Task.UserRoleOnTask.ExecutorsGroupOperator);
                        break;
                    case Task.UserRoleOnTask.InExecutorGroup:
                        if (events.Exists(NotificationEvent.ExecutorGroupChanged) && lastLifeTime != null
                            && (string.IsNullOrEmpty(lastLifeTime.OldExecutorGroupMembersIds) || lastLifeTime.OldExecutorGroupMembersIds.Split(',').All(s => Convert.ToInt32(s) != user.Id)))
                            roleOnTasks.Add(Task.UserRoleOnTask.InExecutorGroup);
                        break;
                    case Task.UserRoleOnTask.Coordinator:
                        if (events.Exists(NotificationEvent.CoordinatorsChanged) && lastLifeTime != null
                            && (string.IsNullOrEmpty(lastLifeTime.OldCoordinatorsIds)
                                || lastLifeTime.OldCoordinatorsIds.Split(',').All(s => Convert.ToInt32(s) != user.Id)))
                            roleOnTasks.Add(Task.UserRoleOnTask.Coordinator);

                        if (events.Exists(NotificationEvent.CurrentCoordinatorsNotification) && lastLifeTime != null
                            && (string.IsNullOrEmpty(lastLifeTime.OldCoordinatorsIds) || task.GetCurrentCoordinators(dc).All(s => Convert.ToInt32(s.Id) == user.Id)))
                            roleOnTasks.Add(Task.UserRoleOnTask.Coordinator);
                        break;
                    case Task.UserRoleOnTask.Observer:
                        if (events.Exists(NotificationEvent.ParticipantsChanged) && lastLifeTime != null
                            && (string.IsNullOrEmpty(lastLifeTime.OldParticipantsIds) || lastLifeTime.OldParticipantsIds.Split(',').All(s => Convert.ToInt32(s) != user.Id)))
                            roleOnTasks.Add(Task.UserRoleOnTask.Observer);
                        break;
                    case Task.UserRoleOnTask.Opener:
                        if (events.Exists(NotificationEvent.AssignToTask))
                            roleOnTasks.Add(Task.UserRoleOnTask.Opener);
                        if (events.Exists(NotificationEvent.TaskChanged))
                        {
                            var lastTwoHistoryCreators = task.TaskHistories.OrderByDescending(x => x.Id).Select(x => x.CreatorId).Take(2).ToArray();
                            if (lastTwoHistoryCreators.Length == 2 && lastTwoHistoryCreators[0] != lastTwoHistoryCreators[1])
                                roleOnTasks.Add(Task.UserRoleOnTask.Opener);
                        }
                        break;
                }
            }

            return roleOnTasks;
        }
    }
}

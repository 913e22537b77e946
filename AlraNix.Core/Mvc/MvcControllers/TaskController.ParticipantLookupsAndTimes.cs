/*
 * Serves the task form's JSON endpoints: autocomplete lookups for creators, coordinators, external
 * companies and external executors, auto-assignment and workflow/SLA recalculation when form
 * fields change, task time and deadline calculations, and expense removal. Each endpoint hands the
 * request to _taskService or _taskAutoAssignService together with the shared _dc context and the
 * caller's principal or identity. It then reshapes the result into anonymous JSON objects. Lookups
 * return at most ten entries shaped as text plus an extra object, and several endpoints wrap
 * results or caught exceptions in JsonMessage. Computed dates are converted to the user's
 * identity.TimeZoneId before they are formatted.
 */
using AlraNix.Domain.Binders;
using AlraNix.Domain.Services;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using AlraNix.Security;
using AlraNix.Domain.Specifications;
using AlraNix.Common.Helpers;
using AlraNix.Mvc.Infrastructure.Attributes;
using AutoMapper;
using AlraNix.Domain;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Enums;
using AlraNix.Specifications;
using System.Net.Mail;
using AlraNix.Common;
using AlraNix.Mvc.Infrastructure;
using System.Net.Mime;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using System.Security.Claims;

namespace AlraNix.Mvc.MvcControllers
{
    public partial class TaskController : Controller
    {
        /// <summary>
        /// Returns up to ten creator candidates for the task id, drawn from FindCreatorsQuery for
        /// this principal and sorted by name.
        /// </summary>
        [HttpGet]
        public JsonResult FindCreators(int id, string q, [FromServices] IAlraNixPrincipal principal)
        {

            // A null q becomes an empty string, so FindCreatorsQuery always gets a non-null search
            // string; whitespace-only input also ends up empty here.
            q = q?.Trim() ?? "";
            var items = new List<object>();
            IQueryable<User> query = _taskService.FindCreatorsQuery(_dc, q, id, principal).OrderBy(u => u.Name);
            // Projecting to id, company name and name before Take(10) keeps the query limited to
            // these three values and ten rows.
            foreach (var item in query.Select(u => new { u.Id, CompanyName = u.Company.Name, u.Name }).Take(10))
            {
                // Each entry has the shape {text: name, extra: {id, companyName}}; no matches
                // yields an empty items array rather than null.
                items.Add(new
                {
                    text = item.Name,
                    extra = new
                    {
                        id = item.Id,
                        companyName = item.CompanyName
                    }
                });
            }
            return Json(new
            {
                items
            });
        }
        /// <summary>
        /// Here id is a service id. Candidates are the users on that service's actual service-user
        /// rows, filtered by visibility for the principal and by the search text. Unlike
        /// FindCreators, q is passed to UserSpecification.Search without trimming or a null check.
        /// </summary>
        [HttpGet]
        public JsonResult FindCoordinators(int id, string q, [FromServices] IAlraNixPrincipal principal)
        {
            var items = new List<object>();
            // The visibility and search specifications are combined with And into a single
            // predicate. No Distinct is applied, so each matching view row yields its own entry.
            IQueryable<User> query = _dc.ServiceUserSimplyViews
                .Where(ServiceUserViewSpecifications.ActualServiceUsers(id).Predicate)
                .Select(su => su.User)
                .Where(UserSpecification.VisibleFor(_dc, principal).And(UserSpecification.Search(q)).Predicate)
                .OrderBy(u => u.Name);
            foreach (var item in query.Select(u => new { u.Id, CompanyName = u.Company.Name, u.Name }).Take(10))
            {
                items.Add(new
                {
                    text = item.Name,
                    extra = new
                    {
                        id = item.Id,
                        companyName = item.CompanyName
                    }
                });
            }
            return Json(new
            {
                items
            });
        }


        /// <summary>
        /// Returns up to ten external companies for the id that match q, in the order the query
        /// returns them, since no OrderBy is applied.
        /// </summary>
        [HttpGet]
        public JsonResult FindExternalCompanies(int id, string q, [FromServices] IAlraNixPrincipal principal) 
        {
            // A null or empty q returns JSON null instead of an empty items list, so the client
            // has to handle both. A whitespace-only q passes this check.
            if (string.IsNullOrEmpty(q))
                return Json(null);
            var items = new List<object>();
            IQueryable<Company> query = _dc.Companies
                .Where(CompanySpecifications.ExternalCompany(id).Predicate)
                .Where(CompanySpecifications.SearchCompany(q).Predicate);
            foreach (var item in query.Select(c => new { c.Id, c.Name }).Take(10))
            {
                items.Add(new
                {
                    text = item.Name,
                    extra = new
                    {
                        id = item.Id,
                    }
                });
            }
            return Json(new
            {
                items
            });
        }

        /// <summary>
        /// Returns up to ten non-archived executors of service id who belong to companyId and match
        /// q, sorted by name.
        /// </summary>
        [HttpGet]
        public JsonResult FindExternalExecutors(int id, int companyId, string q, [FromServices] IAlraNixPrincipal principal)
        {
            // Same rule as FindExternalCompanies: with no search text the response is JSON null.
            if (string.IsNullOrEmpty(q))
                return Json(null); 
            var items = new List<object>();
            // The filter is written inline: the row's service must be id, its role type must be
            // Executor, the user must belong to companyId and must not be archived. No visibility
            // specification for the principal is applied here.
            IQueryable<User> query = _dc.ServiceUserSimplyViews
                .Where(su => su.ServiceId == id && su.Role.TypeId == (int)RoleType.Executor &&
                    su.User.CompanyId == companyId && !su.User.IsArchive)
                .Select(su => su.User)
                .Where(UserSpecification.Search(q).Predicate)
                .OrderBy(u => u.Name);
            // Here extra carries the email rather than a company name, because every match shares
            // the companyId given in the request.
            foreach (var item in query.Select(u => new { u.Id, u.Name, u.Email }).Take(10))
            {
                items.Add(new
                {
                    text = item.Name,
                    extra = new
                    {
                        id = item.Id,
                        email = item.Email
                    }
                });
            }
            return Json(new
            {
                items
            });
        }

        /// <summary>
        /// Computes the executor group after the creator changes. The
        /// RemoveExecutorsOnServiceChange setting is read for the task type, with 0 used when
        /// typeId is null.
        /// </summary>
        [HttpPost]
        public JsonResult GetExecutorGroupByCreator(int creatorId, int serviceId, int taskId, int statusId, int? typeId, int[] categoryids, [FromServices] IAlraNixPrincipal principal)
        {
            // This read happens outside the try, so an exception from SettingsHelper is not turned
            // into a JsonMessage.
            bool resetByServiceChange = SettingsHelper.GetCurrentBoolSetting(_dc, "RemoveExecutorsOnServiceChange", typeId ?? 0, null);
          
            try
            {
                // Success returns the view in JsonMessage.Data. Any exception becomes a
                // JsonMessage built from it, so the client checks the message rather than the HTTP
                // status.
                var resultView = _taskAutoAssignService.GetExecutorGroupOnChangeCreator(_dc, serviceId, creatorId, taskId, statusId, categoryids, resetByServiceChange);
                return Json(new JsonMessage() { Data = resultView });
            }
            catch (Exception ex)
            {
                return Json(new JsonMessage(ex));
            }
        }

        [HttpPost]
        public JsonResult GetAutoAssignsUsersOnCategoryChange(int serviceId, int[] categoryIds, [FromServices] IAlraNixPrincipal principal)
        {
            // The cast assumes the principal's identity implements IAlraNixIdentity. Any
            // other identity throws here, before the try.
            var identity = (IAlraNixIdentity)principal.Identity;
            // Same pattern as above: the auto-assign view goes into Data, and a failure is
            // returned as a JsonMessage.
            try
            {
                var resultView = _taskAutoAssignService.GetAutoAssignsUsersViewOnCategoryChange(serviceId, categoryIds, identity, _dc);
                return Json(new JsonMessage() { Data = resultView });
            }
            catch (Exception ex)
            {
                return Json(new JsonMessage(ex));
            }
        }

        /// <summary>
        /// The service returns the estimated deadline already as a string. A null result is sent as
        /// JSON null, otherwise as {deadline}.
        /// </summary>
        [HttpPost]
        public JsonResult GetEstimatedDeadline(int taskId, [FromServices] IAlraNixPrincipal principal)
        {
            var identity = (IAlraNixIdentity)principal.Identity;
            string EstimatedDeadline = _taskService.GetEstimatedDeadline(_dc, taskId, identity);
            if (EstimatedDeadline != null)
                return Json(new
                {
                    deadline = EstimatedDeadline
                });
            return Json(null);
        }

        /// <summary>
        /// The field argument tells the service which form field changed, and the service returns
        /// the recalculated workflow and SLA data for it. A null result is sent as JSON null.
        /// </summary>
        [HttpPost]
        public JsonResult GetWorkflowAndSla(int taskId, int serviceId, TaskFieldEnum field, int priorityId,int creatorId, int workflowId, int statusId, int? taskTypeId, int[] assetIds, int[] categoryIds, [FromServices] IAlraNixPrincipal principal)
        {
            var identity = (IAlraNixIdentity)principal.Identity;
            var data = _taskService.GetWorkflowAndSLA(field, workflowId, serviceId, priorityId, taskId, statusId, creatorId,taskTypeId, assetIds, categoryIds, _dc, identity);
            if (data == null)
            { return Json(null); }
            // Each part that the service left null stays null in the JSON. Reaction and resolution
            // times go out as date strings, the remaining resolution time as a date-time duration
            // string, and the status list is null-propagated when Statuses is null.
            return Json(new
            {
                SLAData = data.SLAData == null ? null : new
                {
                    slaName = data.SLAData.ServiceLevelName,
                    reactionTime = data.SLAData.ReactionTime.ToDateString(),
                    resolutionTime = data.SLAData.ResolutionTime.ToDateString(),
                    totalTime = data.SLAData.ResolutionTimeLeft.GetDateTimeString()
                },
                CalculateWorkflowData = data.CalculateWorkflowData,
                CalculateSLAData = data.CalculateSLAData,
                WorkflowData = data.WorkflowData == null ? null : new
                {
                    statusId = data.WorkflowData.SelectedStatusId,
                    statuses = data.WorkflowData.Statuses?.Select(s => new { id = s.Id, name = s.Name, final = s.IsFinal, concurrence = s.IsConcurrence }),
                    id = data.WorkflowData.WorkflowId,
                    text = data.WorkflowData.WorkflowName
                }
            });
        }



        /// <summary>
        /// The identity is injected directly instead of being cast from the principal. The
        /// service's view is serialized unchanged.
        /// </summary>
        [HttpGet]
        public JsonResult GetUpdateTaskOnStatusChange(int serviceId, int statusId,int creatorId, int? typeid, [FromServices] IAlraNixIdentity identity)
        {
            UpdateTaskOnStatusChangeView result = _taskService.GetUpdateTaskViewOnStatusChange(serviceId, statusId, creatorId, typeid, identity, _dc);
            return Json(result);
        }

        /// <summary>
        /// date must be supplied, because date.Value throws on a missing value and there is no try
        /// here. The service's end of day is treated as server-local time and converted to the
        /// user's zone before formatting.
        /// </summary>
        [HttpPost]
        public JsonResult GetEndOfDayWithSchedule(int serviceId, DateTime? date, [FromServices] IAlraNixIdentity identity)
        {
            string schedule = _taskService.GetEndOfDayWithSchedule(serviceId, date.Value, _dc, identity)
                .ConvertToTimeZone(TimeZoneInfo.Local.Id, identity.TimeZoneId)
                .ToDateString();
            return Json(new { schedule });
        }

        [HttpPost]
        public JsonResult ValidateTaskTimeField
            (int taskId, int serviceId, [ToLocalDateTimeZone]DateTime? date, string field, [FromServices] IAlraNixPrincipal principal)
        {
            // The date arrives already converted to server-local time by ToLocalDateTimeZone. The
            // returned message is passed through as is.
            string msg = _taskService.ValidateTaskTimeField(taskId, serviceId, date, field, _dc, principal);
            return Json(new { msg });
        }

        /// <summary>
        /// Passes the overdue flags, countdown messages and changed flags through unchanged, and
        /// formats the four plan and fact durations with GetTimeString.
        /// </summary>
        [HttpPost]
        public JsonResult GetTaskTimeInfo(int taskId, int serviceId, int statusId, [ToLocalDateTimeZone]DateTime? reactionPlan,
            [ToLocalDateTimeZone]DateTime? reactionFact, [ToLocalDateTimeZone]DateTime? deadline, 
            [ToLocalDateTimeZone]DateTime? deadlineFact, [FromServices] IAlraNixPrincipal principal)
        {
            // All date inputs are shifted to server-local time by ToLocalDateTimeZone before the
            // calculation. Durations are formatted as time strings.
            var timeInfo = _taskService.GetTaskTimeInfo(taskId, serviceId, statusId, reactionPlan, reactionFact, deadline, deadlineFact, _dc, principal);
            // The JSON keys rename the Resolution properties to deadline names; for example,
            // ResolutionOverdue is sent as deadlineOverdue.
            return Json(new
            {
                totalTime = timeInfo.CleanAndTotalTime,
                reactionOverdue = timeInfo.ReactionOverdue,
                deadlineOverdue = timeInfo.ResolutionOverdue,
                reactionCountdown = timeInfo.ReactionMessage,
                deadlineCountdown = timeInfo.ResolutionMessage,
                reactionTimeChanged = timeInfo.ReactionChanged,
                deadlineTimeChanged = timeInfo.ResolutionChanged,
                planReactionTime = timeInfo.PlanReactionTime.GetTimeString(),
                factReactionTime = timeInfo.FactReactionTime.GetTimeString(),
                planResolutionTime = timeInfo.PlanResolutionTime.GetTimeString(),
                factResolutionTime = timeInfo.FactResolutionTime.GetTimeString()
            });
        }

        /// <summary>
        /// Returns the same fields as GetTaskTimeInfo wrapped in JsonMessage.Data, plus the
        /// recalculated deadline and reaction date converted to the user's zone. A failure in the
        /// service is returned as a JsonMessage.
        /// </summary>
        [HttpPost]
        public JsonResult RecalculateReactionResolution(int taskId,int statusId, int serviceId, [ToLocalDateTimeZone]DateTime? recalculateDate, [ToLocalDateTimeZone]DateTime? reactionFact,
            [ToLocalDateTimeZone]DateTime? deadlineFact, [FromServices] IAlraNixPrincipal principal)
        {
            // The identity is needed only for the zone conversion. Because the cast happens before
            // the try, a non-matching identity throws outside the JsonMessage handling.
            IAlraNixIdentity identity = (IAlraNixIdentity)principal.Identity;
            try
            {
                var timeInfo = _taskService.RecalculateReactionResolution(taskId, statusId, serviceId, recalculateDate, reactionFact, deadlineFact, _dc, principal);
                return Json(new JsonMessage()
                {
                    Data = new
                    {
                        totalTime = timeInfo.CleanAndTotalTime,
                        reactionOverdue = timeInfo.ReactionOverdue,
                        deadlineOverdue = timeInfo.ResolutionOverdue,
                        reactionCountdown = timeInfo.ReactionMessage,
                        deadlineCountdown = timeInfo.ResolutionMessage,
                        reactionTimeChanged = timeInfo.ReactionChanged,
                        deadlineTimeChanged = timeInfo.ResolutionChanged,
                        planReactionTime = timeInfo.PlanReactionTime.GetTimeString(),
                        factReactionTime = timeInfo.FactReactionTime.GetTimeString(),
                        planResolutionTime = timeInfo.PlanResolutionTime.GetTimeString(),
                        factResolutionTime = timeInfo.FactResolutionTime.GetTimeString(),
                        deadline = timeInfo.Deadline.ConvertToTimeZone(identity.TimeZoneId).ToDateString(),
                        reactionDate = timeInfo.ReactionDate.ConvertToTimeZone(identity.TimeZoneId).ToDateString()
                    }
                });
            }
            catch (Exception exc)
            {
                return Json(new JsonMessage(exc));
            }
        }

        [HttpPost]
        public JsonResult RemoveExpenses(int id, DateTime changed, [FromServices] IAlraNixPrincipal principal)
        {
            try
            {
                // The task id is read before the expense is removed, because the row is needed to
                // find it. First throws when no expense has this id, and the catch below returns
                // that as a JsonMessage.
                var taskId = _dc.TaskExpenses.First(te => te.Id == id).TaskId;


                // The service receives the client's changed timestamp together with the expense id
                // and returns the task's new changed time, or null.
                DateTime? newTaskChanged = _taskService.RemoveExpenses(id, changed, _dc, principal);

                // Re-queries the task's remaining expenses after removal, so the totals no longer
                // include the deleted row.
                var expenses = _dc.TaskExpenses.Where(te => te.TaskId == taskId);

                decimal expensesRate = 0;
                int minutes = 0;

                foreach (var expense in expenses)
                {
                    minutes += expense.Minutes;

                    // Cost is minutes times rate over 60, so the rate is per hour. For example, 90
                    // minutes at rate 40 adds 60.
                    expensesRate += expense.Minutes * expense.Rate / 60;
                }

                var identity = (IAlraNixIdentity)principal.Identity;

                return Json(new
                {
                    success = true,
                    taskChanged = newTaskChanged?.ConvertToTimeZone(identity.TimeZoneId).ToString("G") ?? "",
                    totalTime = FormatHelper.MinutesToHoursOrHoursMinutes(minutes),
                    expense = expensesRate
                });

            }
            catch (Exception exc)
            {
                return Json(new JsonMessage(exc));
            }
        }

        /// <summary>
        /// Renders the TaskLifeTimeFull view with the lifetime model that the service builds for
        /// this task and principal.
        /// </summary>
        [HttpGet]
        public ActionResult GetTaskLifeTimeFull(int id, [FromServices] IAlraNixPrincipal principal)
        {
            var taskLifeTime = _taskService.GetTaskLifeTimeFull(id, _dc, principal);
            return View("TaskLifeTimeFull", taskLifeTime);
        }

        /// <summary>
        /// Renders the TaskNotifications view with the task's notifications as returned by the
        /// service for this principal.
        /// </summary>
        [HttpGet]
        public ActionResult LoadNotifications(int id, [FromServices] IAlraNixPrincipal principal)
        {
            var notifications = _taskService.GetTaskNotificationsView(id, _dc, principal);
            return View("TaskNotifications", notifications);
        }
    }
}

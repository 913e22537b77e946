/*
 * Serves the settings pages for task repeat rules to users with the editsettings role. It lists
 * rules in four tables by periodicity, loads a rule for editing, validates and saves it, and
 * offers AJAX actions to pause a rule, generate tasks and read the repeat limit. On load, a saved
 * rule's dates are converted into the rule's own time zone for display, and BeforeSubmit converts
 * them again before saving. It then decides whether NextCreateDate must be recalculated. A "ref"
 * query value, kept in ReferenceId, carries a task id through the edit so that redirects after
 * saving lead back to that task.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using AlraNix.Common;
using AlraNix.Common.ActionResult;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Exceptions;
using AlraNix.Domain.Models;
using AlraNix.Domain.Services;
using AlraNix.Helpers;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.Controller;
using Microsoft.Extensions.DependencyInjection;
using static AlraNix.ResourceHelper;

namespace AlraNix.Mvc.Controllers
{
    [AllowedRole("editsettings")]
    public class TaskRepeatController : TableController<AlraNixDataContext, TaskRepeatRule>
    {
        /// <summary>
        /// Task id taken from the "ref" query value in EntityLoaded or BeforeSubmit; when set, it
        /// is appended to redirect URLs and passed to the view.
        /// </summary>
        protected string ReferenceId { get; set; }


        /// <summary>
        /// Loads the non-system extensions for the list view before the base class renders the rule
        /// tables.
        /// </summary>
        public override void List()
        {
            RegisterScript("taskrepeat/list.js");

            using (var dc = new AlraNixDataContext())
            {
                ViewData["extensions"] = dc.Extensions.Where(e => e.System == false).ToArray();
            }


            base.List();
        }

        /// <summary>
        /// Prepares a new or loaded rule for the edit form: it applies a template task from the
        /// query, fills the lookup lists, and puts dates and time into the form's local terms.
        /// </summary>
        protected override void EntityLoaded(AlraNixDataContext dc, TaskRepeatRule entity)
        {
            if (!string.IsNullOrEmpty(Request.QueryForm("taskid")))
            {
                // A non-numeric taskid leaves taskid at 0, so the existence check decides whether
                // the rule gets a template.
                int.TryParse(Request.QueryForm("taskid"), out int taskid);
                if (dc.Tasks.Any(t => t.Id == taskid))
                {
                    entity.TemplateTaskId = taskid;
                    entity.CopyDetails = true;
                }
                // InitRule runs whenever a taskid value is present, even if no task with that id
                // exists.
                entity.InitRule(dc);
            }

            if (!string.IsNullOrEmpty(Request.QueryForm("ref")))
            {
                ReferenceId = Request.QueryForm("ref");
            }

            RegisterScript("table.js", "jquery.highlight.js", "jquery.color.js", "jquery.timeselect.js", "date.js",
                "jquery.scrollto.js", "taskrepeat/searchTask.js");
            RegisterStylesheet("task/taskrepeat.css", "timeselect/jquery.timeselect.css");

            // Keys 1 to 4 are the numeric PeriodicityType values the form posts back;
            // CreateDataTable uses the same four types to split the list.
            ViewData["PeriodicityTypes"] = new NameValueCollection
            {
                {"1", GeneralResource("TaskRepeat.Daily")},
                {"2", GeneralResource("TaskRepeat.Weekly")},
                {"3", GeneralResource("TaskRepeat.Monthly")},
                {"4", GeneralResource("TaskRepeat.Annually")}
            };
            ViewData["EndTypes"] = new NameValueCollection
            {
                {"1", GeneralResource("TaskRepeat.Never")},
                {"2", GeneralResource("TaskRepeat.ByDate")},
                {"3", GeneralResource("TaskRepeat.ByMaxRepeatsCount")}
            };

            if (!string.IsNullOrEmpty(ReferenceId))
            {
                ViewData["ref"] = ReferenceId;
            }

            ViewData["timezones"] = TimeZoneInfo.GetSystemTimeZones();
            if (string.IsNullOrEmpty(entity.TimeZone)) entity.TimeZone = Identity.TimeZoneId;

            // A saved rule's dates are shown in the rule's time zone; EndDate is converted only
            // when the rule ends by date.
            if (entity.Id > 0)
            {
                entity.StartDate = entity.StartDate.ConvertToTimeZone(entity.TimeZone);
                if (entity.EndType == (int)EndPeriodType.ByDate) entity.EndDate = entity.EndDate.ConvertToTimeZone(entity.TimeZone);
            }
            else
            {
                // A new rule defaults to the current server time, e.g. 9:05 becomes "09:05", and
                // starts today at midnight.
                entity.RepeatTime = $"{DateTime.Now.Hour:00}:{DateTime.Now.Minute:00}";
                entity.StartDate = DateTime.Now.ToCustomTime("00:00");
            }

            ViewData["extensions"] = dc.Extensions.Where(e => e.System == false).ToArray();
        }

        /// <summary>
        /// On success it clears the error state kept in Session and opens the saved rule. With
        /// entityId 5, tab "history" and ReferenceId "12", the target is
        /// "view/5?tab=history&amp;ref=12". Any exception sends the user to the error action.
        /// </summary>
        public override void RedirectAfterSave(int entityId)
        {
            if (ViewData.Exceptions.Count == 0)
            {
                Session.Remove("ErrorEntity");
                Session.Remove("ErrorText");
                if (ViewData.Contains("tab") && !string.IsNullOrEmpty(ViewData["tab"].ToString()))
                {
                    RedirectToAction($"view/{entityId}?tab={ViewData["tab"]}{(!string.IsNullOrEmpty(ReferenceId) ? $"&ref={ReferenceId}" : "")}");
                    return;
                }

                RedirectToAction($"view/{entityId}{(!string.IsNullOrEmpty(ReferenceId) ? $"?ref={ReferenceId}" : "")}");
                return;
            }

            RedirectToAction("error", null);
        }

        /// <summary>
        /// Pointing TablePartialTemplatePath at the table partial makes the base Delete render just
        /// the rule table.
        /// </summary>
        public override void Delete()
        {
            TablePartialTemplatePath = "~/views/taskrepeat/_table.haml";
            base.Delete();
        }

        /// <summary>
        /// When the "deletetasks" query value parses as true, every task whose TaskRepeatRuleId
        /// matches a deleted rule is also deleted; a missing or unparsable value keeps the tasks.
        /// </summary>
        protected override void EntityDeleted(AlraNixDataContext dc, List<TaskRepeatRule> deleted)
        {
            if (!string.IsNullOrEmpty(Request.QueryForm("deletetasks")))
            {
                bool.TryParse(Request.QueryForm("deletetasks"), out var deletetasks);
                if (deletetasks)
                {
                    var ids = deleted.Select(r => r.Id).ToList();
                    var taskids = dc.Tasks.Where(t => t.TaskRepeatRuleId != null && ids.Contains((int)t.TaskRepeatRuleId))
                        .Select(t => t.Id);
                    DeleteTasks(taskids.ToArray());
                }
            }
        }

        /// <summary>
        /// Deletes tasks through TaskService as the current user; the returned ids are tasks that
        /// were not deleted, and any such id turns into an exception.
        /// </summary>
        public void DeleteTasks(int[] ids)
        {
            var result = new TaskService(new SettingsService(), null, null, AppServicesHelper.Services.GetService<AutoMapper.IMapper>()).Delete(ids, Identity);

            if (result.Length > 0)
            {
                var taskids = string.Join(", ", result.Distinct().ToArray());
                // The message keeps its list short: a joined string of 90 or more characters is
                // cut to 87 and given "...", so it is at most 90 characters.
                if (taskids.Length >= 90)
                {
                    taskids = taskids.Substring(0, 87);
                    taskids += "...";
                }
                throw new Exception(string.Format(GeneralResource("Task.NotEnoughtRights"), taskids));
            }
        }

        /// <summary>
        /// Sets the rule's Active flag from its Paused value and saves it, then re-renders the rule
        /// table. A non-numeric id throws, as does an id with no rule.
        /// </summary>
        public void TogglePause()
        {
            if (!string.IsNullOrEmpty(Request.QueryForm("id")))
            {
                int id = int.Parse(Request.QueryForm("id"));
                using (var dc = new AlraNixDataContext())
                {
                    var rule = dc.TaskRepeatRule.First(r => r.Id == id);
                    rule.Active = rule.Paused;
                    dc.SubmitChanges();
                }
            }

            TablePartialTemplatePath = "~/views/taskrepeat/_table.haml";
            List();
        }

        /// <summary>
        /// Cleans the text fields, sets the active state from the "paused" value, links the
        /// template task and converts the dates. It then checks the periodicity and clears and
        /// recalculates NextCreateDate when the schedule changed.
        /// </summary>
        protected override void BeforeSubmit(AlraNixDataContext dc, TaskRepeatRule entity)
        {
            entity.TemplateName = XSSHelper.ClearXXS(entity.TemplateName);
            entity.ServiceName = XSSHelper.ClearXXS(entity.ServiceName);
            entity.Active = true;

            if (!string.IsNullOrEmpty(Request.QueryForm("paused")))
            {
                entity.Active = false;
            }

            if (!string.IsNullOrEmpty(Request.QueryForm("ref")))
            {
                ReferenceId = Request.QueryForm("ref");
            }

            if (entity.TemplateTaskId > 0)
            {
                var task = dc.Tasks.FirstOrDefault(t => t.Id == entity.TemplateTaskId);
                // Linking through the navigation property ties the template task to this rule when
                // the context saves.
                if (task != null) task.TaskRepeatRule = entity;
            }

            // The rule's time zone and the server's local zone id are passed in, in the opposite
            // order to the display conversion in EntityLoaded.
            entity.StartDate = entity.StartDate.ConvertToTimeZone(entity.TimeZone, TimeZoneInfo.Local.Id);
            if (entity.EndType == (int)EndPeriodType.ByDate) entity.EndDate = entity.EndDate.ConvertToTimeZone(entity.TimeZone, TimeZoneInfo.Local.Id);

            entity.ValidatePeriodicityValue();
            // Only non-daily periodicities (type other than "1") must have at least one value
            // selected; otherwise saving fails with a localized message.
            if (Request.QueryForm("periodicitytype") != "1")
                if (!entity.ValidatePeriodicityValue()) throw new ArgumentException(GeneralResource("TaskRepeat.DaysNotSelected"));

            // An edit that leaves start date, time, periodicity, template task and time zone
            // unchanged keeps the stored NextCreateDate, so pausing or renaming does not shift the
            // schedule.
            bool recalcNecessary = true;
            if (entity.Id > 0)
            {
                // A second context reads the stored row, so the comparison is against saved values
                // and not against the edited instance tracked by dc.
                using (var dc2 = new AlraNixDataContext())
                {
                    var oldentity = dc2.TaskRepeatRule.First(r => r.Id == entity.Id);
                    if (oldentity.StartDate == entity.StartDate && oldentity.RepeatTime == entity.RepeatTime && oldentity.PeriodicityType == entity.PeriodicityType &&
                        oldentity.PeriodicityValue == entity.PeriodicityValue && oldentity.TemplateTaskId == entity.TemplateTaskId && oldentity.TimeZone == entity.TimeZone)
                        recalcNecessary = false;

                    // When the template task changes, the old template task is unlinked through
                    // dc, so the change is saved together with the rule.
                    if (oldentity.TemplateTaskId > 0 && oldentity.TemplateTaskId != entity.TemplateTaskId)
                    {
                        if (dc.Tasks.Any(t => t.Id == oldentity.TemplateTaskId))
                        {
                            dc.Tasks.First(t => t.Id == oldentity.TemplateTaskId).TaskRepeatRuleId = null;    
                        }
                    }
                }
            }

            if (recalcNecessary)
            {
                entity.NextCreateDate = null;
                entity.RecalculateNextCreateDate();
            }
        }

        /// <summary>
        /// Ignores the incoming query and builds one table per periodicity type in ViewData; the
        /// daily table is returned as the base class's main table.
        /// </summary>
        protected override DataTable CreateDataTable(AlraNixDataContext dc, IQueryable query)
        {
            var dailyquery = dc.TaskRepeatRule.Where(r => r.PeriodicityType == (int)PeriodType.Daily);
            var weeklyquery = dc.TaskRepeatRule.Where(r => r.PeriodicityType == (int)PeriodType.Weekly);
            var monthlyquery = dc.TaskRepeatRule.Where(r => r.PeriodicityType == (int)PeriodType.Monthly);
            var annuallyquery = dc.TaskRepeatRule.Where(r => r.PeriodicityType == (int)PeriodType.Annually);
            ViewData["dailyRules"] = base.CreateDataTable(dc, dailyquery);
            ViewData["weeklyRules"] = base.CreateDataTable(dc, weeklyquery);
            ViewData["monthlyRules"] = base.CreateDataTable(dc, monthlyquery);
            ViewData["annuallyRules"] = base.CreateDataTable(dc, annuallyquery);

            return ViewData["dailyRules"] as DataTable;
        }

        /// <summary>
        /// Creates "count" tasks from one rule now, saving the context even when some fail. The
        /// response is a success message or one error whose text shows the created count and each
        /// distinct failure message once.
        /// </summary>
        public void GenerateTasks()
        {
            var taskservice = new TaskService(new SettingsService(), null, null, AppServicesHelper.Services.GetService<AutoMapper.IMapper>());
            using (var dc = new AlraNixDataContext())
            {
                var count = int.Parse(Request.QueryForm("count"));
                var ruleId = int.Parse(Request.QueryForm("ruleid"));
                var rule = dc.TaskRepeatRule.First(r => r.Id == ruleId);
                var exceptionList = rule.GenerateTasks(dc, count, taskservice);
                dc.SubmitChanges();
                if (exceptionList.Count == 0)
                {
                    RenderJson(GeneralResource("TaskRepeat.TasksCreatedSuccess"));
                    return;
                }

                // The created count is count minus failures, e.g. 10 requested with 3 failures
                // gives 7.
                var exceptionMessageRu = $"{GeneralResource("TaskRepeat.TasksCreated")}:{count - exceptionList.Count}. " + string.Join("; ", exceptionList.Select(e => e.ExceptionMessageRu).Distinct().ToArray());
                var exceptionMessageEn = $"{GeneralResource("TaskRepeat.TasksCreated")}:{count - exceptionList.Count}. " + string.Join("; ", exceptionList.Select(e => e.ExceptionMessageEn).Distinct().ToArray());
                // Russian messages are chosen only when Language is exactly "RU"; English is used
                // otherwise.
                RenderJson(new AJAXResult(new Exception(Language == "RU" ? exceptionMessageRu : exceptionMessageEn)));
                return;
            }
        }

        /// <summary>
        /// When "ref" is present, the user goes back to that task's view page instead of the base
        /// return target.
        /// </summary>
        protected override void ReturnAfterSave(string page)
        {
            if (string.IsNullOrEmpty(Request.QueryForm("ref")))
            {
                base.ReturnAfterSave(page);
            }
            else
            {
                var path = $"/Task/View/{Request.QueryForm("ref")}";
                Response.Redirect(path);
            }

        }

        /// <summary>
        /// Returns the rule's MaxRepeats as JSON; an unknown or non-numeric ruleid throws.
        /// </summary>
        public void ReloadMaxRepeats()
        {
            using (var dc = new AlraNixDataContext())
            {
                var ruleId = int.Parse(Request.QueryForm("ruleid"));
                var rule = dc.TaskRepeatRule.First(r => r.Id == ruleId);
                RenderJson(rule.MaxRepeats);
            }
        }
    }
}

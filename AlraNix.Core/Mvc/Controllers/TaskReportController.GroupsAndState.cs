/*
 * Builds the task report's grouped rows and serves its group, filter and saved-state actions.
 * ConvertQueryToResult takes tasks that are already grouped and turns each one into a flat
 * TaskDetails row. On the way it converts dates to the user's time zone, hides assets the user's
 * role may not see, and fills time facts through CalculateTimeParameters. Excel sets a view-data
 * flag and then calls List, and ConvertQueryToResult reads that flag to prefix task names with a
 * redirect link. LoadGroup, EditGroup, InitState and EditFilter each load task types, user fields,
 * statuses and task-type combo boxes before rendering. EditGroup also restores a saved filter into
 * TableState.
 */
using AlraNix.Common;
using AlraNix.Common.ActionResult;
using AlraNix.Common.Helpers;
using AlraNix.Common.State;
using AlraNix.Domain;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.TaskGroupReport;
using AlraNix.Domain.ViewModels;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.Controller;
using AlraNix.Web.Infrastructure.State;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace AlraNix.Mvc.Controllers
{
    internal partial class TaskReportController : ReportController<AlraNixDataContext, Task>
    {

        /// <summary>
        /// Returns a new list with one group per input group, in the same order. Count, Key and
        /// SubGroups are copied as they are. Items is replaced by TaskDetails rows built from the
        /// group's items, and every item must be a Task or the cast throws.
        /// </summary>
        private IEnumerable<GroupResult> ConvertQueryToResult(IEnumerable<GroupResult> groups)
        {
            using (var dc = new AlraNixDataContext())
            {
                // First throws if the current identity has no user row. The user's role feeds the
                // asset permission query, and the user's service desk path feeds the Excel name
                // links.
                var user = dc.Users.First(u => u.Id == Identity.Id);

                var result = new List<GroupResult>();

                // excel stays false unless ViewData holds a non-null "excel" value whose string
                // form parses as a boolean. Excel stores true, whose ToString is "True", so it
                // parses.
                var excel = false;
                if (ViewData.Contains("excel") && ViewData["excel"] != null)
                {
                    bool.TryParse(ViewData["excel"].ToString(), out excel);
                }
				// The timestamp is taken once, before the loop, and the same value is passed to
				// CalculateTimeParameters for every row.
				var currentDate = DateTime.Now;

				// The permission query stays deferred, so each lookup below runs it again.
				// A task whose TypeId matches no ServicePath main-field row gets a null permission.
				// When the role has no permission row, FiedlRolePermision is null.
				var mfs = dc.TaskTypeMainFields
                           .Where(p => p.MainField == (int)TaskMainFieldsEnum.Assets)
                           .Select(s => new
                                        {
                                            s.TaskTypeId,
                                            FiedlRolePermision = s.TaskTypeMainFieldPermissions.FirstOrDefault(c => c.RoleId == user.Role.Id)
                                        });
                // Each group gets its own TaskDetails list, so rows never move between groups.
                foreach (var tg in groups)
                {
                    var grForData = new GroupResult()
                    {
                        Count = tg.Count,
                        Key = tg.Key,
                        SubGroups = tg.SubGroups
                    };

                    var gtdList = new List<TaskDetails>();
                    foreach (Task task in tg.Items.Cast<Task>())
                    {
                        // Category NameXml values are projected and materialized first, and only
                        // then translated with GetCurrentLanguageText in memory. A category with a
                        // null NameXml gives a null entry, which string.Join writes as an empty
                        // segment, for example "Hardware,,Network".
                        var categoryNames = task.TaskCategories.Select(s => new { NameXml = s.Category.NameXml }).ToList().Select(s => s.NameXml?.GetCurrentLanguageText()).ToList();

                        // The file names come from task.Files, and the links built from them
                        // decide AttachmentIcon. HasAttachment, by contrast, only checks that
                        // Files is non-empty.
                        string fileNames = Task.GetFileNames(task.Files);
                        string fileLinks = Task.GetFileLinks(fileNames, true);

                        // In Excel mode the name becomes the service desk path without its
                        // trailing slash, then "/redirect.htm?page=task/view/{Id}", a space and
                        // the task name; task 42 "Printer" ends with "task/view/42 Printer".
                        // EditorName falls back to "AlraNix" when EditorId is not positive. A task
                        // without a type gets an empty type name and the icon "withouttype.gif".
                        TaskDetails gtd = new TaskDetails()
                        {
                            Id = task.Id,
                            PriorityId = task.PriorityId,
                            StatusId = task.StatusId,
                            ServiceId = task.ServiceId,
                            ParentId = task.ParentId,
                            Path = task.Path,
                            Name = excel
                                        ? $"{user.GetServiceDeskPath().TrimEnd('/')}/redirect.htm?page=task/view/{task.Id} {task.Name}"
                                        : task.Name,
                            Description = task.Description,
                            Deadline = task.Deadline.ConvertToTimeZone(Identity.TimeZoneId),
                            ReactionDate = task.ReactionDate.ConvertToTimeZone(Identity.TimeZoneId),
                            Created = task.Created.ConvertToTimeZone(Identity.TimeZoneId),
                            Changed = task.Changed.ConvertToTimeZone(Identity.TimeZoneId),
                            Closed = task.Closed.ConvertToTimeZone(Identity.TimeZoneId),
                            LastStatusChangedDate = task.LastStatusChangedDate.ConvertToTimeZone(Identity.TimeZoneId),
                            
                            CreatorId = task.CreatorId,
                            CreatorData = task.Creator.UserData?.DataMapped,
                            CreatorDepartment = task.Creator.Company.FullName,
                            EditorId = task.EditorId,
                            CacheExecutors = task.Executors,
                            ExecutorCompany = "",
                            Coordinators = task.Coordinators,
                            Participants = task.Participants,
                            Files = fileLinks,
                            Categories = string.Join(",", categoryNames),
                            HoursMinutes = task.Hours.HoursToHoursMinutes(),
                            Hours = task.Hours,
                            Price = task.Price,
                            ReactionOverdue = task.ReactionOverdue,
                            ResolutionOverdue = task.ResolutionOverdue,
                            Escalated = task.Escalated,
                            Assets = IsCanViewAssets(mfs.FirstOrDefault(x => x.TaskTypeId == task.TypeId)?.FiedlRolePermision)
                                        ? task.Assets
                                        : null,
                            HasAttachment = !string.IsNullOrEmpty(task.Files),
                            AttachmentIcon = Task.HasNotDeletedAttachmentsByFileLinks(fileLinks),
                            HasChildren = task.Tasks.Any(),
                            NoExecutors = string.IsNullOrEmpty(task.Executors),

                            PriorityName = task.Priority.Name,
                            StatusName = task.Status.Name,
                            StatusIsFinal = task.Status.IsFinal,
                            StatusIcon = task.Status.Image16,
                            PriorityIcon = task.Priority.Image16,
                            ServiceName = task.Service.Name,
                            TypeName = task.TaskType == null ? "" : task.TaskType.Name,
                            TypeIcon = task.TaskType == null ? "withouttype.gif" : task.TaskType.Image16,
                            CreatorName = task.Creator.Name,
                            CreatorEmail = task.Creator.Email,
                            EditorName = task.EditorId > 0 ? task.Editor.Name : "AlraNix",
                            Lifetime = "",
                            // The fields' values are read where the card saves them (Task.IsBetaTfv).
                            Data = Task.IsBetaTfv
                                        ? new XElement("data", task.TaskFieldValues.Where(v => !v.IsDeleted).Select(v => new XElement("field", new XAttribute("id", v.FieldId), task.GetAttribute(v.FieldId)))).ToString()
                                        : task.DataMapped,

                            EvaluationName = task.EvaluationId.HasValue
                                                ? task.Evaluation.Name
                                                : "",

                            //region time parameters

                            CompletionStatus = task.CompletionStatus,
                            ReactionDateFact = task.ReactionDateFact.ConvertToTimeZone(Identity.TimeZoneId),
                            ResolutionDateFact = task.ResolutionDateFact.ConvertToTimeZone(Identity.TimeZoneId),
                            ResolutionTimePlan = task.ResolutionTime.MinutesToHoursMinutes(),
                            ReactionTimePlan = task.ReactionTime.MinutesToHoursMinutes(),
                            ReactionTimeFact = task.ReactionTimeFact.MinutesToHoursMinutes(),

                            ExecutorGroup = task.ExecutorGroup == null ? "" : task.ExecutorGroup.Name
                            //endregion
                        };

                        // Runs after the row is built, so the three fact durations it sets come on
                        // top of the plan and fact values assigned above.
                        CalculateTimeParameters(dc, task, gtd, currentDate);

                        gtdList.Add(gtd);
                    }

                    grForData.Items = gtdList;
                    result.Add(grForData);
                }

                return result;
            }
        }

        /// <summary>
        /// Расчет полей, связанных со временем
        /// </summary>
        public static void CalculateTimeParameters(AlraNixDataContext dc, Task task, TaskDetails taskDetails, DateTime currentDate)
        {
            // Each call reads the task's histories for one time type and formats the resulting
            // minutes as hours and minutes. Every task therefore costs three separate history
            // lookups.
            taskDetails.ClientReactionTimeFact = TaskTimeHelper.GetResultTimeByTaskHistories(dc, task, (int)TaskTimeTypeEnum.ClientReactionTime).MinutesToHoursMinutes();
            taskDetails.ClearResolutionTimeFact = TaskTimeHelper.GetResultTimeByTaskHistories(dc, task, (int)TaskTimeTypeEnum.ClearResolutionTime).MinutesToHoursMinutes();
            taskDetails.ResolutionTimeFact = TaskTimeHelper.GetResultTimeByTaskHistories(dc, task, (int)TaskTimeTypeEnum.ResolutionTime).MinutesToHoursMinutes();
        }

        /// <summary>
        /// The template, the layout and the "excel" flag must all be set before List runs, because
        /// ConvertQueryToResult reads the flag while List builds the rows.
        /// </summary>
        public override void Excel()
        {
            TemplatePath = "~/views/taskreport/excel.haml";
            LayoutPath = "~/views/layouts/excelpage.haml";
            ViewData["excel"] = true;
            List();
        }

        /// <summary>
        /// Renders only the group fragment: the layout is "none", and the default group template is
        /// used only when no TemplatePath is already set. InitState runs before CustomInit and
        /// CreateColumns; it fills TaskTypes, UserFields, _statuses and TaskTypeComboBoxes and may
        /// prune the saved group keys.
        /// </summary>
        public void LoadGroup()
        {
            using (var dc = new AlraNixDataContext())
            {
                if (string.IsNullOrEmpty(TemplatePath))
                {
                    TemplatePath = "~/views/taskreport/group.haml";
                }
                LayoutPath = "none";

                InitState();
                CustomInit(dc);
                CreateColumns(dc);

                ViewData["statuses"] = dc.Status.ToList();

                RenderView();
            }
        }

        /// <summary>
        /// Loads the same lookup lists as InitState but does not call it. Instead it seeds
        /// TableState from a saved filter chosen by the "stateid" parameter, then builds the
        /// columns and the group configurator.
        /// </summary>
        public void EditGroup()
        {
            var dc = new AlraNixDataContext();
            {
                TaskTypes = dc.TaskTypes.OrderBy(stt => stt.SortOrder).ToList();
                UserFields = dc.UserFields.OrderBy(suf => suf.SortOrder).ToList();
                _statuses = dc.Status.ToList();

                var taskTypeFieldIds = TaskTypes.SelectMany(x => x.TaskTypeFields)
                                                .Select(x => x.Id)
                                                .ToArray();

                // The actual combo boxes are narrowed by TaskTypeFieldId to the field ids
                // collected from the loaded task types.
                TaskTypeComboBoxes = TaskTypeComboBox.GetActuals(dc)
                                                     .InRange(wr => wr.TaskTypeFieldId, 2000, taskTypeFieldIds)
                                                     .ToList();

                if (string.IsNullOrEmpty(TemplatePath))
                {
                    TemplatePath = "~/views/taskreport/group.haml";
                }

                LayoutPath = "none";

                var stateIdRequest = Request.QueryForm("stateid");
                var stateId = 0;
                // A missing or non-numeric stateid leaves stateId at 0, and that id is then looked
                // up like any other.
                int.TryParse(stateIdRequest, out stateId);

                // A filter is found only if it is shared (UserId null) or belongs to the current
                // user; any other id gives null.
                string state = dc.Set<Filter>().FirstOrDefault(f => f.Id == stateId && (f.UserId == null || f.UserId == Identity.Id))?.SerializeFilter;

                //Если filter IS NULL, то задаём пустое значение
                if (state == null)
                {
                    state = string.Empty;
                }

                // Independent keys are trimmed, for example " a" becomes "a". When none are
                // configured, null is passed on.
                var filterIndependents = FilterIndependentKeys != null
                                             ? FilterIndependentKeys.Select(x => x.Trim()).ToArray()
                                             : null;

                TableState = _tableStateService.GetConfiguredTableState(ConfiguratorPath, Name, ActionKey, filterIndependents);

                // десериализовываем переданное состояние и записываем в создаваемое состояние
                NameValueCollection loadState = StateHelper.DeserializeState(state);
                // The deserialized saved values replace the configured state, and StateId records
                // which filter they came from.
                TableState.State = loadState;
                TableState.StateId = stateId;
            }

            // Columns are created only after TableState holds the restored state.
            CustomInit(dc);
            CreateColumns(dc);

            ViewData["statuses"] = dc.Status.ToList();
            InitGroupConfigurator();
            RenderView();
        }

        /// <summary>
        /// Answers by JSON whether the group column named by "groupfield" is a date column. An
        /// empty or missing alias and an unknown alias both return false.
        /// </summary>
        public void IsDate()
        {
            var groupAlias = Request.QueryForm("groupfield");

            groupAlias.Replace("\"", "%22");

            if (string.IsNullOrEmpty(groupAlias))
            {
                RenderJson(new AJAXResult(false));
                return;
            }
            
            InitGroupConfigurator();
            // SingleOrDefault throws if two group columns share the alias.
            var currentColumn = _groupColumns.SingleOrDefault(gc => gc.GroupAlias == groupAlias);

            if (currentColumn != null && currentColumn.IsDate)
            {
                RenderJson(new AJAXResult(true));
                return;
            }

            RenderJson(new AJAXResult(false));
        }

        /// <summary>
        /// Loads the lookup lists the report views use. When the request has a non-empty "rebuild"
        /// value, it also prunes the stored group settings and saves the state again.
        /// </summary>
        protected override void InitState(string[] excludeList = null)
        {
            base.InitState();
            var dc = new AlraNixDataContext();

            TaskTypes = dc.TaskTypes.OrderBy(stt => stt.SortOrder).ToList();
            UserFields = dc.UserFields.OrderBy(suf => suf.SortOrder).ToList();
            _statuses = dc.Status.ToList();

            // Distinct removes repeated field ids before the combo-box range filter.
            var taskTypeFieldIds = TaskTypes.SelectMany(x => x.TaskTypeFields)
                                            .Select(x => x.Id)
                                            .Distinct()
                                            .ToArray();

            TaskTypeComboBoxes = TaskTypeComboBox.GetActuals(dc)
                                                 .InRange(wr => wr.TaskTypeFieldId,
                                                          2000,
                                                          taskTypeFieldIds)
                                                 .ToList();

            // Without "rebuild" the state is left exactly as the base class restored it.
            if (string.IsNullOrEmpty(Request.QueryForm("rebuild")))
            {
                return;
            }

            // Only keys that start with "tb_gr_" and are absent from the request are dropped. If
            // the state holds tb_gr_1 and tb_gr_2 but the request sends only tb_gr_1, tb_gr_2 is
            // removed.
            var groupPrefixKeys = State.AllKeys.Where(k => k.StartsWith("tb_gr_") && !Request.AllKeys().Contains(k)).ToList();

            foreach (var key in groupPrefixKeys)
            {
                State.Remove(key);
            }

            // The pruned state is stored under the report name plus the action key for the current
            // user.
            StateInitializer.SetState($"{Name}{ActionKey}", State, Identity.Id);
        }

        /// <summary>
        /// Always loads the configured TableState. It renders the save-filter dialog only when
        /// SaveFilter is true, calling InitState just before rendering.
        /// </summary>
        public override void ShowSaveState()
        {
            var filterIndependents = FilterIndependentKeys != null
                                         ? FilterIndependentKeys.Select(x => x.Trim()).ToArray()
                                         : null;

            TableState = _tableStateService.GetConfiguredTableState(ConfiguratorPath,
                                                                   Name,
                                                                   ActionKey,
                                                                   filterIndependents);

            if (!SaveFilter)
            {
                return;
            }

            LayoutPath = "none";
            TemplatePath = "~/views/_table/savefilter_report.haml";

            InitState();

            RenderView();
        }

        /// <summary>
        /// Fills the same lookup lists before the base filter editor runs. Here task types are
        /// loaded eagerly with their fields and service links, and the combo boxes are limited to
        /// those fields.
        /// </summary>
        public override void EditFilter()
        {
            var dc = new AlraNixDataContext();
            TaskTypes =
                dc.TaskTypes.OrderBy(stt => stt.SortOrder).Include(s => s.TaskTypeFields).Include(s => s.ServiceTaskTypes).ToList();
            UserFields = dc.UserFields.OrderBy(suf => suf.SortOrder).ToList();
            _statuses = dc.Status.ToList();

            var taskTypeFieldIds = TaskTypes.SelectMany(x => x.TaskTypeFields)
                                            .Select(x => x.Id)
                                            .ToArray();

            TaskTypeComboBoxes = TaskTypeComboBox.GetActuals(dc)
                                                 .InRange(wr => wr.TaskTypeFieldId,
                                                          2000,
                                                          taskTypeFieldIds)
                                                 .ToList();

            base.EditFilter();
        }
    }
}

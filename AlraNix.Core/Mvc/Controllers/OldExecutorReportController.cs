/*
 * Builds a per-executor task report in which each row is one user linked to the filtered tasks. A
 * user counts if they are a task executor or, when a database setting is on, if they logged an
 * expense on the task. ProcessTable runs a fixed pipeline: state and filter setup, then
 * CustomFilter turns the task filter into a user list, then the users become ExecutorReportUser
 * rows. RowAdded fills each row's status counts, overdue counts, evaluation, hours and money from
 * the _tasks query that CustomFilter stored. The AddLinks methods turn filled cells into links to
 * the task report, or into redirect URLs for Excel export, by rebuilding the current filter plus
 * an executor condition. LoadFilter and EditFilter render the filter popup from the session state
 * or from a saved filter row.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Dynamic.Core.Exceptions;

using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Common.State;
using AlraNix.Common.Table;
using AlraNix.Domain;
using AlraNix.Domain.Models;
using AlraNix.Domain.Services;
using AlraNix.Domain.Filters;
using AlraNix.Helpers;
using AlraNix.Mvc.Infrastructure;
using AlraNix.Security;

using AlraNix.Web.Toolkit;
using AlraNix.Web.Infrastructure.State;

using LinqKit;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;

namespace AlraNix.Mvc.Controllers
{
    /// <summary>
    /// Only users in the viewreports role can open it; rows are User entities read through
    /// AlraNixDataContext.
    /// </summary>
    [AllowedRole("viewreports")]
    public class OldExecutorReportController : ReportController<AlraNixDataContext, User>
    {
        // Fields
        private static NLog.Logger logger;

        /// <summary>
        /// CustomFilter sets this filtered task query and RowAdded reads it for every row, so
        /// CustomFilter must run before any row is built; when no filter is applied it stays an
        /// empty in-memory query.
        /// </summary>
        private IQueryable<Domain.Models.Task> _tasks;
        /// <summary>
        /// Read once per controller instance. When true, an expense on a task also makes the user
        /// its executor, which widens the user list, each row's task set and every generated link
        /// condition.
        /// </summary>
        private bool _useExecutorsFromExpenses;

        // Properties

        protected ISettingsService SettingsService { get; set; }

        protected ITaskService TaskService { get; set; }

        protected ITaskFileService TaskFileService { get; set; }

        protected ITaskAutoAssignService TaskAutoAssignService { get; set; }

        protected sealed override string GetReportName()
        {
            return "Executor Report";
        }

        /// <summary>
        /// One instance is shared by the popup, CustomFilter, RowAdded and the link builders; its
        /// conditions come from CreateTaskFilterConditions and its values from Init.
        /// </summary>
        private readonly Filter<Domain.Models.Task> _taskFilter = new Filter<Domain.Models.Task>();

        public OldExecutorReportController()
        {
            logger = NLog.LogManager.GetCurrentClassLogger();
            ConfiguratorPath = "~/xml/reports/executorreport.xml";

            SettingsService = new SettingsService();
            TaskFileService = new TaskFileService();
            TaskAutoAssignService = new TaskAutoAssignService();

            // TaskService takes the AutoMapper instance from the application service provider; the
            // other three services are created directly here and passed in.
            TaskService = new TaskService(SettingsService, TaskFileService, TaskAutoAssignService, AppServicesHelper.Services.GetService<AutoMapper.IMapper>());

            // The setting is read from the database at construction, so a change applies to
            // requests served by new controller instances.
            _useExecutorsFromExpenses = SettingsService.GetFromDatabase<bool>("UseExecutorsFromExpensesInReport");

            FilterTemplatePath = "~/views/executorreport/filter.haml";
        }

        // /reports/executorreport/filter
        public override void LoadFilter()
        {
            using (AlraNixDataContext dc = new AlraNixDataContext())
            {
                // A template path that is already set is kept; the filter template is only the
                // fallback.
                if (string.IsNullOrEmpty(TemplatePath))
                {
                    TemplatePath = FilterTemplatePath;
                }

                LayoutPath = "none";

                // State must exist before CustomInit and InitFilter read it, and the conditions
                // must be created (with rendering on) before InitFilter calls
                // _taskFilter.Init(State).
                InitState();

                CustomInit(dc);

                CreateFilterConditions(dc, true);

                InitFilter();

                if (FilterApplied(State))
                {
                    // Tells the popup view that the current state carries an applied filter.
                    ViewData["FilterApplied"] = true;
                }

                // Save value
                ViewData["CanSaveFromPopup"] = (!TableState.IsCommonFilter || (TableState.IsCommonFilter && Principal.IsInRole("editfilters"))) && (_tableStateService.CanSaveFromPopup(TableState.ControllerName, TableState.ActionName));
                // A personal filter can always be saved. A common filter can be saved only by
                // users in editfilters. In both cases the table-state service must also allow
                // popup saving for this controller and action.
                ViewData["IsCommonFilter"] = TableState.IsCommonFilter;
                RenderView();
            }
        }

        protected override void CreateFilterConditions(AlraNixDataContext dc, bool render)
        {
            CreateTaskFilterConditions(dc, _taskFilter, render);
        }

        protected override void InitFilter(bool isEmpty = false)
        {
            _taskFilter.Init(State);
            ViewData["Filter"] = _taskFilter;

            using (AlraNixDataContext dc = new AlraNixDataContext())
            {
                // A null StateId is looked up as 0; the name is quote-escaped before it reaches
                // the view.
                ViewData["FilterName"] = HtmlHelper.EscapeQuotes(_tableStateService.GetStateName(dc, TableState.StateId ?? 0));
            };
            ViewData["EditFilterId"] = TableState.StateId;
        }

        protected override IQueryable<User> CustomFilter(AlraNixDataContext dc, IQueryable<User> query)
        {
            // Default empty query: with no applied filter RowAdded sees no tasks, and the user
            // query below is emptied as well.
            _tasks = new List<Domain.Models.Task>().AsQueryable();

            // The report is computed only when ViewData has FilterApplied or ColumnsChanged;
            // otherwise the table stays empty.
            if (ViewData.Contains("FilterApplied") || ViewData.Contains("ColumnsChanged"))
            {
                _tasks = dc.Tasks;
                if (Principal.IsInRole("browsedatawithrightsinreports"))
                {
                    // Users in this role see only tasks that TaskService.FilterTasksByUser leaves
                    // for their identity.
                    _tasks = TaskService.FilterTasksByUser(dc, _tasks, Identity);
                }

                _tasks = _taskFilter.ApplyFilter(_tasks);

                var byWork = dc.TaskExecutors.Select(x => new { x.UserId, x.TaskId });
                var byExpable = dc.TaskExpenses.Select(x => new { x.UserId, x.TaskId });

                // Union drops duplicate (UserId, TaskId) pairs, so a user with both an executor
                // row and an expense on one task adds the pair once.
                var executorsBase = _useExecutorsFromExpenses ? byWork.Union(byExpable) : byWork;
                // The filtered task ids are read into memory here and then used to restrict the
                // executor pairs.
                var tasksIds = _tasks.Select(t => t.Id).ToArray();
                // Example: tasks 10 and 11 with pairs (5,10), (6,11), (5,11) give users [5, 6]
                // after Distinct.
                var users = executorsBase.InRange(t => t.TaskId, 2000, tasksIds).Select(x => x.UserId).Distinct().ToArray();

                // The incoming base query is replaced entirely by the users found above, sorted by
                // name.
                query = dc.Users.InRange(u => u.Id, 2000, users).OrderBy(u => u.Name).AsQueryable();
                return query;
            }
            else
            {
                // if table must be empty then filter by non exists condition
                return query.Where(q => false);
            }
        }

        protected override void CreateColumns(AlraNixDataContext dc)
        {
            base.CreateColumns(dc);

            // Any hours or money columns from the configuration are removed first, so each appears
            // exactly once and after the other columns.
            Columns.RemoveAll(c => c.Id == "hours" || c.Id == "money");
            // Hours are written as formatted strings by RowAdded, so this column has no Excel data
            // type, unlike money.
            Columns.Add(new Column
            {
                Id = "hours",
                Title = ResourceHelper.GeneralResource("Reports.ExecutorHours"),
                SortAlias = null,
                Width = 3,
                CountTotal = true,
                Format = "",
                CssClass = "numeric",
                ExcelDataType = "",
                ExcelWidth = 50
            });
            Columns.Add(new Column
            {
                Id = "money",
                Title = ResourceHelper.GeneralResource("Reports.ExecutorBudget"),
                SortAlias = null,
                Width = 3,
                CountTotal = true,
                Format = "",
                CssClass = "numeric",
                ExcelDataType = "numeric",
                ExcelWidth = 50
            });

            // The headers are rebuilt whenever the columns are.
            CreateColumnGroups();
        }

        protected void CreateColumnGroups()
        {
            // Header spans in order: 1, one per status plus one more, 2, 2, 1; they must match the
            // column layout.
            List<ColumnGroup> columnGroups = new List<ColumnGroup>
            {
                new ColumnGroup("", 1),
                new ColumnGroup(ResourceHelper.GeneralResource("Reports.ApplicationsInStatuses"), Statuses.Count + 1),
                new ColumnGroup(ResourceHelper.GeneralResource("Reports.BrokenTime"), 2),
                new ColumnGroup(ResourceHelper.GeneralResource("Reports.Stafftime"), 2),
                new ColumnGroup("", 1),
            };
            ViewData["ColumnGroups"] = columnGroups;
        }

        protected override IQueryable ConvertQueryToResult(AlraNixDataContext dc, IQueryable<User> query)
        {
            // Only Id and Name come from the database; every other cell is filled per row in
            // RowAdded.
            return query.OrderBy(u => u.Name).Select(u => new ExecutorReportUser
            {
                Id = u.Id,
                Name = u.Name
            });
        }
        protected override void RowAdded(AlraNixDataContext dc, object entity, ref DataRow dr)
        {
            // A non-ExecutorReportUser entity becomes null, and the executor != null checks then
            // give that row no tasks.
            ExecutorReportUser executor = entity as ExecutorReportUser;
            DataTable dataTable = dr.Table;

            // ToList runs the task query once per row; all the counts below then work on this
            // in-memory list.
            var _tasksDistribution = (_useExecutorsFromExpenses ?
                _tasks.Where(x => executor != null && (x.TaskExecutors.Any(te => te.UserId == executor.Id) || x.TaskExpenses.Any(tex => tex.UserId == executor.Id))) :
                _tasks.Where(x => executor != null && (x.TaskExecutors.Any(te => te.UserId == executor.Id)))).ToList();
            
            foreach (var status in Statuses)
            {
                // Status columns are named "Status" plus the status id, e.g. id 3 gives Status3;
                // columns absent from the table are skipped.
                var columnName = "Status" + status.Id;

                if (!dataTable.Columns.Contains(columnName))
                {
                    continue;
                }

                int? val = _tasksDistribution.Count(x => x.StatusId == status.Id);
                // Zero is stored as null, so the cell stays empty and AddLinksFromStatuses builds
                // no link for it.
                dr[columnName] = val > 0 ? val : null;
            }

            if (dataTable.Columns.Contains("Status-1"))
            {
                // "Status-1" holds the row's total task count, null when the executor has no
                // tasks.
                dr["Status-1"] = _tasksDistribution.Any() ? (int?)_tasksDistribution.Count() : null;
            }

            if (dataTable.Columns.Contains("reactionoverdue"))
            {
                int? val = _tasksDistribution.Count(x => x.ReactionOverdue == true);
                dr["reactionoverdue"] = val > 0 ? val : null;
            }

            if (dataTable.Columns.Contains("resolutionoverdue"))
            {
                int? val = _tasksDistribution.Count(x => x.ResolutionOverdue == true);
                dr["resolutionoverdue"] = val > 0 ? val : null;
            }

            if (dataTable.Columns.Contains("averageevaluation"))
            {
                decimal? val = 0;
                if (_tasksDistribution.Any(x => x.EvaluationId.HasValue))
                {
                    var _tasksWithEvaluation = _tasksDistribution.Where(x => x.EvaluationId.HasValue);
                    // Only evaluated tasks are averaged, each mapped through Evalutions; e.g.
                    // values 4 and 5 give 4.5.
                    val = _tasksWithEvaluation.Average(x => x.EvaluationId.HasValue ? Evalutions[x.EvaluationId.Value] : 0);
                }

                // A positive average is rounded to two places, e.g. 4.3333 becomes 4.33; a zero
                // average or no evaluations leaves the cell empty.
                dr["averageevaluation"] = val > 0 ? Math.Round((decimal)val, 2) : (decimal?)null;
            }

            if (dataTable.Columns.Contains("hours"))
            {
                // SingleOrDefault expects at most one active condition per column name; the cast
                // yields null for any other condition type.
                ReportsManualFilter<Domain.Models.Task>? reportsManualFilter = _taskFilter.Conditions.SingleOrDefault(c => c.Column == "manual" && c.Active) as ReportsManualFilter<Domain.Models.Task>;
                TaskExpensesDateFilterCondition? expensesDateFilter = _taskFilter.Conditions.SingleOrDefault(c => c.Column == "expensesdate" && c.Active) as TaskExpensesDateFilterCondition;

                // Base value: the executor's expense minutes on tasks that have Hours set,
                // converted to hours; e.g. 90 and 30 minutes give 2.
                decimal? val = _tasksDistribution
                    .Where(x => x.Hours.HasValue)
                    .SelectMany(x => x.TaskExpenses)
                    .Where(x => executor != null && x.UserId == executor.Id)
                    .Sum(x => (decimal)x.Minutes / 60);

                // An active expenses-date filter replaces the base value with date-filtered
                // expenses from all of the row's tasks, without the Hours condition.
                if (expensesDateFilter != null)
                {
                    var expences = expensesDateFilter.FilterExpenses(
                            _tasksDistribution.SelectMany(x => x.TaskExpenses).AsQueryable())
                            .Where(x => x.UserId == executor.Id);

                    val = expences.Sum(e => (decimal?)e.Minutes / (decimal?)60);
                }

                // A manual filter on expenses runs last, so it overrides both earlier values.
                if (reportsManualFilter != null && reportsManualFilter.IsExpanses)
                {
                    // The wrapper is stripped to get a condition on a single expense; e.g.
                    // "TaskExpenses.Any(UserId==5)" becomes "UserId==5)", and the closing
                    // parenthesis is trimmed below.
                    string condition = reportsManualFilter.GetValue().Replace("TaskExpenses.Any(", "");

                    if (condition[condition.Length - 1] == ')')
                    {
                        condition = condition.Substring(0, condition.Length - 1);
                    }

                    // The remaining string is parsed by System.Linq.Dynamic.Core as a predicate
                    // over the expenses of the row's tasks.
                    var expences = _tasksDistribution
                            .SelectMany(x => x.TaskExpenses).AsQueryable().Where(x => x.UserId == executor.Id)
                            .Where(condition);

                    val = expences.Sum(e => (decimal?)e.Minutes / (decimal?)60);
                }

                var strValue = GetTimeFormat(val);
                // A null or zero total is shown as "0"; otherwise GetTimeFormat formats the value.
                dr["hours"] = val > 0 ? strValue : "0";
            }

            if (dataTable.Columns.Contains("money"))
            {
                ReportsManualFilter<Domain.Models.Task>? reportsManualFilter = _taskFilter.Conditions.SingleOrDefault(c => c.Column == "manual" && c.Active) as ReportsManualFilter<Domain.Models.Task>;
                TaskExpensesDateFilterCondition? expensesDateFilter = _taskFilter.Conditions.SingleOrDefault(c => c.Column == "expensesdate" && c.Active) as TaskExpensesDateFilterCondition;

                // Money is minutes times rate divided by 60, counted only on tasks with a Price;
                // e.g. 90 minutes at rate 1200 gives 1800.
                decimal? val = _tasksDistribution
                    .Where(x => x.Price.HasValue)
                    .SelectMany(x => x.TaskExpenses)
                    .Where(x => executor != null && x.UserId == executor.Id)
                    .Sum(e => { int min = 60; return (decimal?)((decimal)e.Minutes * e.Rate / min); });

                if (expensesDateFilter != null)
                {
                    var expences = expensesDateFilter.FilterExpenses(
                            _tasksDistribution.SelectMany(x => x.TaskExpenses).AsQueryable())
                            .Where(x => x.UserId == executor.Id);

                    // Same override order as hours: the date filter replaces the base sum and the
                    // manual expense filter replaces both.
                    val = expences.Sum(e => ((decimal?)e.Minutes * (decimal?)e.Rate) / (decimal?)60);
                }

                if (reportsManualFilter != null && reportsManualFilter.IsExpanses)
                {
                    string condition = reportsManualFilter.GetValue().Replace("TaskExpenses.Any(", "");

                    if (condition[condition.Length - 1] == ')')
                    {
                        condition = condition.Substring(0, condition.Length - 1);
                    }

                    var expences = _tasksDistribution
                            .SelectMany(x => x.TaskExpenses).AsQueryable().Where(x => x.UserId == executor.Id)
                            .Where(condition);

                    val = expences.Sum(e => ((decimal?)e.Minutes * (decimal?)e.Rate) / (decimal?)60);
                }

                // Unlike the counts, money never stays empty: a null or non-positive sum is
                // written as 0.
                dr["money"] = val > 0 ? val : 0m;
            }

            // Quality columns are computed from this row's same task list and the shared filter.
            AddQualityColumns(dc, dataTable, dr, _tasksDistribution, _taskFilter);
        }
        protected override void AddLinksFromStatuses(AlraNixDataContext dc, DataRow dr, string executorId)
        {
            // The "excel" key in ViewData marks an export; cells then get redirect URLs instead of
            // HTML anchors.
            bool isExport = ViewData.ContainsKey("excel");
            // The current user's record is loaded only for export, to supply the service desk
            // path.
            var serviceDeskUser = isExport ? dc.Users.First(u => u.Id == Identity.Id) : null;

            foreach (DataColumn dataColumn in dr.Table.Columns)
            {
                // Every "Status…" column with a value gets a link, including the total column;
                // zero counts were stored as null and are skipped.
                if (dataColumn.ColumnName.StartsWith("Status") && dr[dataColumn] != null && dr[dataColumn] != DBNull.Value)
                {
                    // The id is the text after "Status"; for "Status-1" this gives -1, and no
                    // status condition is added.
                    int statusId = Convert.ToInt32(dataColumn.ColumnName.Substring("Status".Length));
                    string filterString;
                    // Example with executorId 7 and the setting on:
                    // "(TaskExecutors.Any(UserId==7)||TaskExpenses.Any(UserId==7))&tb_serviceid=0";
                    // with it off, only the TaskExecutors part remains.
                    string dopQuery = $"(TaskExecutors.Any(UserId=={executorId})" + (_useExecutorsFromExpenses ? $"||TaskExpenses.Any(UserId=={executorId}))" : ")") + "&tb_serviceid=0";

                    var serializeFilter = _taskFilter.SerializeFilterColumns(new[] { "manual" });

                    // If the user already has a manual expression, the executor condition is
                    // joined to it instead of starting a new fltmanual value.
                    if (!string.IsNullOrEmpty(serializeFilter))
                    {
                        string serialize;
                        if (statusId > 0)
                        {
                            serialize = _taskFilter.Serialize(new[] { "manual", "statusid" });
                        }
                        else
                        {
                            serialize = _taskFilter.Serialize(new[] { "manual" });
                        }

                        // The last character of the serialized manual value is dropped and
                        // "%26%26" (URL-encoded &&) plus the executor condition is appended.
                        filterString = (statusId > 0
                                            ? _taskFilter.Serialize(new[] { "manual", "statusid" })
                                            : _taskFilter.Serialize(new[] { "manual" })) + serializeFilter.Substring(0, serializeFilter.Length - 1) + "%26%26" + dopQuery;
                    }
                    else
                    { 
                        // For a positive status the statusid condition is left out of
                        // serialization, because the href below adds it explicitly.
                        filterString = statusId > 0
                                            ? _taskFilter.Serialize(new[] { "statusid" })
                                            : _taskFilter.Serialize(new string[] { });
                        
                        // Without a manual expression, the executor condition becomes the whole
                        // fltmanual value.
                        filterString = filterString + "fltmanual=" + dopQuery;
                    }

                    // Example for status 3:
                    // "task/report?reset=true&…&fttstatusid=1&fltstatusid=3"; reset=true is passed
                    // to the task report with this filter.
                    string href = $"task/report?reset=true&{filterString}" +
                                  $"{(statusId > 0 ? $"&fttstatusid=1&fltstatusid={statusId}" : string.Empty)}";

                    // The export text is the redirect URL, a space, then the count, with CR and LF
                    // removed; the HTML form wraps the count in a post-href anchor.
                    dr[dataColumn] = isExport
                                         ? $"{serviceDeskUser.GetServiceDeskPath().TrimEnd('/')}/redirect.htm?page={FormatHelper.ConvertLinkForExcel(href)} {dr[dataColumn]}".Replace("\r", "").Replace("\n", "")
                                         : $"<a class=\"post-href\" href=\"{href}\">{dr[dataColumn]}</a>";
                }
            }
        }

        protected override void AddLinksFromOverdueTasks(AlraNixDataContext dc, DataRow dr, string executorId)
        {
            bool isExport = ViewData.ContainsKey("excel");
            var serviceDeskUser = isExport ? dc.Users.First(u => u.Id == Identity.Id) : null;

            foreach (DataColumn dataColumn in dr.Table.Columns)
            {
                // Only the two overdue columns with a value are linked; zero counts were stored as
                // null.
                if ((dataColumn.ColumnName == "reactionoverdue" || dataColumn.ColumnName == "resolutionoverdue") && dr[dataColumn] != null && dr[dataColumn] != DBNull.Value)
                {
                    string dopQuery = $"(TaskExecutors.Any(UserId=={executorId})" + (_useExecutorsFromExpenses ? $"||TaskExpenses.Any(UserId=={executorId}))" : ")") + "&tb_serviceid=0";

                    string filterString;
                    var serializeFilter = _taskFilter.SerializeFilterColumns(new[] { "manual" });

                    if (!string.IsNullOrEmpty(serializeFilter))
                    {
                        // The overdue column is left out of serialization because the href below
                        // switches it on with ftt<column>=1.
                        filterString = _taskFilter.Serialize(new[] { "manual", dataColumn.ColumnName }) + serializeFilter.Substring(0, serializeFilter.Length - 1) + "%26%26" + dopQuery;
                    }
                    else
                    {
                        filterString = _taskFilter.Serialize(new[] { dataColumn.ColumnName });
                        filterString = filterString + "fltmanual=" + dopQuery;
                    }

                    // Example: "task/report?reset=true&…&fttreactionoverdue=1".
                    string href = $"task/report?reset=true&{filterString}&ftt" + dataColumn.ColumnName + "=1";

                    dr[dataColumn] = isExport
                                         ? $"{serviceDeskUser.GetServiceDeskPath().TrimEnd('/')}/redirect.htm?page={FormatHelper.ConvertLinkForExcel(href)} {dr[dataColumn]}".Replace("\r", "").Replace("\n", "")
                                         : $"<a class=\"post-href\" href=\"{href}\">{dr[dataColumn]}</a>";
                }
            }
        }

        protected override void AddLinksFromQualitiesParamsTasks(AlraNixDataContext dc, DataRow dr, string executorId)
        {
            bool isExport = this.ViewData.ContainsKey("excel");
            User serviceDeskUser = isExport ? dc.Users.First(u => u.Id == this.Identity.Id) : null;
            string periodDateFilter = string.Empty;

            // Only an active condition of exactly this type on ResolutionDateFact is used;
            // subclasses do not match.
            TaskPeriodDateFilterCondition resolutionDateFactFilter =
                this._taskFilter.Conditions.SingleOrDefault(c => c.GetType() == typeof(TaskPeriodDateFilterCondition) && c.Column == "ResolutionDateFact" && c.Active)
                    as TaskPeriodDateFilterCondition;

            // The serialized period is added to the completedontime and completedtotal links but
            // not to inprogressoverdue.
            if (resolutionDateFactFilter != null) periodDateFilter = resolutionDateFactFilter.CustomToString();

            foreach (DataColumn dataColumn in dr.Table.Columns)
            {
                if (dr[dataColumn] != null && dr[dataColumn] != DBNull.Value)
                {
                    if (dataColumn.ColumnName == "completedontime")
                    {
                        string filterString;
                        // Completed on time means fixed status with ResolutionOverdue unset or
                        // false, all joined with the executor condition.
                        string dopQuery = $"((TaskExecutors.Any(UserId=={executorId})" + (_useExecutorsFromExpenses ? $"||TaskExpenses.Any(UserId=={executorId}))" : ")") + ")%26%26" +
                            "Status.IsFixed%26%26(!ResolutionOverdue.HasValue||!ResolutionOverdue.Value)&tb_serviceid=0";

                        var serializeFilter = this._taskFilter.SerializeFilterColumns(new[] { "manual" });

                        if (!string.IsNullOrEmpty(serializeFilter))
                            filterString = this._taskFilter.Serialize(new[] { "manual" }).Replace(" ", "") +
                                periodDateFilter + serializeFilter.Substring(0, serializeFilter.Length - 1) + "%26%26" + dopQuery;
                        else
                            filterString = this._taskFilter.Serialize(new string[] { }).Replace(" ", "") +
                                periodDateFilter + "fltmanual=" + dopQuery;

                        string href = $"task/report?reset=true&{filterString}";

                        dr[dataColumn] = isExport
                            ? $"{serviceDeskUser.GetServiceDeskPath().TrimEnd('/')}/redirect.htm?page={FormatHelper.ConvertLinkForExcel(href)} {dr[dataColumn]}".Replace("\r", "").Replace("\n", "")
                            : $"<a class=\"post-href\" href=\"{href}\">{dr[dataColumn]}</a>";
                    }

                    if (dataColumn.ColumnName == "completedtotal")
                    {
                        string filterString;
                        // Completed total means any task with a fixed status assigned to this
                        // executor.
                        string dopQuery = $"(TaskExecutors.Any(UserId=={executorId})" + (_useExecutorsFromExpenses ? $"||TaskExpenses.Any(UserId=={executorId})" : "") + ")%26%26" +
                            "Status.IsFixed&tb_serviceid=0";

                        var serializeFilter = this._taskFilter.SerializeFilterColumns(new[] { "manual" });
                        if (!string.IsNullOrEmpty(serializeFilter))
                            filterString = this._taskFilter.Serialize(new[] { "manual" }).Replace(" ", "") +
                                periodDateFilter + serializeFilter.Substring(0, serializeFilter.Length - 1) + "%26%26" + dopQuery;
                        else
                            filterString = this._taskFilter.Serialize(new string[] { }).Replace(" ", "") +
                                periodDateFilter + "fltmanual=" + dopQuery;

                        string href = $"task/report?reset=true&{filterString}";

                        dr[dataColumn] = isExport
                            ? $"{serviceDeskUser.GetServiceDeskPath().TrimEnd('/')}/redirect.htm?page={FormatHelper.ConvertLinkForExcel(href)} {dr[dataColumn]}".Replace("\r", "").Replace("\n", "")
                            : $"<a class=\"post-href\" href=\"{href}\">{dr[dataColumn]}</a>";
                    }

                    if (dataColumn.ColumnName == "inprogressoverdue")
                    {
                        string filterString;
                        // In-progress overdue means a status that is not final, fixed or initial,
                        // with ResolutionOverdue true.
                        string dopQuery = $"(TaskExecutors.Any(UserId=={executorId})" + (_useExecutorsFromExpenses ? $"||TaskExpenses.Any(UserId=={executorId})" : "") + ")%26%26" +
                            "(!Status.IsFinal%26%26!Status.IsFixed%26%26!Status.IsInitial)%26%26(ResolutionOverdue.HasValue%26%26ResolutionOverdue.Value)&tb_serviceid=0";

                        var serializeFilter = this._taskFilter.SerializeFilterColumns(new[] { "manual" });
                        if (!string.IsNullOrEmpty(serializeFilter))
                            filterString = this._taskFilter.Serialize(new[] { "manual" }).Replace(" ", "") + serializeFilter.Substring(0, serializeFilter.Length - 1) + "%26%26" + dopQuery;
                        else
                            filterString = this._taskFilter.Serialize(new string[] { }).Replace(" ", "") + "fltmanual=" + dopQuery;

                        string href = $"task/report?reset=true&{filterString}";

                        dr[dataColumn] = isExport
                            ? $"{serviceDeskUser.GetServiceDeskPath().TrimEnd('/')}/redirect.htm?page={FormatHelper.ConvertLinkForExcel(href)} {dr[dataColumn]}".Replace("\r", "").Replace("\n", "")
                            : $"<a class=\"post-href\" href=\"{href}\">{dr[dataColumn]}</a>";
                    }
                }
            }
        }

        protected override void CustomInit(AlraNixDataContext dc)
        {
            // The tb_taskfiltersetting cookie is read; its presence and value (empty when missing)
            // choose the current filter setting.
            var setting = Request.Cookies["tb_taskfiltersetting"];

            Domain.Models.Filter.SetCurrentSetting(dc, ViewData, setting != null, setting ?? string.Empty, Identity.Id, true);
        }

        protected override void ProcessTable()
        {
            // Report runs, saved-state loads and exports are logged; plain redraws are not.
            bool toLogisticReport = ((!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "generateReport"))
                || !string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "stateid"))
                || ViewData.ContainsKey("excel")));

            var _controllerName = this.GetReportName();

            int userId = Identity.Id;

            using (AlraNixDataContext dc = new AlraNixDataContext())
            {
                if (toLogisticReport)
                {
                    var eventInfo = new NLog.LogEventInfo { Level = NLog.LogLevel.Info };
                    // Each entry carries the event type, user, full request URL, local timestamp
                    // and a start message with the report name.
                    eventInfo.Properties["TypeId"] = (int)EventType.Report;
                    eventInfo.Properties["UserId"] = userId;
                    eventInfo.Properties["CurrentUrl"] = Microsoft.AspNetCore.Http.Extensions.UriHelper.GetDisplayUrl(Request);
                    eventInfo.Properties["Timestamp"] = DateTime.Now;
                    eventInfo.Properties["Message"] = $"report '{_controllerName}' started";

                    logger.Log(eventInfo);
                }

                // The timeout and the open connection must be in place before the transaction
                // begins on that connection.
                dc.CommandTimeout = 1024;
                dc.Database.GetDbConnection().Open();

                // All report reads run inside one read-committed transaction.
                using (var transaction = dc.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
                {
                    // Setup order matters: state, cookie setting, columns, filter conditions, then
                    // column, filter and paging state from the request.
                    InitState();

                    CustomInit(dc);

                    CreateColumns(dc);
                    CreateFilterConditions(dc, false);

                    InitColumns();
                    InitFilter();
                    InitPaging();

                    IQueryable<User> query = GenerateQuery(dc);
                    try
                    {
                        // CustomFilter swaps the base query for the executor list; row filtering,
                        // search, ordering and paging then apply to those users.
                        query = CustomFilter(dc, query);

                        query = FilterRows(dc, query);

                        query = Search(query, dc);

                        query = Order(dc, query);

                        query = Paginate(dc, query);
                    }
                    catch (ParseException ex)
                    {
                        // A filter expression that Dynamic LINQ cannot parse resets the table
                        // state to the default and stores it for this user, and the page shows an
                        // empty table with the error.
                        ViewData.Exceptions.Add(ex);
                        State = DefaultState;
                        StateInitializer.SetState(Name + ActionKey, State, Identity.Id);
                        // if table must be empty then filter by non exists condition
                        query = query.Where(q => false);
                    }

                    IQueryable result = ConvertQueryToResult(dc, query);

                    DataTable dataTable = CreateDataTable(dc, result);

                    // Whether the popup may save this table state is looked up and stored in
                    // ViewData as AllowPopupSave.
                    bool allowSave = _tableStateService.CanSaveFromPopup(Name, Action);

                    ViewData["AllowPopupSave"] = allowSave;

                    if (ViewData.ContainsKey("excel"))
                    {
                        // Export returns at once, so no view is rendered and the "finished" entry
                        // below is not written.
                        ExportTable(dataTable);
                        return;
                    }

                    if (TableState.SaveFromPopup)
                    {
                        // A save requested from the popup is stored before rendering.
                        SaveState(false, TableState.SaveFromPopup);
                    }

                    ViewData["StateId"] = TableState.StateId;
                    ViewData["Entities"] = query;
                    ViewData["DataTable"] = dataTable;
                    RenderTable(result);
                }

                // The finished entry is written after the transaction is disposed, with the same
                // properties as the start entry.
                if (toLogisticReport)
                {
                    var eventInfo = new NLog.LogEventInfo { Level = NLog.LogLevel.Info };
                    eventInfo.Properties["TypeId"] = (int)EventType.Report;
                    eventInfo.Properties["UserId"] = userId;
                    eventInfo.Properties["CurrentUrl"] = Microsoft.AspNetCore.Http.Extensions.UriHelper.GetDisplayUrl(Request);
                    eventInfo.Properties["Timestamp"] = DateTime.Now;
                    eventInfo.Properties["Message"] = $"report '{_controllerName}' finished";

                    logger.Log(eventInfo);
                }
            }
        }

        // /reports/executorreport
        public override void List()
        {
            // The list view uses the resizable report table partial plus the hidden-filter script
            // and stylesheet.
            TablePartialTemplatePath = "~/views/_reports/resizetable.haml";
            RegisterScript("servicereport/list.js", "hiddenfilter.js");
            RegisterStylesheet("hiddenfilter.css");
            base.List();
        }

        // /reports/executorreport/editfilter
        public override void EditFilter()
        {
            using (AlraNixDataContext dc = new AlraNixDataContext())
            {
                if (string.IsNullOrEmpty(TemplatePath))
                {
                    TemplatePath = FilterTemplatePath;
                }

                LayoutPath = "none";

                string sstateId = RequestHelper.QueryForm(Request, "stateid");
                int stateId = 0;
                // A missing or non-numeric stateid leaves stateId at 0.
                int.TryParse(sstateId, out stateId);

                CreateFilterConditions(dc, true);

                // A filter is loaded only if it is common (UserId null) or owned by the current
                // user.
                Domain.Models.Filter? filter = dc.Set<Domain.Models.Filter>().FirstOrDefault(f => f.Id == stateId && (f.UserId == null || f.UserId == Identity.Id));

                // A missing filter deserializes an empty string, so the popup opens with blank
                // conditions.
                NameValueCollection filterCollection = StateHelper.DeserializeState(filter?.SerializeFilter ?? string.Empty);

                _taskFilter.Init(filterCollection);

                ViewData["FilterName"] = HtmlHelper.EscapeQuotes(filter?.Name ?? string.Empty);
                ViewData["Filter"] = _taskFilter;
                ViewData["EditFilterId"] = stateId;

                // A missing filter also counts as common here, because filter?.UserId is null.
                var isCommon = filter?.UserId == null;
                ViewData["CanSaveFromPopup"] = (!isCommon || (isCommon && Principal.IsInRole("editfilters"))) && (_tableStateService.CanSaveFromPopup(TableState.ControllerName, TableState.ActionName));
                ViewData["IsCommonFilter"] = isCommon.ToString();

                RenderView();
            }
        }
    }
}

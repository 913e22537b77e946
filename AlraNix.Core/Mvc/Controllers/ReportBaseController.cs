/*
 * Serves read-only task reports on top of the generic table controller. ProcessTable builds
 * columns and filter conditions, runs the query through the filter, search, order and paging
 * steps, and fills a DataTable that is then rendered or exported to Excel. InitState reloads the
 * evaluation and status lookups, and AddQualityColumns reads them when it computes a row's quality
 * figures from a list of tasks, so that state must be loaded first. CalculateTotal sums the
 * columns marked for totals when the result fits on one page. Report starts and finishes are
 * written to the logger as info events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Dynamic.Core.Exceptions;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.EntityFrameworkCore;
using System.Data;
using NLog;
using AlraNix.Common.Exceptions;
using AlraNix.Common.Table;
using AlraNix.Web.Infrastructure.Controller;
using AlraNix.Web.Infrastructure.State;
using AlraNix.Domain.ViewModels;
using AlraNix.Common.Domain;
using AlraNix.Domain.Models;
using AlraNix.Common.Filter;
using AlraNix.Domain.Filters;
using AlraNix.Domain.Helpers;
using AlraNix.Security;
using AlraNix.Common.Helpers;

namespace AlraNix.Mvc.Controllers;

/// <summary>
/// Generic report controller. It keeps the table pipeline of TableController but swaps in report
/// templates, refuses editing and adds task-specific filter conditions and computed quality columns
/// for derived reports.
/// </summary>
public class ReportBaseController<TDataContext, TEntity> : TableController<TDataContext, TEntity>
    where TEntity : class, IEntity, new()
    where TDataContext : AlraNixDataContext, ISubmitChanges, new()
{
    /// <summary>
    /// Static, so all instances and all closed generic types built from this class share it. It is
    /// reassigned on every construction.
    /// </summary>
    protected static Logger logger;
    /// <summary>
    /// Maps an evaluation id to its numeric value as a decimal. It is filled by InitState and
    /// EditColumns and indexed by AddQualityColumns when averaging evaluations.
    /// </summary>
    protected IDictionary<int, decimal> Evalutions;
    /// <summary>
    /// All statuses in SortOrder. Their IsFixed, IsFinal and IsInitial flags decide which tasks
    /// count as completed or as in progress in AddQualityColumns.
    /// </summary>
    protected List<Status> Statuses;

    /// <summary>
    /// Name written into the start and finish log messages of ProcessTable. Derived reports
    /// override it to identify themselves.
    /// </summary>
    protected virtual string GetReportName()
    {
        return "Base Report";
    }

    protected ReportBaseController() : base()
    {
        // Points the table, saved-state, filter and columns views at the report variants instead
        // of the base table templates.
        TablePartialTemplatePath = "~/views/_reports/table.haml";
        SavedStatesTemplatePath = "~/views/_reports/savedstates.haml";
        FilterTemplatePath = "~/views/_reports/filter.haml";
        ColumnsTemplatePath = "~/views/_reports/columns.haml";
        // Every new controller instance replaces the shared static logger with one for the current
        // class.
        logger = LogManager.GetCurrentClassLogger();
        RegisterScript(new[]
        {
            "reports/report.js",
            "jquery-ui.min.js"
        });

        RegisterStylesheet(new[] { "report.css" });
    }


    /// <summary>
    /// Reports are read-only, so create, save and delete all answer 404; view opens the entity a
    /// row shows.
    /// </summary>
    public override void Create()
    {
        throw new HttpException(404, "Not found");
    }


    /// <summary>
    /// The excludeList argument is accepted but not passed on, so the base state is always
    /// initialized with its default.
    /// </summary>
    protected override void InitState(string[] excludeList = null)
    {
        base.InitState();
        // The search, filter and columns forms of a report page send generateReport, which runs the report.
        ViewData["GenerateReport"] = true;
        // Each call opens its own short-lived context to refresh the lookups. The request's report
        // context is not used here.
        using (var dc = new AlraNixDataContext())
        {
            Evalutions = dc.Evaluations.ToDictionary(x => x.Id, x => (decimal)x.Number);
            Statuses = dc.Status.OrderBy(s => s.SortOrder).ToList();
        }
    }

    /// <summary>
    /// Sends the user to the entity's own page. For example, TEntity Task, id 42 and an empty
    /// PathBase give "/task.ivp/view/42".
    /// </summary>
    public override void View(string entityid)
    {
        Response.Redirect(string.Format("{0}/{1}.ivp/view/{2}", Request.PathBase, typeof(TEntity).Name.ToLower(), entityid));
    }

    public override void Save()
    {
        throw new HttpException(404, "Not found");
    }

    public override void Delete()
    {
        throw new HttpException(404, "Not found");
    }

    public override void ShowSaveState()
    {
        // Keys are trimmed before the configured state is looked up. A null key list stays null
        // rather than becoming empty.
        var filterIndependentKeys =
            FilterIndependentKeys is not null ? FilterIndependentKeys.Select(x => x.Trim()).ToArray() : null;
        TableState = _tableStateService.GetConfiguredTableState(ConfiguratorPath, Name, ActionKey,
            filterIndependentKeys);
        // When no filter is being saved, only TableState is refreshed and nothing is rendered.
        if (!SaveFilter) return;
        // "none" renders the save-filter form without the page layout, for display inside a popup.
        LayoutPath = "none";
        TemplatePath = "~/views/_table/savefilter_report.haml";
        InitState();
        RenderView();
    }

    /// <summary>
    /// The column editor can show computed columns without going through InitState, so the lookups
    /// are loaded here before the base editor runs.
    /// </summary>
    public override void EditColumns()
    {
        using (var dc = new AlraNixDataContext())
        {
            Evalutions = dc.Evaluations.ToDictionary(x => x.Id, x => (decimal)x.Number);
            Statuses = dc.Status.OrderBy(s => s.SortOrder).ToList();
        }

        base.EditColumns();
    }


    /// <summary>
    /// Adds every standard task filter condition to the filter, in the order shown on the form.
    /// When render is false, the service and category conditions get null option queries and the
    /// asset condition gets a null list, so the heavy lookups are skipped. ProcessTable uses this
    /// path when it only needs the conditions to parse the request.
    /// </summary>
    protected void CreateTaskFilterConditions(AlraNixDataContext dc, Filter<Task> filter, bool render)
    {
        filter.Conditions.Add(new SelectFilterCondition<Task>("statusid", ResourceHelper.GeneralResource("Reports.Status"), dc.Status.OrderBy(s => s.SortOrder)));
        var tasktypes = dc.TaskTypes.OrderBy(tt => tt.SortOrder);
        // The type filter appears only when more than one task type exists. With a single type it
        // would offer nothing to choose.
        if (tasktypes.Count() > 1) filter.Conditions.Add(new SelectFilterCondition<Task>("typeid", ResourceHelper.GeneralResource("Reports.Type"), tasktypes));
        filter.Conditions.Add(new SelectFilterCondition<Task>("priorityid", ResourceHelper.GeneralResource("Reports.Priority"), dc.Priorities.OrderBy(p => p.SortOrder)));
        filter.Conditions.Add(new DateFilterCondition<Task>("deadline", ResourceHelper.GeneralResource("Task.ExecuteTime"), Identity.GetTimeZoneInfo()));
        filter.Conditions.Add(new DateFilterCondition<Task>("ResolutionDateFact", ResourceHelper.GeneralResource("Task.ResolutionDateFactShort"), Identity.GetTimeZoneInfo()));
        filter.Conditions.Add(new NumericFilterCondition<Task>("id", ResourceHelper.GeneralResource("Reports.Number")));
        filter.Conditions.Add(new StringFilterCondition<Task>("name", ResourceHelper.GeneralResource("Reports.Named")));
        filter.Conditions.Add(new StringFilterCondition<Task>("description", ResourceHelper.GeneralResource("Reports.Description")));
        IQueryable<Service> serviceIdQuery = null;
        IQueryable<Category> categoryIdQuery = null;
        if (render)
        {
            // Collects the current user's non-deleted service links to non-archived services as
            // one comma-separated id string, for example "3,7,12", to pass to the database split
            // function below.
            var serviceIdsString = string.Join(",",
                dc.ServiceUserSimplyViews
                    .Where(su => su.UserId == Identity.Id &&
                                 !su.IsDeleted &&
                                 !su.ServiceIsArchive)
                    .Select(su => su.ServiceId)
                    .ToList());

            // The split runs inside the query, so matching against the id string happens in the
            // database. Only each matching service's Path is brought back.
            var serviceIdsWithAllParentIds = dc.Services
                .Where(s => dc.SDF_SplitString(serviceIdsString, ',').Any(ss => ss.part == s.Id.ToString()))
                .Select(s => s.Path)
                .ToList();
            // Each Path is split on '|' and every non-blank piece becomes an id, so ids named
            // anywhere in a path are offered too. For example, "|1|5|" yields 1 and 5. Duplicates
            // across paths are removed, and a piece that is not an integer makes Convert.ToInt32
            // throw.
            var serviceIds = serviceIdsWithAllParentIds
                .SelectMany(s => s.Split('|').Where(id => !string.IsNullOrWhiteSpace(id)).Select(id => Convert.ToInt32(id)))
                .Distinct().ToList();
            
            serviceIdQuery = dc.Services.Where(s => serviceIds.Contains(s.Id)).OrderBy(s => s.OrderNumber);

            categoryIdQuery = dc.Categories.AsQueryable();
        }

        // The condition filters on Service.Path rather than the service id.
        filter.Conditions.Add(new ServiceFilterConditionNew<Task>("Service.Path", ResourceHelper.GeneralResource("Task.Service"), serviceIdQuery,
            "service.ivp/Search"));
        filter.Conditions.Add(new TaskCategoryFilterCondition("CategoryId", ResourceHelper.GeneralResource("Reports.Categories"), categoryIdQuery));
        filter.Conditions.Add(new UserRelationFilterCondition<Task, User>("TaskExecutors",
            "UserId", "TaskId", ResourceHelper.GeneralResource("Reports.Performers"),
            dc.Users.OrderBy(u => u.Name), Identity.Id, "service.ivp/findexecutors/0",
            "user.ivp/select?reset=true&tb_mode=executorsfilter&tb_serviceid="));

        filter.Conditions.Add(new SelectFilterCondition<Task>("executorgroupid",
            ResourceHelper.GeneralResource("Task.ExecutorGroup"), dc.ExecutorGroups.OrderByDescending(s => s.Name)));

        filter.Conditions.Add(new UserRelationFilterCondition<Task, User>("TaskParticipants",
            "UserId", "TaskId", ResourceHelper.GeneralResource("Reports.Observers"),
            dc.Users.OrderBy(u => u.Name), Identity.Id, "service.ivp/findparticipants/0",
            "user.ivp/select?reset=true&tb_mode=participantsfilter&tb_serviceid="));
        filter.Conditions.Add(new UserSelectFilterCondition<Task, User>("creatorid",
            ResourceHelper.GeneralResource("Reports.Applicant"), dc.Users.OrderBy(u => u.Name), Identity.Id, "service.ivp/findparticipants/0",
            "user.ivp/select?reset=true&tb_mode=participantsfilter&tb_serviceid="));
        filter.Conditions.Add(new DateFilterCondition<Task>("created", ResourceHelper.GeneralResource("Reports.DateCreated"), Identity.GetTimeZoneInfo(), false));
        filter.Conditions.Add(new DateFilterCondition<Task>("changed", ResourceHelper.GeneralResource("Reports.DateChanged"), Identity.GetTimeZoneInfo()));
        filter.Conditions.Add(new DateFilterCondition<Task>("closed", ResourceHelper.GeneralResource("Reports.DateClosed"), Identity.GetTimeZoneInfo()));
        filter.Conditions.Add(new TaskExpensesDateFilterCondition("expensesdate", ResourceHelper.GeneralResource("Reports.DateLabor")));
        filter.Conditions.Add(new DateFilterCondition<Task>("reactiondate",
            ResourceHelper.GeneralResource("Reports.ReactionDate"), Identity.GetTimeZoneInfo(), true));
        filter.Conditions.Add(new DateFilterCondition<Task>("reactiondatefact", ResourceHelper.GeneralResource("Reports.ReactionDateFact"), Identity.GetTimeZoneInfo(), true));
        filter.Conditions.Add(new BoolFilterCondition<Task>("ReactionOverdue", ResourceHelper.GeneralResource("Reports.TimeExpired")));
        filter.Conditions.Add(new BoolFilterCondition<Task>("ResolutionOverdue", ResourceHelper.GeneralResource("Reports.DeadlineExpired")));
        filter.Conditions.Add(new TaskAssetFilterCondition<Task>("TaskAssets", "AssetId", "TaskId",
            ResourceHelper.GeneralResource("Task.Actives"), (render ? dc.Assets.OrderBy(a => a.Name) : null), Identity.Id, "asset.ivp/findassets", "assettable.ivp/select"));
        filter.Conditions.Add(new ReportsManualFilter<Task>("manual", ResourceHelper.GeneralResource("Task.More"), "", EntityTypes.Task));
    }

    protected virtual void AddLinksFromStatuses(TDataContext dc, DataRow dr, string entityId)
    {
    }

    protected virtual void AddLinksFromOverdueTasks(TDataContext dc, DataRow dr, string entityId)
    {
    }

    protected virtual void AddLinksFromQualitiesParamsTasks(TDataContext dc, DataRow dr, string entityId)
    {
    }

    /// <summary>
    /// Builds the "Total" row for columns marked CountTotal. The query is enumerated once per such
    /// column, and rows are matched to DataTable rows by position.
    /// </summary>
    protected override void CalculateTotal(IQueryable query, DataTable dt)
    {
        // With more than one page a total over the current page would be partial, so none is
        // shown.
        if (PageCount > 1) return;
        var ht = new Dictionary<string, decimal>();
        // Declared once for the whole method, so the evaluation sum is not reset between columns.
        var evSum = 0m;

        foreach (var col in VisibleColumns.Where(col => col.CountTotal))
        {
            PropertyInfo pi = null;
            var sum = 0m;
            var taskCount = 0;
            var i = 0;
            foreach (var item in query)
            {
                // Only rows whose ParentId is null are added, so child rows do not count twice.
                // The counter i still advances for every row to keep the DataTable index aligned.
                if (item.Cast<IdNameParentId>().ParentId == null)
                {
                    // The property is looked up only on the first row. If the entity has no
                    // property named by the column id, or the first row is a child, values come
                    // from the DataTable cell instead.
                    if (i == 0 && pi == null)
                        pi = item.GetType().GetProperty(col.Id);
                    var value = pi != null ? pi.GetValue(item, null) : dt.Rows[i][col.Id];
                    if (value != null && value != DBNull.Value)
                    {
                        // Computed time columns hold formatted text, so they are turned back into
                        // numbers before summing: average completion time becomes minutes, and
                        // hours become a decimal number of hours.
                        if (col.Id == "averagecompletetime")
                        {
                            value = FormatHelper.ToMinutes(value.ToString());
                        }

                        if (col.Id == "hours" & value != (object)"0")
                        {
                            value = FormatHelper.ToHoursAndMinutesDecimal(value.ToString());
                        }

                        if (col.Id != "averageevaluation")
                        {
                            if (!string.IsNullOrEmpty(value.ToString()))
                                sum += Convert.ToDecimal(value);
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(value.ToString()))
                            {
                                taskCount++;
                                evSum += Convert.ToDecimal(value);
                            }
                        }
                    }
                }

                i++;
            }

            // Average evaluation is averaged instead of summed. With evaluations 4, 5 and 3 the
            // total is 12 / 3 = 4. With a single task the sum itself is used, which equals that
            // one value.
            if (col.Id != "averageevaluation")
            {
                ht[col.Id] = sum;
            }
            else
            {
                ht[col.Id] = taskCount > 1 ? evSum / taskCount : evSum;
            }
        }

        // The total row is published only if at least one column's total is positive.
        if (ht.Any(t => t.Value > decimal.Zero))
            ViewData["Total"] = ht;
    }

    /// <summary>
    /// Fills one DataRow's quality columns from the given tasks, computing only the figures that
    /// some existing column needs. A task counts as completed when its status has IsFixed, and as
    /// on time when ResolutionOverdue is not true. Zero counts are stored as null, so those cells
    /// show empty. Statuses and Evalutions must already be loaded.
    /// </summary>
    protected void AddQualityColumns(AlraNixDataContext dc, DataTable dt, DataRow dr, List<Task> tasks, Filter<Task> taskFilter)
    {
        TaskPeriodDateFilterCondition dateFilterCondition = null;
        int? completedOnTime = 0;
        int? completedTotal = 0;
        int? inProgressOverdue = 0;
        if (dt.Columns.Contains("completedontime") || dt.Columns.Contains("completedtotal") ||
            dt.Columns.Contains("inprogressoverdue") || dt.Columns.Contains("servicequality") ||
            dt.Columns.Contains("averagecompletetime") || dt.Columns.Contains("completedontimepercent") ||
            dt.Columns.Contains("reactionintimepercent"))
        {
            // Finds the active resolution-date period condition on the task filter, if any. When
            // found, the completed counts are narrowed to that period. SingleOrDefault throws if
            // more than one such condition matches.
            dateFilterCondition = taskFilter.Conditions
                    .SingleOrDefault(c => c.GetType() == typeof(TaskPeriodDateFilterCondition) && c.Column == "ResolutionDateFact" && c.Active) as
                TaskPeriodDateFilterCondition;
        }

        if (dt.Columns.Contains("completedontime") || dt.Columns.Contains("servicequality") ||
            dt.Columns.Contains("completedontimepercent"))
        {
            var completedOnTimeTasks = tasks.Where(t =>
                (!(t.ResolutionOverdue.HasValue && t.ResolutionOverdue.Value)) &&
                Statuses.Any(s => (s.Id == t.StatusId) && s.IsFixed));
            if (dateFilterCondition != null) completedOnTimeTasks = dateFilterCondition.CustomFilter(completedOnTimeTasks.AsQueryable());
            completedOnTime = completedOnTimeTasks.Count();
            if (dt.Columns.Contains("completedontime"))
                dr["completedontime"] = completedOnTime > 0 ? completedOnTime : (object)null;
        }

        if (dt.Columns.Contains("completedtotal") || dt.Columns.Contains("servicequality") ||
            dt.Columns.Contains("completedontimepercent") || dt.Columns.Contains("reactionintimepercent"))
        {
            var completedTasks = tasks.Where(t => Statuses.Any(s => s.Id == t.StatusId && s.IsFixed));
            if (dateFilterCondition != null) completedTasks = dateFilterCondition.CustomFilter(completedTasks.AsQueryable());
            completedTotal = completedTasks.Count();
            if (dt.Columns.Contains("completedtotal"))
                dr["completedtotal"] = completedTotal > 0 ? completedTotal : (object)null;
        }

        if (dt.Columns.Contains("completedontimepercent") && dt.Columns.Contains("completedontimepercent"))
        {
            // Example: 8 completed on time out of 10 completed gives 0.8, stored as "80%". With no
            // completed tasks the result is "0%".
            var completedOnTimePercent = completedTotal == 0 ? 0 : (double)completedOnTime.Value / (double)completedTotal.Value;
            dr["completedontimepercent"] = $"{Math.Round(completedOnTimePercent * 100, 2)}%";
        }

        if (dt.Columns.Contains("reactionintimepercent"))
        {
            // Late reactions are counted over all completed tasks without the period filter, while
            // completedTotal may be period-filtered. With 10 completed and 3 late, the result is
            // (10 - 3) / 10 = "70%".
            var notReactedInTime = tasks.Count(t => Statuses.Any(s => s.Id == t.StatusId && s.IsFixed && t.ReactionOverdue == true));
            var reactionInTime = completedTotal == 0 ? 0 : ((double)completedTotal.Value - (double)notReactedInTime)/ (double)completedTotal.Value;
            dr["reactionintimepercent"] = $"{Math.Round(reactionInTime * 100, 2)}%";
        }

        if (dt.Columns.Contains("inprogressoverdue") || dt.Columns.Contains("servicequality"))
        {
            // In progress means the status is neither initial, fixed nor final, and the task is
            // overdue for resolution.
            inProgressOverdue = tasks.Count(t =>
                t.ResolutionOverdue.HasValue && t.ResolutionOverdue.Value && Statuses.Any(s =>
                    (s.Id == t.StatusId) && !s.IsFinal && !s.IsFixed && !s.IsInitial));
            if (dt.Columns.Contains("inprogressoverdue"))
                dr["inprogressoverdue"] = inProgressOverdue > 0 ? inProgressOverdue : (object) null;
        }

        if (dt.Columns.Contains("servicequality"))
        {
            // On-time completions divided by all completed plus overdue open tasks. For example, 8
            // / (10 + 2) = 0.6667, stored as "66.67%". A zero denominator gives "0%".
            var quality = completedTotal + inProgressOverdue != 0 ? (double)completedOnTime / (double)(completedTotal + inProgressOverdue) : 0;
            dr["servicequality"] = $"{Math.Round(quality * 100, 2)}%";
        }

        if (dt.Columns.Contains("averagecompletetime"))
        {
            var tasksCompletetedInTime = tasks.AsQueryable();
            if (dateFilterCondition != null) tasksCompletetedInTime = dateFilterCondition.CustomFilter(tasks.AsQueryable());

            var resultDetails = string.Empty;
            // The history-based time is computed over an interval from the earliest creation to
            // the latest actual resolution. A task with no resolution date contributes DateTime's
            // default value to that maximum. An empty task list gives 0, which is stored as null.
            var averageCompleteTimeMinutes = tasks.Any() ? TaskTimeHelper.GetResultTimeByTaskHistories(dc, tasksCompletetedInTime,
                    new Interval<DateTime>(tasks.Min(t => t.Created),
                        tasks.Max(t => t.ResolutionDateFact.GetValueOrDefault())),
                    true, ref resultDetails, 1) : (long?)0;

            dr["averagecompletetime"] = averageCompleteTimeMinutes > 0
                ? FormatHelper.MinutesToHoursMinutes(averageCompleteTimeMinutes)
                : null;
        }

        if (dt.Columns.Contains("averageevaluation"))
        {
            decimal? averageevaluation = 0;
            // Only tasks with an evaluation are averaged, each through the Evalutions lookup. An
            // id missing from that dictionary makes the indexer throw. The result is rounded to
            // two decimals, and 0 becomes null.
            if (tasks.Any(x => x.EvaluationId.HasValue))
                averageevaluation =  tasks.Where(x=>x.EvaluationId.HasValue).Average(x => x.EvaluationId.HasValue ?Evalutions[x.EvaluationId.Value] : 0);
            dr["averageevaluation"] =  averageevaluation > 0 ? Math.Round(averageevaluation.Value, 2) : (object) null;
        }
    }

    /// <summary>
    /// Adds manual filter conditions to a query string. If the string already contains a fltmanual
    /// part, that part up to its last ")&amp;" is kept and everything after it is replaced, with
    /// the new conditions joined by URL-encoded "&amp;&amp;". For example,
    /// "a=1&amp;fltmanual=(x=1)&amp;b=2" with "(y=2)" becomes
    /// "a=1&amp;&amp;fltmanual=(x=1)&amp;%26%26(y=2)". Otherwise "&amp;fltmanual=" plus the
    /// conditions is appended.
    /// </summary>
    protected static string AppendManualConditions(string filter, string conditions)
    {
        var fltmanualExp = new Regex("(fltmanual=.*\\)&).*");
        var groups = fltmanualExp.Match(filter);
        return groups.Groups.Count > 1
            ? fltmanualExp.Replace(filter, string.Format("&{0}%26%26{1}", groups.Groups[1].Value, conditions))
            : filter + string.Format("&fltmanual={0}", conditions);
    }

    protected override void ProcessTable()
    {
        // The report query runs only when the request asks for generation, loads a saved state, or
        // is an Excel export. A plain page open gets the form without running the report.
        var generateReport = !string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "generateReport"))
                             || !string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "stateid"))
                             || ViewData.ContainsKey("excel");
        var reportName = GetReportName();
        var identityId = ((IAlraNixIdentity)Principal.Identity).Id;

        // A single context serves the whole request and is disposed in the finally block, even
        // when rendering or exporting throws.
        var dc = new TDataContext();
        try
        {
            if (generateReport)
            {
                var logEventInfo = new LogEventInfo { Level = LogLevel.Info };
                logEventInfo.Properties["TypeId"] = 2;
                logEventInfo.Properties["UserId"] = identityId;
                logEventInfo.Properties["CurrentUrl"] = Request.GetDisplayUrl();
                logEventInfo.Properties["Timestamp"] = DateTime.Now;
                logEventInfo.Properties["Message"] = string.Format("report '{0}' started", reportName);
                logger.Log(logEventInfo);
            }

            // Reports can scan many rows, so the command timeout is raised to 600 seconds.
            dc.Database.SetCommandTimeout(600);

            // The order matters. State and lookups come first, then columns and filter conditions
            // exist before InitColumns and InitFilter read the request into them, and paging is
            // set before the query is built.
            InitState();
            CustomInit(dc);
            CreateColumns(dc);
            CreateFilterConditions(dc, false);
            InitColumns();
            InitFilter(false);

            InitPaging();
            var query = GenerateQuery(dc, generateReport);
            IQueryable result;
            DataTable dt;
            try
            {
                // Filter, search, order and paging are applied in this order, so paging sees the
                // final ordered set.
                query = CustomFilter(dc, query);
                query = FilterRows(dc, query);
                query = Search(query, dc);
                query = Order(dc, query);
                query = Paginate(dc, query);
            }
            catch (ParseException pe)
            {
                // A dynamic LINQ parse error in a saved or typed expression resets the table to
                // its default state and stores that reset for the user. The query is replaced with
                // one that returns no rows, and the error is shown with an empty table.
                ViewData.Exceptions.Add(pe);
                State = DefaultState;
                StateInitializer.SetState(Name + ActionKey, State, Identity.Id);
                query = query.Where(q => false);
            }

            result = ConvertQueryToResult(dc, query);

            dt = CreateDataTable(dc, result);

            var allowPopupSave = _tableStateService.CanSaveFromPopup(Name, Action);
            ViewData["AllowPopupSave"] = allowPopupSave;

            // An Excel export returns the DataTable as a file. It skips page rendering and the
            // finished log entry.
            if (ViewData.ContainsKey("excel"))
            {
                ExportTable(dt);
            }
            else
            {
                // A state marked for saving from the popup is stored before its id is placed in
                // ViewData.
                if (TableState.SaveFromPopup) SaveState(true, TableState.SaveFromPopup);

                ViewData["StateId"] = TableState.StateId;
                ViewData["Entities"] = query;
                ViewData["DataTable"] = dt;

                RenderTable(result);
                if (generateReport)
                {
                    var logEventInfo = new LogEventInfo { Level = LogLevel.Info };
                    logEventInfo.Properties["TypeId"] = 2;
                    logEventInfo.Properties["UserId"] = identityId;
                    logEventInfo.Properties["CurrentUrl"] = Request.GetDisplayUrl();
                    logEventInfo.Properties["Timestamp"] = DateTime.Now;
                    logEventInfo.Properties["Message"] = string.Format("report '{0}' finished", reportName);
                    logger.Log(logEventInfo);
                }
            }
        }
        finally
        {
            dc?.Dispose();
        }
    }
}

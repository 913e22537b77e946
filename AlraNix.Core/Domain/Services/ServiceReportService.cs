/*
 * Builds a per-service task report for the web table and for Excel export, counting requests by
 * status, overdue reaction and resolution, on-time completion, hours, cost and evaluations.
 * CreateFilterConditions builds the task filter, GetViewModel loads its values from the table
 * state, and GetQuery applies it together with role limits and the date interval, keeping the
 * filtered tasks in a field. GetQuery then keeps every service on the path of a service with
 * matching tasks. ConvertQueryToResult gives each service the tasks of its own subtree, and
 * FillDataTable computes each cell, the totals and the detail or export links. Later steps read
 * fields that earlier steps set, so the calls must run in that order on one instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlraNix.Common;
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Common.Table;
using AlraNix.Domain.Filters;
using AlraNix.Domain.Models;
using AlraNix.Domain.ReportModels;
using AlraNix.Domain.ViewModels;
using AlraNix.Domain.ViewModels.Table;
using AlraNix.Security;
using Microsoft.EntityFrameworkCore;
using System.Data;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;

namespace AlraNix.Domain.Services
{
    public class ServiceReportService : BaseReportService<Models.Service, ServiceReportParam>
    {
        /// <summary>
        /// Supplies the task filter definition and the per-user task restriction used in GetQuery.
        /// </summary>
        private readonly ITaskService _taskService;
        /// <summary>
        /// Dynamic LINQ text of the date-interval condition, already written with &amp;quot; and
        /// %26%26 so it can be embedded in export links. It stays empty until GetQuery applies an
        /// interval, and the link builders leave it out while it is empty.
        /// </summary>
        private string _linqStringIntrval = "";
        /// <summary>
        /// Built in CreateFilterConditions and initialised in GetViewModel. GetQuery applies it to
        /// tasks, FillDataTable reads its active conditions for the hours, money and quality
        /// columns, and the link builders serialize it.
        /// </summary>
        private Common.Filter.Filter<Models.Task> _taskFilter;
        /// <summary>
        /// Filtered tasks left by GetQuery. ConvertQueryToResult narrows this query for each
        /// service, so it must be set before that call.
        /// </summary>
        private IQueryable<Models.Task> _tasks;
        /// <summary>
        /// Last service query seen by GetQuery or Order.
        /// </summary>
        private IQueryable<Models.Service> _services;
        /// <summary>
        /// True when the settings hold UseExecutorsFromExpensesInReport with the value "true". It
        /// is refreshed on every GetQuery call.
        /// </summary>
        private bool _useExecutorsFromExpenses;

        public ServiceReportService(INewExcelService excelService, ITaskService taskService) : base(excelService)
        {
            _taskService = taskService;
        }

        /// <summary>
        /// Name given to the exported workbook.
        /// </summary>
        public override string ExcelFileName { get { return "serviceReport.xlsx"; } }

        /// <summary>
        /// Appends the report's metric columns after the base columns. Each Id is matched literally
        /// in FillDataTable's switch, and status ids are parsed back out of the column id by
        /// ExcelLinkFromStatus, so renaming a column means changing those places too.
        /// </summary>
        protected override void AddCustomColumns(AlraNixDataContext dc, TableState tableState)
        {
            base.AddCustomColumns(dc, tableState);
            var cs = tableState.Columns;

            // Excel gets one wider status column titled with the plain status name. The web table
            // gets a narrow column whose header is the status icon, with the localized text as its
            // tooltip.
            if (_isExcel)
            {
                // Status columns follow whatever order the Status table returns, with no explicit
                // sort.
                foreach (var s in dc.Status.ToList())
                    cs.Add(new Column { Id = "Status" + s.Id, Title = s.Name, Width = 3, CountTotal = true, Format = "", CssClass = "numeric2", ExcelDataType = "linkid", ExcelWidth = 60, HeaderClass = "task-status-img" });
            }
            else
            {
                foreach (var s in dc.Status.ToList())
                    cs.Add(new Column { Id = "Status" + s.Id, Title = ResourceHelper.GeneralResource("Reports.NumberOfRequestsInStatus") + s.Name + "&quot;.", ShortTitle = string.Format("<img src='{0}' title='{1}' />", "img/statuses/" + s.Image16, ResourceHelper.GeneralResource("Reports.NumberOfRequestsInStatus") + s.Name + "&quot;."), Width = 1, CountTotal = true, Format = "", CssClass = "numeric2", HeaderClass = "task-status-img" });
            }

            // "Status-1" is the count over all statuses. ExcelLinkFromStatus parses -1 from this
            // id, and any id of zero or below puts no status condition into the link.
            cs.Add(new Column { Id = "Status-1", Title = ResourceHelper.GeneralResource("Reports.TotalBig"), Width = 2, CountTotal = true, Format = "", CssClass = "numeric2", ExcelDataType = "linkid", ExcelWidth = 50 });
            cs.Add(new Column { Id = "reactionoverdue", Title = ResourceHelper.GeneralResource("Reports.TimeExpired"), ShortTitle = ResourceHelper.GeneralResource("Reports.Reaction"), Width = 2, CountTotal = true, Format = "", CssClass = "numeric2", ExcelDataType = "linkid", ExcelWidth = 80 });
            // The percentage columns and the average completion time are marked CountTotal false,
            // and FillDataTable writes no total for them either. The averageevaluation total is an
            // average of row averages, not a sum.
            cs.Add(new Column { Id = "reactionintimepercent", Title = ResourceHelper.GeneralResource("Reports.ReactionInTimePercent"), ShortTitle = ResourceHelper.GeneralResource("Reports.ReactionInTimePercent"), Width = 2, CountTotal = false, Format = "", CssClass = "numeric2", ExcelDataType = "linkid", ExcelWidth = 80 });
            cs.Add(new Column { Id = "resolutionoverdue", Title = ResourceHelper.GeneralResource("Reports.DeadlineExpired"), ShortTitle = ResourceHelper.GeneralResource("Reports.Execution"), Width = 2, CountTotal = true, Format = "", CssClass = "numeric2", ExcelDataType = "linkid", ExcelWidth = 80 });
            cs.Add(new Column { Id = "hours", Title = ResourceHelper.GeneralResource("Reports.Hours"), Width = 2, CountTotal = true, Format = "", CssClass = "numeric2", ExcelDataType = "", ExcelWidth = 50 });
            cs.Add(new Column { Id = "money", Title = ResourceHelper.GeneralResource("Reports.Budget"), Width = 2, CountTotal = true, Format = "", CssClass = "numeric2", ExcelDataType = "numeric", ExcelWidth = 50 });
            cs.Add(new Column { Id = "averageevaluation", Title = ResourceHelper.GeneralResource("Reports.AverageEvaluation"), Width = 2, CountTotal = true, Format = "", CssClass = "numeric2", ExcelDataType = "numeric", ExcelWidth = 50 });
            cs.Add(new Column { Id = "completedontime", Title = ResourceHelper.GeneralResource("Reports.CompletedOnTime"), Width = 2, CountTotal = true, Format = "", CssClass = "numeric2", ExcelDataType = "linkid", ExcelWidth = 50 });
            cs.Add(new Column { Id = "completedontimepercent", Title = ResourceHelper.GeneralResource("Reports.CompletedOnTimePercent"), Width = 2, CountTotal = false, Format = "", CssClass = "numeric2", ExcelDataType = "linkid", ExcelWidth = 50 });
            cs.Add(new Column { Id = "completedtotal", Title = ResourceHelper.GeneralResource("Reports.CompletedTotal"), Width = 2, CountTotal = true, Format = "", CssClass = "numeric2", ExcelDataType = "linkid", ExcelWidth = 50 });
            cs.Add(new Column { Id = "inprogressoverdue", Title = ResourceHelper.GeneralResource("Reports.InProgressOverdue"), Width = 2, CountTotal = true, Format = "", CssClass = "numeric2", ExcelDataType = "linkid", ExcelWidth = 50 });
            cs.Add(new Column { Id = "servicequality", Title = ResourceHelper.GeneralResource("Reports.ServiceQuality"), Width = 2, CountTotal = false, Format = "", CssClass = "numeric2", ExcelDataType = "", ExcelWidth = 50 });
            cs.Add(new Column { Id = "averagecompletetime", Title = ResourceHelper.GeneralResource("Reports.AverageCompleteTime"), Width = 2, CountTotal = false, Format = "", CssClass = "numeric2", ExcelDataType = "", ExcelWidth = 50 });
        }

        /// <summary>
        /// Passes straight through to the base filter. Services are narrowed in GetQuery by way of
        /// the task set instead.
        /// </summary>
        protected override IQueryable<Models.Service> Filter(AlraNixDataContext dc, ReportViewModel<ServiceReportParam> vm, IQueryable<Models.Service> query)
        {
            return base.Filter(dc, vm, query);
        }
        /// <summary>
        /// Builds the filtered task set as a side effect. It returns the services to report: every
        /// service whose id appears on the Path of a service that has at least one matching task.
        /// </summary>
        protected override IQueryable<Models.Service> GetQuery(AlraNixDataContext dc, ReportViewModel<ServiceReportParam> vm, IAlraNixPrincipal principal)
        {
            var query = dc.Services.AsQueryable();

            // Both the key and the value are compared lower-cased, so "TRUE" also switches the
            // setting on.
            _useExecutorsFromExpenses = dc.Settings.Any(s => s.Key.ToLower() == "UseExecutorsFromExpensesInReport".ToLower() && s.Value.ToLower() == "true");
            _tasks = dc.Tasks.AsQueryable();

            // A filter that fails to apply is reported to the progress listener with its message
            // and then rethrown. The report stops instead of running on unfiltered tasks.
            try
            {
                if (_taskFilter != null)
                {
                    _tasks = _taskFilter.ApplyFilter(_tasks);
                }
            }
            catch (Exception ex)
            {
                var errorMessage = ex.Message.ToString();
                var exception = ex;

                // Waited on synchronously because GetQuery itself is not async.
                OnProgressing(null, null, null, false, false, false, errorMessage, null, exception).GetAwaiter().GetResult();

                throw;
            }

            // Users in this role see only the tasks the task service lets their identity browse.
            // Other users keep the full filtered set.
            const string Role = "browsedatawithrightsinreports";

            if (principal.IsInRole(Role))
            {
                _tasks = _taskService.FilterTasksByUser(dc, _tasks, principal.Identity as IAlraNixIdentity);
            }

            // Spans all selected intervals, from the earliest start to the latest end, so gaps
            // between them are not excluded. For example, intervals covering days 1–5 and 10–12
            // give days 1–12.
            var itv = new Interval<DateTime>(
                        vm.Param.GetCurrentIntervals().Min(s => s.Min),
                        vm.Param.GetCurrentIntervals().Max(s => s.Max));

            // The interval applies to a fresh state with no StateId, or to a saved state whose
            // tb_startdate parses as a date. Otherwise tasks are not limited by date, and
            // _linqStringIntrval keeps its earlier value.
            if ((vm.TableData.TableState.StateId ?? 0) == 0 || DateTime.TryParse(vm.TableData.TableState.State["tb_startdate"], out var startDate))
            {
                // Both bounds are converted between the user's zone and the server's local zone
                // only when a zone is set and the two zone ids differ, compared
                // case-insensitively.
                var timeZone = (principal.Identity as IAlraNixIdentity).GetTimeZoneInfo();

                if (timeZone != null && timeZone.Id.ToLower() != TimeZoneInfo.Local.Id.ToLower())
                {
                    var Min = Common.Helpers.FormatHelper.ConvertToTimeZone(itv.Min, timeZone.Id, TimeZoneInfo.Local.Id);
                    var Max = Common.Helpers.FormatHelper.ConvertToTimeZone(itv.Max, timeZone.Id, TimeZoneInfo.Local.Id);

                    itv = new Interval<DateTime>(Min, Max);
                }

                // A task counts when it was created or closed inside the interval, both ends
                // inclusive. A task opened before the interval but closed inside it still appears.
                _tasks = _tasks.Where(t => t.Created >= itv.Min && t.Created <= itv.Max || t.Closed != null && t.Closed.Value >= itv.Min && t.Closed.Value <= itv.Max);

                // The same condition written as dynamic LINQ for task report links. The lower
                // bounds keep only the date, while the upper bounds keep the time of day.
                _linqStringIntrval = $"(Created>=&quot;{itv.Min.ToString("yyyy-MM-dd")}&quot;%26%26Created<=&quot;{itv.Max.ToString("yyyy-MM-dd HH:mm:ss")}&quot;||Closed!=null%26%26Closed.Value>=&quot;{itv.Min.ToString("yyyy-MM-dd")}&quot;%26%26Closed.Value<=&quot;{itv.Max.ToString("yyyy-MM-dd HH:mm:ss")}&quot;)";
            }
            // Ids of services that have tasks are loaded into memory so that the next query can
            // use them in a Contains.
            var sids = _tasks.Select(x => x.ServiceId).Distinct().ToList();
            // Each Path holds ids separated by '|', which dc.SDF_SplitString splits. For example,
            // a task on a service with Path "1|4|7" brings services 1, 4 and 7 into the report, so
            // parent services appear even without tasks of their own.
            var rootServices = query.Where(s => sids.Contains(s.Id)).SelectMany(s => dc.SDF_SplitString(s.Path, '|').Select(p => Convert.ToInt32(p.part))).Distinct().ToList();
            var q = query.Where(rs => rootServices.Contains(rs.Id));

            _services = q;
            return q;
        }

        /// <summary>
        /// Also stores the query in _services. Rows are ordered only by OrderNumber; the table
        /// state passed in is not used here.
        /// </summary>
        protected override IQueryable<Models.Service> Order(IQueryable<Models.Service> query, TableState tableState)
        {
            _services = query;
            return query.OrderBy(x => x.OrderNumber);
        }

        /// <summary>
        /// Materializes the services and gives each row the task query for its own service and for
        /// every service whose Path starts with its Path. For example, for Path "1|4" the rows
        /// "1|4" and "1|4|7" both count, so a parent row covers its subtree. The tasks stay an
        /// unexecuted query until FillDataTable runs it for each row.
        /// </summary>
        public override async Task<IQueryable> ConvertQueryToResult(AlraNixDataContext dc,
            ReportViewModel<ServiceReportParam> vm, IQueryable<Models.Service> query, IAlraNixPrincipal principal)
        {              
            // Services are loaded first, so the path prefix test below runs in memory.
            var result = (await query.ToListAsync()).Select(s => new ServiceReportViewModel
            {
                Id = s.Id,
                Name = s.Name,
                Code = s.Code,
                Path = s.Path
            }).ToList();

            foreach (var r in result)
            {
                // Prefix matching uses the raw path strings of the loaded result only. A service
                // missing from this result never adds its tasks to any row.
                List<int> serviceids = result.Where(s => s.Path.StartsWith(r.Path)).Select(s => s.Id).Distinct().ToList();
                r.Tasks = _tasks.Where(t => serviceids.Contains(t.ServiceId));
                // The link builders turn this list into a ServiceId OR condition, so Excel links
                // cover the same services as the row counts.
                r.ServiceIds = serviceids;
            }

            return result.AsQueryable();
        }

        /// <summary>
        /// Builds the view model through the base class, then puts the task filter on the
        /// parameters and loads its values from the table state. _taskFilter must already be set by
        /// CreateFilterConditions, because Init is called on it without a null check.
        /// </summary>
        public override ReportViewModel<ServiceReportParam> GetViewModel(AlraNixDataContext dc, TableState tableState,
            IEnumerable<SavedState> savedStates, IAlraNixPrincipal principal, bool isExcel = false)
        {
            var model = base.GetViewModel(dc, tableState, savedStates, principal, isExcel);

            model.Param.TaskFilter = _taskFilter;
            _taskFilter.Init(tableState.State);

            return model;
        }

        /// <summary>
        /// Returns an empty service filter, because all filtering the user sees works on tasks. The
        /// task filter is built from the task types in SortOrder, each with its fields and their
        /// field types.
        /// </summary>
        public override Common.Filter.Filter<Models.Service> CreateFilterConditions(AlraNixDataContext dc, bool render, IAlraNixPrincipal principal)
        {
            var taskTypes = dc.TaskTypes.AsQueryable().OrderBy(s => s.SortOrder).Select(t => new TaskTypeView
            {
                Id = t.Id,
                NameXml = t.NameXml,
                TaskTypeFields = t.TaskTypeFields.Select(ttf => new TaskTypeFieldView
                {
                    Id = ttf.Id,
                    FieldType = (FieldType)ttf.FieldTypeId,
                    NameXml = ttf.NameXml,
                    ShowAdditionalFields = ttf.ShowAdditionalFields
                })
            }).ToList();

            _taskFilter = _taskService.GetTaskFilter(dc, null, taskTypes, principal, true);

            return new Common.Filter.Filter<Models.Service>();
        }

        /// <summary>
        /// Fills the table one service row at a time. Each row loads its tasks once as a light
        /// projection, then computes every cell from that list according to the column id. Cells
        /// backed by task ids become a detail link on the web or an export link in Excel. Top-level
        /// rows add into the totals, which are sent as a bold footer for a single-page web table.
        /// Errors are stored on vm.Exception and reported, not rethrown.
        /// </summary>
        protected override async System.Threading.Tasks.Task FillDataTable(AlraNixDataContext dc,
            ReportViewModel<ServiceReportParam> vm, IAlraNixPrincipal principal,
            IQueryable query)
        {
            // A FormatRow set on this instance overrides the table service's formatter. Cells are
            // written by position in key order, so that order must match the DataTable's columns.
            var formatRow = FormatRow ?? _tableDataService.FormatRow;
            var tableState = vm.TableData.TableState;
            // Reuses a DataTable already on the view model, whose columns the Contains checks
            // below inspect, or creates an empty one.
            var data = vm.TableData.Data ?? new DataTable();
            vm.TableData.Data = data;
            var visibleCols = tableState.VisibleColumns;
            var sysCols = tableState.SystemColumns;
            var pkColumn = tableState.PrimaryKey;

            // Filled only from rows with Level below 1. Each row's tasks already include those of
            // the services under its path, so adding nested rows as well would count the same
            // tasks twice.
            var total = new Dictionary<string, decimal>();
            // Running sum and count of the rounded row averages. Together they make the
            // averageevaluation total an unweighted mean across top-level rows.
            decimal evaluationSum = 0;
            int evaluationCount = 0;

            // The identity's Id selects the user whose service desk path prefixes the Excel links.
            var identity = principal.Identity as IAlraNixIdentity;

            var user = await dc.Users.FirstOrDefaultAsync(u => u.Id == identity.Id); //тот кто запускает отчет

            try
            {
                if (query != null)
                {
                    // Maps each evaluation id to its numeric score, loaded once for all rows.
                    var evaluations = await dc.Evaluations.ToDictionaryAsync(x => x.Id, x => (decimal)x.Number);

                    // Properties of the row type, which LINQHelper.ParseFormat uses to fill the
                    // per-column format strings.
                    var propertyInfos = query.ElementType.GetProperties();
                    // Statuses with their flags, loaded once. The status checks below run in
                    // memory against this list.
                    var statuses = await dc.Status.OrderBy(s => s.SortOrder).ToListAsync();

                    // Runs over the in-memory rows produced by ConvertQueryToResult.
                    foreach (var item in query)
                    {
                        var row = data.NewRow();
                        var entity = item as ServiceReportViewModel;
                        // One database query per row, loading only the fields the metrics need.
                        var tasks = await entity.Tasks.Select(t => new { t.Id, t.Hours, t.ReactionOverdue, t.ResolutionOverdue, t.EvaluationId, t.StatusId, t.Created, t.ResolutionDateFact }).ToListAsync();

                        // Null means the count has not been computed for this row yet. Several
                        // quality columns share these counts, so each is computed on first need
                        // and reused by later columns of the same row.
                        int? completedontime = null;
                        List<int> completedontimeIds = new();
                        int? completedtotal = null;
                        List<int> completedtotalIds = new();
                        // Unlike the two counts above, this one is recomputed each time a quality
                        // column needs it.
                        int? inprogressoverdueCount = null;

                        var columns = formatRow(entity, tableState, _isExcel);

                        // Index of the DataTable cell, advanced once per format key.
                        int i = 0;
                        foreach (string ul in columns.Keys)
                        {
                            string exportLink = null;

                            // Visible columns are searched first, then system columns. A key found
                            // in neither still gets a cell, but with no HTML replacement and no
                            // column id on its link.
                            var column = visibleCols.FirstOrDefault(p => p.Id == ul) ?? sysCols.FirstOrDefault(p => p.Id == ul);
                            //Запуск вычисляемого поля
                            string val = LINQHelper.ParseFormat(columns[ul], entity, propertyInfos);

                            if (column != null)
                            {
                                // Web cells show line breaks as <br/> and drop &nbsp;, while Excel
                                // keeps the raw text.
                                if (column.IsReplaceHtml && !_isExcel)
                                {
                                    val = val.Replace("\n", "<br/>").Replace("&nbsp;", "");
                                }
                            }

                            // Columns not handled below keep this parsed text, and their ids stay
                            // empty, so they get no link.
                            object value = val;
                            List<int> ids = new List<int>();
                            switch (ul)
                            {
                                case "Name":
                                    // Indents nested rows. On the web, a spacer 15 px wide per
                                    // level is followed by a child icon, so Level 2 gives a 30 px
                                    // spacer. In Excel every nested level gets the same two
                                    // spaces, and top-level rows get nothing.
                                    string v = entity.Level == 0 || _isExcel ? ((_isExcel && entity.Level > 0) ? string.Join("", System.Linq.Enumerable.Repeat(" ", 2)) : "") : String.Format("<img src=\"img/_.gif\" width=\"{0}\" height=\"1\" /><img src=\"img/children.png\"/>", entity.Level * 15);
                                    value = v + value;
                                    break;
                                case "Status-1":
                                    // All tasks of the row's subtree, whatever their status.
                                    ids = tasks.Select(s => s.Id).ToList();
                                    // A zero count is shown as an empty cell rather than 0. The
                                    // other count columns follow the same rule.
                                    value = ids.Count > 0 ? (object)ids.Count : null;
                                    if (entity.Level < 1)
                                        total[ul] = (total.ContainsKey(ul) ? total[ul] : 0) + ids.Count;
                                    break;
                                case "reactionoverdue":
                                    ids = tasks.Where(x => x.ReactionOverdue == true).Select(s => s.Id).ToList();
                                    value = ids.Count > 0 ? (object)ids.Count : null;
                                    if (entity.Level < 1)
                                        total[ul] = (total.ContainsKey(ul) ? total[ul] : 0) + ids.Count;
                                    if (_isExcel)
                                        exportLink = ExcelLinkFromOverdueTasks(ul, value, entity, user);
                                    break;
                                case "resolutionoverdue":
                                    ids = tasks.Where(x => x.ResolutionOverdue == true).Select(s => s.Id).ToList();
                                    value = ids.Count > 0 ? (object)ids.Count : null;
                                    if (entity.Level < 1)
                                        total[ul] = (total.ContainsKey(ul) ? total[ul] : 0) + ids.Count;
                                    if (_isExcel)
                                        exportLink = ExcelLinkFromOverdueTasks(ul, value, entity, user);
                                    break;
                                case "averageevaluation":
                                    decimal? avg = 0;
                                    ids = tasks.Where(x => x.EvaluationId.HasValue).Select(s => s.Id).ToList();
                                    if (ids.Count > 0)
                                        avg = tasks.Where(x => x.EvaluationId.HasValue).Average(x => evaluations[x.EvaluationId.Value]);
                                    value = avg > 0 ? (object)Math.Round(avg.Value, 2) : null;
                                    if (value != null && entity.Level < 1)
                                    {
                                        evaluationSum += Math.Round(avg.Value, 2);
                                        evaluationCount++;
                                        // Recomputed after each top-level row as the mean of the
                                        // rounded row averages. For example, rows averaging 4.5
                                        // and 3.0 give 3.75, whatever their task counts.
                                        total[ul] = Math.Round(evaluationSum / evaluationCount, 2);
                                    }
                                    break;
                                case "hours":
                                    // Hours come from task expense records, not from the task's
                                    // own Hours field. An active manual condition that reports
                                    // IsExpanses is used first. Otherwise an active expense date
                                    // condition is used. Failing both, all expenses of tasks with
                                    // Hours set are summed.
                                    var hoursManualFilter = _taskFilter.Conditions.SingleOrDefault(c => c.Column == "manual" && c.Active) as ReportsManualFilter<Models.Task>;
                                    var expenseDateFilter = _taskFilter.Conditions.SingleOrDefault(c => c.Column == "expensesdate" && c.Active) as TaskExpensesDateFilterCondition;

                                    decimal? val2 = null;

                                    if (hoursManualFilter?.IsExpanses == true)
                                    {
                                        var exIds = tasks.Select(s => s.Id).ToList();
                                        // The manual condition is written against tasks as
                                        // TaskExpenses.Any(...). Stripping that wrapper and one
                                        // final ')' leaves the inner predicate, which is applied
                                        // straight to TaskExpenses as dynamic LINQ. For example,
                                        // "TaskExpenses.Any(Minutes > 30)" becomes "Minutes > 30".
                                        var userExpenses = hoursManualFilter.GetValue().Replace("TaskExpenses.Any(", "");
                                        if (userExpenses[userExpenses.Length - 1] == ')') userExpenses = userExpenses.Substring(0, userExpenses.Length - 1);

                                        // Minutes are cast to decimal before dividing, so 90
                                        // minutes give 1.5 hours rather than 1.
                                        val2 = await dc.TaskExpenses
                                            .Where(x => exIds.Contains(x.TaskId))
                                            .Where(userExpenses)
                                            .SumAsync(e => (decimal?)e.Minutes / 60);
                                    }
                                    else if (expenseDateFilter != null)
                                    {
                                        var dateIds = tasks.Select(s => s.Id).ToList();

                                        val2 = await expenseDateFilter.FilterExpenses(dc.TaskExpenses.Where(x => dateIds.Contains(x.TaskId)))
                                            .SumAsync(e => (decimal?)e.Minutes / 60);
                                    }
                                    else
                                    {
                                        var hourIds = tasks.Where(x => x.Hours.HasValue).Select(s => s.Id).ToList();

                                        val2 = await dc.TaskExpenses
                                            .Where(x => hourIds.Contains(x.TaskId))
                                            .SumAsync(x => (decimal?)x.Minutes / 60);
                                    }

                                    if (entity.Level < 1)
                                        total[ul] = (total.ContainsKey(ul) ? total[ul] : 0) + val2.GetValueOrDefault();

                                    var time = GetTimeFormat(val2);
                                    // Shown as hours:minutes when positive, otherwise as the text
                                    // "0".
                                    value = val2 > 0 ? time : "0";
                                    break;
                                case "money":
                                    // Uses the same three-way choice of expenses as the hours
                                    // column, but each expense is weighted by its Rate. For
                                    // example, 90 minutes at rate 1200 give 1800.
                                    var moneyManualFilter = _taskFilter.Conditions.SingleOrDefault(c => c.Column == "manual" && c.Active) as ReportsManualFilter<Models.Task>;
                                    var moneyExpenseDateFilter = _taskFilter.Conditions.SingleOrDefault(c => c.Column == "expensesdate" && c.Active) as TaskExpensesDateFilterCondition;

                                    decimal? val3 = null;

                                    if (moneyManualFilter?.IsExpanses == true)
                                    {
                                        var TaskIds = tasks.Select(s => s.Id).ToList();
                                        var userExpenses = moneyManualFilter.GetValue().Replace("TaskExpenses.Any(", "");
                                        if (userExpenses[userExpenses.Length - 1] == ')') userExpenses = userExpenses.Substring(0, userExpenses.Length - 1);

                                        val3 = await dc.TaskExpenses
                                            .Where(x => TaskIds.Contains(x.TaskId))
                                            .Where(userExpenses)
                                            .SumAsync(e => (decimal?)e.Minutes * e.Rate / 60);
                                    }
                                    else if (moneyExpenseDateFilter != null)
                                    {
                                        var dateIds = tasks.Select(s => s.Id).ToList();

                                        val3 = await moneyExpenseDateFilter.FilterExpenses(dc.TaskExpenses.Where(x => dateIds.Contains(x.TaskId)))
                                            .SumAsync(e => (decimal?)e.Minutes * e.Rate / 60);
                                    }
                                    else
                                    {
                                        var hourIds = tasks.Where(x => x.Hours.HasValue).Select(s => s.Id).ToList();

                                        val3 = await dc.TaskExpenses
                                            .Where(x => hourIds.Contains(x.TaskId))
                                            .SumAsync(x => (decimal?)x.Minutes * x.Rate / 60);
                                    }

                                    if (entity.Level < 1)
                                        total[ul] = (total.ContainsKey(ul) ? total[ul] : 0) + val3.GetValueOrDefault();

                                    // G29 drops trailing zeros, so 1800.00 prints as 1800.
                                    value = val3 > 0 ? val3.Value.ToString("G29") : "0";
                                    break;
                                case "completedontime":
                                case "inprogressoverdue":
                                case "completedtotal":
                                case "servicequality":
                                case "averagecompletetime":
                                case "completedontimepercent":
                                case "reactionintimepercent":
                                    // An active period condition on ResolutionDateFact, matched by
                                    // exact type. Its CustomFilter further narrows the completed
                                    // counts and the tasks used for the average completion time.
                                    TaskPeriodDateFilterCondition filter = _taskFilter.Conditions.SingleOrDefault(c =>
                                            c.GetType() == typeof(TaskPeriodDateFilterCondition) && c.Column == "ResolutionDateFact" && c.Active)
                                        as TaskPeriodDateFilterCondition;

                                    // Completed on time means a status flagged IsFixed and no
                                    // resolution overdue, with null counting as not overdue. The
                                    // count is computed whenever any column that depends on it
                                    // exists in the table, so the percentage columns get it
                                    // whatever the column order.
                                    if (data.Columns.Contains("completedontime") || data.Columns.Contains("servicequality") || data.Columns.Contains("reactionintimepercent") || data.Columns.Contains("completedontimepercent"))
                                    {
                                        if (completedontime == null)
                                        {
                                            completedontimeIds = tasks.Where(t => (!t.ResolutionOverdue.HasValue || !t.ResolutionOverdue.Value) && statuses.Any(s => s.Id == t.StatusId && s.IsFixed)).Select(s => s.Id).ToList();
                                            if (filter != null)
                                            {
                                                // The period condition runs in the database on the
                                                // ids already chosen, so it can only remove tasks.
                                                completedontimeIds = await filter.CustomFilter(dc.Tasks.Where(s => completedontimeIds.Contains(s.Id))).Select(s => s.Id).ToListAsync();
                                            }
                                            completedontime = completedontimeIds.Count;
                                        }

                                        // Only the completedontime column shows this count and
                                        // adds it to the total; the other columns just read it.
                                        if (ul == "completedontime")
                                        {
                                            ids = completedontimeIds;
                                            value = completedontime > 0 ? completedontime : null;
                                            if (entity.Level < 1)
                                                total[ul] = (total.ContainsKey(ul) ? total[ul] : 0) + ids.Count;
                                        }
                                    }

                                    // Completed total counts every task in an IsFixed status,
                                    // overdue or not, with the same optional period narrowing.
                                    if (data.Columns.Contains("completedtotal") || data.Columns.Contains("servicequality") || data.Columns.Contains("reactionintimepercent") || data.Columns.Contains("completedontimepercent"))
                                    {
                                        if (completedtotal == null)
                                        {
                                            completedtotalIds = tasks.Where(t => statuses.Any(s => s.Id == t.StatusId && s.IsFixed)).Select(s => s.Id).ToList();
                                            if (filter != null)
                                            {
                                                completedtotalIds = await filter.CustomFilter(dc.Tasks.Where(s => completedtotalIds.Contains(s.Id))).Select(s => s.Id).ToListAsync();
                                            }
                                            completedtotal = completedtotalIds.Count;
                                        }

                                        if (ul == "completedtotal")
                                        {
                                            ids = completedtotalIds;

                                            if (entity.Level < 1)
                                                total[ul] = (total.ContainsKey(ul) ? total[ul] : 0) + ids.Count;

                                            value = completedtotal > 0 ? completedtotal : null;
                                        }
                                    }

                                    if (ul == "completedontimepercent")
                                    {
                                        // Share of completed tasks done on time. For example, 3 of
                                        // 4 gives "75%", and no completed tasks gives "0%".
                                        double percent = completedtotal == 0 ? 0 : (double)completedontime.Value / (double)completedtotal.Value;
                                        value = String.Format("{0}%", Math.Round(percent * 100, 2));
                                    }

                                    if (ul == "reactionintimepercent")
                                    {
                                        // Reaction in time is measured only on completed tasks.
                                        // For example, 5 completed tasks with 1 reaction overdue
                                        // give (5 − 1) / 5 = "80%".
                                        var reactionOverdueCompletedTask = tasks
                                            .Where(t => completedtotalIds.Contains(t.Id) && t.ReactionOverdue == true).Count();

                                        double percent = completedtotal == 0 ? 0 : ((double)completedtotal.Value - (double)reactionOverdueCompletedTask) / completedtotal.Value;
                                        value = string.Format("{0}%", Math.Round(percent * 100, 2));
                                    }

                                    if (data.Columns.Contains("inprogressoverdue") || data.Columns.Contains("servicequality"))
                                    {
                                        // Overdue in progress means resolution overdue with a
                                        // status that is none of final, fixed or initial. The
                                        // period condition is not applied here.
                                        var inprogressoverdueIds = tasks.Where(t => t.ResolutionOverdue.HasValue && t.ResolutionOverdue.Value && statuses.Any(s => s.Id == t.StatusId && !s.IsFinal && !s.IsFixed && !s.IsInitial)).Select(s => s.Id).ToList();
                                        inprogressoverdueCount = inprogressoverdueIds.Count;

                                        if (ul == "inprogressoverdue")
                                        {
                                            ids = inprogressoverdueIds;
                                            value = inprogressoverdueCount > 0 ? inprogressoverdueCount : null;
                                            if (entity.Level < 1)
                                                total[ul] = (total.ContainsKey(ul) ? total[ul] : 0) + ids.Count;
                                        }
                                    }

                                    if (ul == "servicequality")
                                    {
                                        // On-time completions divided by all completed tasks plus
                                        // overdue open ones. For example, 3 on time, 4 completed
                                        // and 2 overdue open give 3 / 6 = "50%".
                                        double quality = completedtotal + inprogressoverdueCount == 0 ? 0 : (double)completedontime.Value / ((double)completedtotal.Value + (double)inprogressoverdueCount.Value);
                                        value = String.Format("{0}%", Math.Round(quality * 100, 2));
                                    }

                                    if (ul == "averagecompletetime")
                                    {
                                        // The row's tasks are re-queried as full tasks so that the
                                        // period condition can run on them.
                                        var taskIds = tasks.Select(s => s.Id).ToList();

                                        var q3 = dc.Tasks.Where(s => taskIds.Contains(s.Id));

                                        if (filter != null)
                                        {
                                            q3 = filter.CustomFilter(q3);
                                        }

                                        string workTimeInStatus = string.Empty;
                                        // Minutes come from
                                        // TaskTimeHelper.GetResultTimeByTaskHistories over the
                                        // span from the earliest creation to the latest fact
                                        // resolution date. Tasks without that date contribute
                                        // DateTime's default value to the span. No tasks gives 0,
                                        // which is shown as an empty cell.
                                        long? minutes = tasks.Any() ? Helpers.TaskTimeHelper.GetResultTimeByTaskHistories(dc, q3, new Interval<DateTime>(tasks.Min(t => t.Created), tasks.Max(t => t.ResolutionDateFact.GetValueOrDefault())), true, ref workTimeInStatus, 1) : 0;
                                        value = minutes > 0 ? Common.Helpers.FormatHelper.MinutesToHoursMinutes(minutes) : null;
                                    }
                                    break;
                                default:

                                    // Remaining keys are per-status columns named "Status" plus
                                    // the status id. Take(1) handles at most one matching status,
                                    // and keys that match no status keep their parsed text.
                                    foreach (var status in statuses.Where(s => ul == "Status" + s.Id).Take(1))
                                    {
                                        ids = tasks.Where(x => x.StatusId == status.Id).Select(s => s.Id).ToList();
                                        value = ids.Count > 0 ? ids.Count : null;
                                        if (entity.Level < 1)
                                            total[ul] = (total.ContainsKey(ul) ? total[ul] : 0) + ids.Count;
                                        // Excel status cells link through ExcelLinkFromStatus.
                                        if (_isExcel)
                                            exportLink = ExcelLinkFromStatus(ul, value, entity, user);
                                    }
                                    break;
                            }

                            // Only cells backed by task ids become links. In Excel, a
                            // column-specific link wins and ExcelLinkFromQualitiesParamsTasks is
                            // the fallback; if both give null, the plain value stays. On the web,
                            // the value calls getReportDetalization, with the ids in a hidden
                            // input and the column id in attribute i.
                            if (ids.Count > 0)
                            {
                                if (_isExcel && exportLink == null)
                                    exportLink = ExcelLinkFromQualitiesParamsTasks(ul, value, entity, user);
                                var idsString = String.Join(",", ids);
                                value = _isExcel ? exportLink ?? value : $"<a href=\"#\" onclick=\"getReportDetalization(this); return false;\">{value}</a><input class=\"ids\" type=\"hidden\" value=\"{idsString}\"" + (column?.Id != null ? $" i='{column.Id}'" : "") + ">";
                            }
                            // Every cell, linked or not, is wrapped in ElvetixTableColumnData.
                            row[i] = new ElvetixTableColumnData() { Value = value };
                            i++;
                            // Each web cell is pushed to the listener as soon as it is computed,
                            // keyed by the row number it will get and its column position.
                            if (!_isExcel)
                                await OnProgressing((data.Rows.Count + 1), i, value);
                            exportLink = null;
                            column = null;
                            value = null;
                        }

                        data.Rows.Add(row);
                        // Runs after the row is added, with the entity the row came from.
                        await RowAdded(dc, vm, principal, entity, row);
                    }

                    // Totals are set on the view model even for Excel output.
                    vm.TableData.Total = total;

                    // The footer is sent only for web output with at most one page. An empty bold
                    // cell opens it, then each visible column's total goes to that column's
                    // position.
                    if (!_isExcel && vm.TableData.PageCount <= 1)
                    {
                        var i = 1;
                        await OnProgressing(vm.TableData.Data.Rows.Count + 1, i, "<strong></strong>", false, false, false, null, new { hasResult = true }, null);
                        foreach (Column col in visibleCols)
                        {
                                // Columns without a total give null and send nothing, but i still
                                // advances so later totals land under their own columns.
                                object o = vm.TableData.Total.ContainsKey(col.Id) ? (object)vm.TableData.Total[col.Id] : null;

                                switch (col.Id)
                                {
                                    case "hours":
                                        // Hours totals are decimal hours shown as hours:minutes.
                                        // Money totals are rounded to 2 places without trailing
                                        // zeros.
                                        o = o != null ? GetTimeFormat(o as decimal?) : null;
                                        break;
                                    case "money":
                                        var val = Math.Round(o as decimal? ?? 0, 2);
                                        o = o != null ? val.ToString("G29") : null;
                                        break;
                                    default:
                                        break;
                                }

                            if (o != null)
                            {
                                await OnProgressing(vm.TableData.Data.Rows.Count + 1, i, $"<strong >{o}</strong>", false, false, false, null, new { hasResult = true }, null);
                            }

                            i++;
                        }
                    }
                }

                // Marks completion and passes the paging counters. It is also sent when query is
                // null, which leaves the table empty.
                await OnProgressing(null, null, null, true, _isExcel, false, null,
                    new { vm.TableData.Count, vm.TableData.Page, vm.TableData.PageSize, vm.TableData.PageCount }, null);
            }
            catch (Exception e)
            {
                // Failures while filling are kept on the view model and reported with their
                // message; unlike in GetQuery, nothing is rethrown.
                vm.Exception = e;
                await OnProgressing(null, null, null, false, false, false, e.Message, null, e);
            }
        }

        /// <summary>
        /// Builds the Excel cell text for a per-status column: a redirect link into the task
        /// report, filtered to this row's services, the report interval and the current task
        /// filter, then a space and the cell value. The status id is read after "Status", so
        /// "Status12" gives 12 and "Status-1" gives -1.
        /// </summary>
        protected string ExcelLinkFromStatus(string columnName, object valObj, ServiceReportViewModel entity, User user)
        {
            var statusId = Convert.ToInt32(columnName.Substring(6));
            string qd;
            // The row's services as one OR condition. For example, ServiceIds 3 and 5 give
            // "(ServiceId==3||ServiceId==5)".
            var service = "(" + string.Join("||", entity.ServiceIds.Select(s => $"ServiceId=={s}")) + ")";
            // The interval condition is joined with an encoded &&. The trailing tb_serviceid=0
            // becomes a separate query parameter.
            var filter = string.Format("{0}{1}&tb_serviceid=0",
                                        service,
                                        !string.IsNullOrEmpty(_linqStringIntrval) ? "%26%26" + _linqStringIntrval : "");
            // Encodes any literal && left in the condition so it cannot split the query string.
            filter = filter.Replace("&&", "%26%26");

            // When the task filter has a manual condition, the row condition goes inside it: the
            // serialized manual part, minus its last character, gets "%26%26" and the row
            // condition appended. Otherwise the row condition becomes the whole fltmanual
            // parameter. The statusid column is left out of serialization when this link sets its
            // own status.
            var flt2 = _taskFilter.SerializeFilterColumns("manual");

            if (!string.IsNullOrEmpty(flt2))
            {
                if (statusId <= 0)
                    _taskFilter.Serialize("manual");
                else
                    _taskFilter.Serialize("manual", "statusid");
                qd = (statusId <= 0 ? _taskFilter.Serialize("manual") : _taskFilter.Serialize("manual", "statusid")) + flt2.Substring(0, flt2.Length - 1) + "%26%26" + filter;
            }
            else
            {
                qd = statusId <= 0 ? _taskFilter.Serialize() : _taskFilter.Serialize("statusid");
                qd += "fltmanual=" + filter;
            }

            // A specific status adds fttstatusid=1 and fltstatusid with the id. reset=true is
            // always sent.
            var link = string.Format("task/report?reset=true&{0}{1}", qd, statusId <= 0 ? string.Empty : string.Format("&fttstatusid=1&fltstatusid={0}", statusId));
            // The link goes through the user's service desk path and redirect.htm, converted by
            // FormatHelper.ConvertLinkForExcel. CR and LF are removed so the cell text stays on
            // one line.
            return string.Format("{0}/redirect.htm?page={1} {2}", user.GetServiceDeskPath().TrimEnd('/'), FormatHelper.ConvertLinkForExcel(link), valObj).Replace("\r", "").Replace("\n", "");
        }

        /// <summary>
        /// Builds the Excel link for the two overdue columns; any other column gets null, so the
        /// caller falls back. The column id also serves as the task filter column: it is left out
        /// of the serialized filter and switched on with ftt&lt;column&gt;=1.
        /// </summary>
        protected string ExcelLinkFromOverdueTasks(string columnName, object valObj, ServiceReportViewModel entity, User user)
        {
            if (columnName != "reactionoverdue" && columnName != "resolutionoverdue")
                return null;

            var service = "(" + string.Join("||", entity.ServiceIds.Select(s => $"ServiceId=={s}")) + ")";
            string qd;

            var filter = string.Format("{0}{1}&tb_serviceid=0",
                                        service,
                                        !string.IsNullOrEmpty(_linqStringIntrval) ? "%26%26" + _linqStringIntrval : "");
            filter = filter.Replace("&&", "%26%26");

            var flt2 = _taskFilter.SerializeFilterColumns("manual");

            if (!string.IsNullOrEmpty(flt2))
            {
                _taskFilter.Serialize("manual", columnName);
                // Here the manual part is encoded as well before the row condition is appended.
                flt2 = flt2.Replace("&&", "%26%26");
                qd = _taskFilter.Serialize("manual", columnName) + flt2.Substring(0, flt2.Length - 1) + "%26%26" + filter;
            }
            else
            {
                // Without a manual condition, the row condition becomes the fltmanual parameter.
                qd = _taskFilter.Serialize(columnName);
                qd += "fltmanual=" + filter;
            }

            var link = string.Format("task/report?reset=true&{0}&ftt{1}=1", qd, columnName);
            return string.Format("{0}/redirect.htm?page={1} {2}", user.GetServiceDeskPath().TrimEnd('/'), FormatHelper.ConvertLinkForExcel(link), valObj).Replace("\r", "").Replace("\n", "");
        }

        /// <summary>
        /// Builds Excel links for the completion columns and the all-status total. Each adds its
        /// own status and overdue conditions to the service and interval condition, and spaces are
        /// removed from the serialized filter. A column id with no branch here returns null and
        /// keeps its plain value.
        /// </summary>
        protected string ExcelLinkFromQualitiesParamsTasks(string columnName, object valObj, ServiceReportViewModel entity, User user)
        {
            string qd;

            var service = "(" + string.Join("||", entity.ServiceIds.Select(s => $"ServiceId=={s}")) + ")";

            if (columnName == "completedwithevaluate")
            {
                // Evaluated and completed: EvaluationId is set and the status is IsFixed.
                var filter = string.Format("{0}{1}%26%26EvaluationId!=null%26%26Status.IsFixed&tb_serviceid=0",
                    service,
                    !string.IsNullOrEmpty(_linqStringIntrval) ? "%26%26" + _linqStringIntrval : "");
                filter = filter.Replace("&&", "%26%26");

                var flt2 = _taskFilter.SerializeFilterColumns("manual");

                if (!string.IsNullOrEmpty(flt2))
                {
                    flt2 = flt2.Replace("&&", "%26%26");
                    qd = _taskFilter.Serialize("manual").Replace(" ", "") + flt2.Substring(0, flt2.Length - 1) + "%26%26" + filter;
                }
                else
                {
                    qd = _taskFilter.Serialize().Replace(" ", "") + "fltmanual=" + filter;
                }

                var link = string.Format("task/report?reset=true&{0}", qd);
                return string.Format("{0}/redirect.htm?page={1} {2}", user.GetServiceDeskPath().TrimEnd('/'), FormatHelper.ConvertLinkForExcel(link), valObj).Replace("\r", "").Replace("\n", "");
            }
            else if (columnName == "completedontime")
            {
                // Completed on time: an IsFixed status and resolution not overdue, with null
                // counting as not overdue.
                var filter = string.Format("{0}{1}%26%26Status.IsFixed%26%26(!ResolutionOverdue.HasValue||!ResolutionOverdue.Value)&tb_serviceid=0",
                    service,
                    !string.IsNullOrEmpty(_linqStringIntrval) ? "%26%26" + _linqStringIntrval : "");

                filter = filter.Replace("&&", "%26%26");

                var flt2 = _taskFilter.SerializeFilterColumns("manual");

                if (!string.IsNullOrEmpty(flt2))
                {
                    flt2 = flt2.Replace("&&", "%26%26");
                    qd = _taskFilter.Serialize("manual").Replace(" ", "") + flt2.Substring(0, flt2.Length - 1) + "%26%26" + filter;
                }
                else
                {
                    qd = _taskFilter.Serialize().Replace(" ", "") + "fltmanual=" + filter;
                }

                var link = string.Format("task/report?reset=true&{0}", qd);
                return string.Format("{0}/redirect.htm?page={1} {2}", user.GetServiceDeskPath().TrimEnd('/'), FormatHelper.ConvertLinkForExcel(link), valObj).Replace("\r", "").Replace("\n", "");
            }
            else if (columnName == "completedtotal")
            {
                // Completed total: any IsFixed status.
                var filter = string.Format("{0}{1}%26%26Status.IsFixed&tb_serviceid=0",
                    service,
                    !string.IsNullOrEmpty(_linqStringIntrval) ? "%26%26" + _linqStringIntrval : "");

                filter = filter.Replace("&&", "%26%26");

                var flt2 = _taskFilter.SerializeFilterColumns("manual");

                if (!string.IsNullOrEmpty(flt2))
                {
                    flt2 = flt2.Replace("&&", "%26%26");
                    qd = _taskFilter.Serialize("manual").Replace(" ", "") + flt2.Substring(0, flt2.Length - 1).Replace("&&", "%26%26") + "%26%26" + filter;
                }
                else
                {
                    qd = _taskFilter.Serialize().Replace(" ", "") + "fltmanual=" + filter;
                }

                var link = string.Format("task/report?reset=true&{0}", qd);
                return string.Format("{0}/redirect.htm?page={1} {2}", user.GetServiceDeskPath().TrimEnd('/'), FormatHelper.ConvertLinkForExcel(link), valObj).Replace("\r", "").Replace("\n", "");
            }
            else if (columnName == "Status-1")
            {
                // All tasks of the row's services within the interval, with no status condition.
                var filter = string.Format("{0}{1}&tb_serviceid=0",
                    service,
                    !string.IsNullOrEmpty(_linqStringIntrval) ? "%26%26" + _linqStringIntrval : "");

                filter = filter.Replace("&&", "%26%26");

                var flt2 = _taskFilter.SerializeFilterColumns("manual");

                if (!string.IsNullOrEmpty(flt2))
                {
                    flt2 = flt2.Replace("&&", "%26%26");
                    qd = _taskFilter.Serialize("manual").Replace(" ", "") + flt2.Substring(0, flt2.Length - 1) + "%26%26" + filter;
                }
                else
                {
                    qd = _taskFilter.Serialize().Replace(" ", "") + "fltmanual=" + filter;
                }

                var link = string.Format("task/report?reset=true&{0}", qd);
                return string.Format("{0}/redirect.htm?page={1} {2}", user.GetServiceDeskPath().TrimEnd('/'), FormatHelper.ConvertLinkForExcel(link), valObj).Replace("\r", "").Replace("\n", "");
            }
            else if (columnName == "inprogressoverdue")
            {
                // Open and overdue: the status is neither final, fixed nor initial, and the
                // resolution is overdue. The condition is written already encoded.
                var filter = string.Format("{0}{1}%26%26(!Status.IsFinal%26%26!Status.IsFixed%26%26!Status.IsInitial)%26%26(ResolutionOverdue.HasValue%26%26ResolutionOverdue.Value)&tb_serviceid=0",
                    service,
                    !string.IsNullOrEmpty(_linqStringIntrval) ? "%26%26" + _linqStringIntrval : "");

                var flt2 = _taskFilter.SerializeFilterColumns("manual");

                if (!string.IsNullOrEmpty(flt2))
                {
                    flt2 = flt2.Replace("&&", "%26%26");
                    qd = _taskFilter.Serialize("manual").Replace(" ", "") + flt2.Substring(0, flt2.Length - 1) + "%26%26" + filter;
                }
                else
                {
                    qd = _taskFilter.Serialize().Replace(" ", "") + "fltmanual=" + filter;
                }

                var link = string.Format("task/report?reset=true&{0}", qd);
                return string.Format("{0}/redirect.htm?page={1} {2}", user.GetServiceDeskPath().TrimEnd('/'), FormatHelper.ConvertLinkForExcel(link), valObj).Replace("\r", "").Replace("\n", "");
            }

            return null;
        }

        /// <summary>
        /// Turns decimal hours into "HH:MM", flooring the minutes. For example, 2.75 gives "02:45",
        /// 1.999 gives "01:59", and 125.5 gives "125:30", because the format only pads to two
        /// digits. time must hold a value, since null throws at time.Value.
        /// </summary>
        protected string GetTimeFormat(decimal? time)
        {
            decimal d = Math.Floor(time.Value);

            decimal m = (time.Value - d) * (decimal)60.0;

            int h = (int)Math.Floor(d);

            int mins = (int)Math.Floor(m);

            return string.Format("{0:00}:{1:00}", h, mins);
        }
    }
}

/*
 * Builds a report with one row per user who executed tasks. Each row counts that user's tasks by
 * status and by overdue flag, and adds hours, budget, average evaluation and completion ratios; in
 * HTML every count links to a detail list, and in Excel it becomes a hyperlink to the task report
 * page. CreateFilterConditions builds the task filter and GetViewModel initialises it from the
 * table state. GetQuery then applies it, along with rights and the date interval, to produce the
 * task query and the user query. ConvertQueryToResult attaches a per-user task query to each row,
 * and FillDataTable computes every cell and the totals while streaming progress through
 * OnProgressing. The private fields carry state from one step to the next, so GetQuery must run
 * before ConvertQueryToResult, FillDataTable and the link builders read them.
 */
#region

using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Common.Table;
using AlraNix.Domain.Filters;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.ReportModels;
using AlraNix.Domain.ViewModels;
using AlraNix.Domain.ViewModels.Table;
using AlraNix.Security;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;
using Task = AlraNix.Domain.Models.Task;

#endregion

namespace AlraNix.Domain.Services
{
    /// <summary>
    /// Report over User entities with ExecutorReportParam parameters. The actual filtering is done
    /// on tasks; users are then selected from the executors of the filtered tasks.
    /// </summary>
    public class ExecutorReportService : BaseReportService<User, ExecutorReportParam>
    {
        #region Fields
        
        /// <summary>
        /// Supplies the task filter definition and the rights-based task restriction used in
        /// GetQuery.
        /// </summary>
        private readonly ITaskService _taskService;
        /// <summary>
        /// Created in CreateFilterConditions and loaded from table state in GetViewModel. It is
        /// applied to tasks in GetQuery and read again by FillDataTable and by every Excel link
        /// builder.
        /// </summary>
        private Filter<Task> _taskFilter;
        /// <summary>
        /// Filtered task query built in GetQuery. Each report row narrows it to tasks of one user
        /// in ConvertQueryToResult.
        /// </summary>
        private IQueryable<Task> _tasks;
        /// <summary>
        /// Holds the user query, set in GetQuery and replaced by the ordered query in Order.
        /// </summary>
        private IQueryable<User> _users;
        /// <summary>
        /// Read from the Settings table in GetQuery. When true, a user who logged expenses on a
        /// task counts as its executor, both in the row selection and in the link filters.
        /// </summary>
        private bool _useExecutorsFromExpenses;
        /// <summary>
        /// Date interval as dynamic LINQ text, with quotes written as &amp;quot; and &amp;&amp;
        /// written as %26%26. It is appended to every Excel link filter and stays empty when
        /// GetQuery did not apply an interval.
        /// </summary>
        private string _linqStringIntrval = "";

        #endregion

        #region Constructors
        
        /// <summary>
        /// Receives the Excel service for the base report and the task service used for filtering.
        /// </summary>
        public ExecutorReportService(
            INewExcelService excelService,
            ITaskService taskService) : base(excelService)
        {
            _taskService = taskService;
        }

        #endregion

        #region Properties
        
        /// <summary>
        /// Download name used when the report is exported to Excel.
        /// </summary>
        public override string ExcelFileName => "executorReport.xlsx";

        #endregion

        #region Methods
        
        /// <summary>
        /// Appends one column per status with Id "Status{statusId}", then the fixed metric columns.
        /// These ids are the keys FillDataTable switches on, so renaming an id changes which
        /// calculation fills that column. An unmatched id falls into the default branch, which
        /// looks for a status with that number.
        /// </summary>
        protected override void AddCustomColumns(AlraNixDataContext dc, TableState tableState)
        {
            base.AddCustomColumns(dc, tableState);

            var columns = tableState.Columns;

            // Excel headers carry the plain status name, and the "linkid" type marks the cell as
            // holding a hyperlink built in FillDataTable.
            if (_isExcel)
            {
                // Statuses are listed in whatever order the database returns them; the status ids
                // inside the column ids still keep cells and statuses matched.
                foreach (var status in dc.Status.ToList())
                {
                    columns.Add(new()
                    {
                        Id = $"Status{status.Id}",
                        Title = status.Name,
                        SortAlias = null,
                        Width = 3,
                        CountTotal = true,
                        Format = "",
                        CssClass = "numeric2",
                        ExcelDataType = "linkid",
                        ExcelWidth = 60,
                        HeaderClass = "task-status-img",
                    });
                }
            }
            else
            {
                // HTML headers show the status icon from img/statuses, with the full localized
                // title as tooltip. The title text ends with an &quot; entity and a period.
                foreach (var status in dc.Status.ToList())
                {
                    columns.Add(new()
                    {
                        Id = $"Status{status.Id}",
                        Title = ResourceHelper.GeneralResource("Reports.NumberOfRequestsInStatus") + status.Name + "&quot;.",
                        ShortTitle = $"<img src='{"img/statuses/" + status.Image16}' title='{ResourceHelper.GeneralResource("Reports.NumberOfRequestsInStatus") + status.Name + "&quot;."}' />",
                        SortAlias = null,
                        Width = 1,
                        CountTotal = true,
                        Format = "",
                        CssClass = "numeric2",
                        HeaderClass = "task-status-img",
                    });
                }
            }


            // Total task count per user. The "Status-1" id has its own case in FillDataTable, so
            // the default status branch never parses it.
            columns.Add(new()
                        {
                            Id = "Status-1",
                            Title = ResourceHelper.GeneralResource("Reports.TotalBig"),
                            SortAlias = null,
                            Width = 2,
                            CountTotal = true,
                            Format = "",
                            CssClass = "numeric2",
                            ExcelDataType = "linkid",
                            ExcelWidth = 50
                        });
            // Count of tasks whose ReactionOverdue flag is true; the short title appears in the
            // compact header.
            columns.Add(new()
                        {
                            Id = "reactionoverdue",
                            Title = ResourceHelper.GeneralResource("Reports.TimeExpired"),
                            ShortTitle = ResourceHelper.GeneralResource("Reports.Reaction"),
                            SortAlias = null,
                            Width = 2,
                            CountTotal = true,
                            Format = "",
                            CssClass = "numeric2",
                            ExcelDataType = "linkid",
                            ExcelWidth = 80
                        });
            // A ratio, so CountTotal is false; CalculateTotal sums only columns with CountTotal
            // set.
            columns.Add(new()
                        {
                            Id = "reactionintimepercent",
                            Title = ResourceHelper.GeneralResource("Reports.ReactionInTimePercent"),
                            ShortTitle = ResourceHelper.GeneralResource("Reports.ReactionInTimePercent"),
                            SortAlias = null,
                            Width = 2,
                            CountTotal = false,
                            Format = "",
                            CssClass = "numeric2",
                            ExcelDataType = "linkid",
                            ExcelWidth = 80
                        });
            // Count of tasks whose ResolutionOverdue flag is true.
            columns.Add(new()
                        {
                            Id = "resolutionoverdue",
                            Title = ResourceHelper.GeneralResource("Reports.DeadlineExpired"),
                            ShortTitle = ResourceHelper.GeneralResource("Reports.Execution"),
                            SortAlias = null,
                            Width = 2,
                            CountTotal = true,
                            Format = "",
                            CssClass = "numeric2",
                            ExcelDataType = "linkid",
                            ExcelWidth = 80
                        });
            // Cells hold "HH:mm" text from GetTimeFormat, not a number, so no Excel data type is
            // set.
            columns.Add(new()
                        {
                            Id = "hours",
                            Title = ResourceHelper.GeneralResource("Reports.Hours"),
                            SortAlias = null,
                            Width = 2,
                            CountTotal = true,
                            Format = "",
                            CssClass = "numeric2",
                            ExcelDataType = "",
                            ExcelWidth = 50
                        });
            // Cells hold the budget as a plain decimal string, so Excel treats it as numeric.
            columns.Add(new()
                        {
                            Id = "money",
                            Title = ResourceHelper.GeneralResource("Reports.Budget"),
                            SortAlias = null,
                            Width = 2,
                            CountTotal = true,
                            Format = "",
                            CssClass = "numeric2",
                            ExcelDataType = "numeric",
                            ExcelWidth = 50
                        });
            // Although CountTotal is true, FillDataTable keeps a running mean of the row averages
            // for this column rather than a sum.
            columns.Add(new()
                        {
                            Id = "averageevaluation",
                            Title = ResourceHelper.GeneralResource("Reports.AverageEvaluation"),
                            SortAlias = null,
                            Width = 2,
                            CountTotal = true,
                            Format = "",
                            CssClass = "numeric2",
                            ExcelDataType = "numeric",
                            ExcelWidth = 50
                        });
            // Fixed-status tasks not overdue on resolution; computed together with the other
            // quality columns.
            columns.Add(new()
                        {
                            Id = "completedontime",
                            Title = ResourceHelper.GeneralResource("Reports.CompletedOnTime"),
                            SortAlias = null,
                            Width = 2,
                            CountTotal = true,
                            Format = "",
                            CssClass = "numeric2",
                            ExcelDataType = "linkid",
                            ExcelWidth = 50
                        });
            // Percentage of completed tasks that were on time; not summed.
            columns.Add(new()
                        {
                            Id = "completedontimepercent",
                            Title = ResourceHelper.GeneralResource("Reports.CompletedOnTimePercent"),
                            SortAlias = null,
                            Width = 2,
                            CountTotal = false,
                            Format = "",
                            CssClass = "numeric2",
                            ExcelDataType = "linkid",
                            ExcelWidth = 50
                        });
            // Tasks in a fixed status, optionally narrowed by the ResolutionDateFact period
            // filter.
            columns.Add(new()
                        {
                            Id = "completedtotal",
                            Title = ResourceHelper.GeneralResource("Reports.CompletedTotal"),
                            SortAlias = null,
                            Width = 2,
                            CountTotal = true,
                            Format = "",
                            CssClass = "numeric2",
                            ExcelDataType = "linkid",
                            ExcelWidth = 50
                        });
            // Overdue tasks still in a status that is neither initial, fixed nor final.
            columns.Add(new()
                        {
                            Id = "inprogressoverdue",
                            Title = ResourceHelper.GeneralResource("Reports.InProgressOverdue"),
                            SortAlias = null,
                            Width = 2,
                            CountTotal = true,
                            Format = "",
                            CssClass = "numeric2",
                            ExcelDataType = "linkid",
                            ExcelWidth = 50
                        });
            // On-time completions divided by completed plus in-progress overdue, shown as a
            // percentage.
            columns.Add(new()
                        {
                            Id = "servicequality",
                            Title = ResourceHelper.GeneralResource("Reports.ServiceQuality"),
                            SortAlias = null,
                            Width = 2,
                            CountTotal = false,
                            Format = "",
                            CssClass = "numeric2",
                            ExcelDataType = "",
                            ExcelWidth = 50
                        });

            // Text produced by FormatHelper.MinutesToHoursMinutes; CalculateTotal converts it back
            // to minutes before summing.
            columns.Add(new()
                        {
                            Id = "averagecompletetime",
                            Title = ResourceHelper.GeneralResource("Reports.AverageCompleteTime"),
                            SortAlias = null,
                            Width = 2,
                            CountTotal = false,
                            Format = "",
                            CssClass = "numeric2",
                            ExcelDataType = "",
                            ExcelWidth = 50
                        });
        }

        /// <summary>
        /// Delegates to the base. The report's own filtering is applied to tasks inside GetQuery,
        /// not to the user query here.
        /// </summary>
        protected override IQueryable<User> Filter(AlraNixDataContext dc, ReportViewModel<ExecutorReportParam> vm, IQueryable<User> query)
        {
            return base.Filter(dc, vm, query);
        }

        /// <summary>
        /// Builds the task query in order: the user's filter conditions, then rights, then the
        /// created-or-closed interval. It then selects the users who executed those tasks (and,
        /// when enabled, those who logged expenses on them), narrowed by any active executor
        /// condition.
        /// </summary>
        protected override IQueryable<User> GetQuery(AlraNixDataContext dc, ReportViewModel<ExecutorReportParam> vm, IAlraNixPrincipal principal)
        {
            var users = dc.Users.AsQueryable();

            var identity = principal.Identity;

            // Both key and value are compared case-insensitively; any value other than "true"
            // leaves expense users out.
            _useExecutorsFromExpenses = dc.Settings.Any(s => s.Key.ToLower() == "UseExecutorsFromExpensesInReport".ToLower() && s.Value.ToLower() == "true");

            // Starts from all tasks on every call, so a previous run's filtering is never carried
            // over.
            _tasks = dc.Tasks.AsQueryable();

            // A failing filter is reported through the progress callback with its message and then
            // rethrown, so the caller still sees the exception.
            try
            {
                if (_taskFilter != null)
                {
                    _tasks = _taskFilter.ApplyFilter(_tasks);
                }
            }
            catch (Exception ex)
            {
                OnProgressing(null, null, null, false, false, false, ex.Message, null, ex).GetAwaiter().GetResult();
                throw;
            }

            // Users in this role see only the tasks the task service allows their identity to
            // browse.
            if (principal.IsInRole("browsedatawithrightsinreports"))
            {
                _tasks = _taskService.FilterTasksByUser(dc, _tasks, identity as IAlraNixIdentity, 0, false, null);
            }

            // Spans all current intervals, from the earliest Min to the latest Max. For example,
            // March and May give 1 March to 31 May, and April is included too.
            Interval<DateTime> interval = new(vm.Param.GetCurrentIntervals().Min(s => s.Min),
                                                vm.Param.GetCurrentIntervals().Max(s => s.Max));

            // The interval is applied when no saved state is selected (StateId 0 or null), or when
            // the saved state's "tb_startdate" entry parses as a date.
            if (vm.TableData.TableState.StateId.GetValueOrDefault() == 0 || DateTime.TryParse(vm.TableData.TableState.State["tb_startdate"], out _))
            {
                // The bounds are entered in the user's time zone and converted to the server's
                // local zone before they are compared with task dates. Zone ids are compared
                // case-insensitively, and the conversion is skipped when they match.
                var timezone = (principal.Identity as IAlraNixIdentity).GetTimeZoneInfo();
                if (timezone != null && timezone.Id.ToLower() != TimeZoneInfo.Local.Id.ToLower())
                {
                    var localMin = FormatHelper.ConvertToTimeZone(interval.Min, timezone.Id, TimeZoneInfo.Local.Id);
                    var localMax = FormatHelper.ConvertToTimeZone(interval.Max, timezone.Id, TimeZoneInfo.Local.Id);

                    interval = new(localMin, localMax);
                }

                // A task stays in the set when either its Created or its Closed date lies within
                // the interval, bounds included.
                _tasks = _tasks.Where(t => t.Created >= interval.Min && t.Created <= interval.Max ||
                                          (t.Closed != null && t.Closed.Value >= interval.Min && t.Closed.Value <= interval.Max));
                // Same condition as text for the Excel links. Min is written as a date only, which
                // means midnight, and Max with its time of day.
                _linqStringIntrval = $"(Created>=&quot;{interval.Min:yyyy-MM-dd}&quot;%26%26Created<=&quot;{interval.Max:yyyy-MM-dd HH:mm:ss}&quot;||Closed!=null%26%26Closed.Value>=&quot;{interval.Min:yyyy-MM-dd}&quot;%26%26Closed.Value<=&quot;{interval.Max:yyyy-MM-dd HH:mm:ss}&quot;)";
            }

            // Executor ids of all filtered tasks. This is still an untranslated query that will be
            // nested into the user query.
            var userIds = _tasks.SelectMany(t => t.TaskExecutors.Select(te => te.UserId));

            if (_useExecutorsFromExpenses)
            {
                // Union also removes duplicates; the Distinct below covers the case where expense
                // users are off.
                userIds = userIds.Union(_tasks.SelectMany(t => t.TaskExpenses.Select(te => te.UserId)));
            }
            
            if (_taskFilter != null)
            {
                // An active executor condition narrows the report to the users it selects. When
                // that condition yields a null or empty id list, the users stay unrestricted.
                if (_taskFilter.Conditions.OfType<TaskExecutorFilterCondition>().Any(s => s.Active))
                {
                    // More than one active UserId condition of this type makes SingleOrDefault
                    // throw.
                    var condition = _taskFilter.Conditions.SingleOrDefault(c => c.Column == "UserId" && c.Active && (c as TaskExecutorFilterCondition) is not null) as TaskExecutorFilterCondition;
                    if (condition is not null)
                    {
                        // Blocks on the asynchronous id lookup because this override is
                        // synchronous.
                        var ids = condition.GetUserIds(dc, principal.Identity as IAlraNixIdentity).GetAwaiter().GetResult();
                        if (ids is not null && ids.Count > 0)
                        {
                            userIds = userIds.Where(s => ids.Contains(s));
                        }
                    }
                }
            }

            userIds = userIds.Distinct();
            
            // The users are filtered by a subquery over the task ids, so no data is loaded until
            // the caller enumerates the query.
            users = users.Where(s => userIds.Contains(s.Id));
            
            _users = users;

            return users;
        }

        /// <summary>
        /// Keeps _users in step with the ordered query the base produces.
        /// </summary>
        protected override IQueryable<User> Order(IQueryable<User> query, TableState tableState)
        {
            _users = query;
            return base.Order(query, tableState);
        }

        /// <summary>
        /// Materialises just Id and Name for each user, then attaches a deferred query of that
        /// user's tasks for FillDataTable to run.
        /// </summary>
        public override async System.Threading.Tasks.Task<IQueryable> ConvertQueryToResult(AlraNixDataContext dc, ReportViewModel<ExecutorReportParam> vm, IQueryable<User> query, IAlraNixPrincipal principal)
        {
            var entities = await query.Select(s => new ExecutorReportViewModel() { Id = s.Id, Name = s.Name })
                                      .ToListAsync();

            foreach (var entity in entities)
            {
                // The foreach variable is a fresh variable on each iteration, so each lambda
                // captures its own row's Id. With expense users on, a task counts when the user is
                // either an executor or logged an expense on it, matching the selection made in
                // GetQuery.
                entity.Tasks = _useExecutorsFromExpenses ? _tasks.Where(t => t.TaskExpenses.Any(te => entity.Id == te.UserId) 
                                                                          || t.TaskExecutors.Any(te => entity.Id == te.UserId))
                                                                 : _tasks.Where(t => t.TaskExecutors.Any(te => entity.Id == te.UserId));
            }

            // The in-memory list is wrapped as IQueryable to fit the base contract; enumerating it
            // issues no further database query.
            return entities.AsQueryable();
        }

        /// <summary>
        /// Lets the base build the model, then exposes the task filter on the parameters and loads
        /// its conditions from the table state.
        /// </summary>
        public override ReportViewModel<ExecutorReportParam> GetViewModel(AlraNixDataContext dc, TableState tableState, IEnumerable<SavedState> savedStates, IAlraNixPrincipal principal, bool isExcel = false)
        {
            var vm = base.GetViewModel(dc, tableState, savedStates, principal, isExcel);

            vm.Param.TaskFilter = _taskFilter;

            // Needs _taskFilter to have been created by CreateFilterConditions before this call
            // reaches it.
            _taskFilter.Init(tableState.State);
            
            return vm;
        }

        /// <summary>
        /// Loads task types with their fields in SortOrder and passes them to the task service,
        /// which builds the task filter kept in _taskFilter. The returned user filter has no
        /// conditions, so every visible filter condition belongs to the task filter.
        /// </summary>
        public override Filter<User> CreateFilterConditions(AlraNixDataContext dc, bool render, IAlraNixPrincipal principal)
        {
            var taskTypes = dc.TaskTypes.AsQueryable().OrderBy(s => s.SortOrder).Select(t => new TaskTypeView
            {
                Id = t.Id,
                NameXml = t.NameXml,
                TaskTypeFields = t.TaskTypeFields.Select(ttf => new TaskTypeFieldView()
                {
                    Id = ttf.Id,
                    FieldType = (FieldType)ttf.FieldTypeId,
                    NameXml = ttf.NameXml,
                    ShowAdditionalFields = ttf.ShowAdditionalFields
                })
            }).ToList();

            // No task is passed as the second argument.
            _taskFilter = _taskService.GetTaskFilter(dc, null, taskTypes, principal);

            var model = new Filter<Task>();
            
            var userFilter = new Filter<User>();

            return userFilter;
        }

        /// <summary>
        /// Fills one DataTable row per user by computing each visible cell from that user's tasks.
        /// It also accumulates totals per column id and, outside Excel export, streams each cell
        /// and the total row through OnProgressing. An exception is stored on the view model and
        /// reported instead of being thrown.
        /// </summary>
        protected override async System.Threading.Tasks.Task FillDataTable(AlraNixDataContext dc, ReportViewModel<ExecutorReportParam> vm, IAlraNixPrincipal principal, IQueryable query)
        {
            var identity = (IAlraNixIdentity)principal.Identity;
            // The current user supplies the service desk path at the start of every Excel
            // hyperlink.
            var user = await dc.Users.FirstOrDefaultAsync(u => u.Id == identity.Id);

            // A FormatRow set on this instance takes precedence over the table data service's
            // default.
            var FormatRow = this.FormatRow ?? _tableDataService.FormatRow;

            var state = vm.TableData.TableState;

            // Rows are appended to an existing table when the model already has one.
            var dt = vm.TableData.Data ?? new();
            vm.TableData.Data = dt;

            var availableColumns = state.VisibleColumns;

            var systemColumns = state.SystemColumns;

            var primaryKeys = state.PrimaryKey;

            // Totals keyed by column id. Count columns are summed across rows; averageevaluation
            // is overwritten with the running mean.
            var total = new Dictionary<string, decimal>();
            // Sum and count of row averages. For example, rows averaging 4.67 and 3 give a total
            // of 3.835.
            decimal evaluationSum = 0;
            int evaluationCount = 0;

            try
            {
                if (query is not null)
                {
                    var propertyNames = query.ElementType.GetProperties();
                    // Maps evaluation id to its numeric score, loaded once for the whole table.
                    var Evalutions = await dc.Evaluations.ToDictionaryAsync(x => x.Id, (x) => (decimal)x.Number);
                    // Loaded once so the IsFixed, IsFinal and IsInitial checks below run in
                    // memory.
                    var Statuses = await dc.Status.OrderBy(s => s.SortOrder).ToListAsync();

                    foreach (var item in query)
                    {
                        var entity = item as ExecutorReportViewModel;

                        // The condition and the "RealCount" values are reset per row. A null count
                        // means "not computed yet", so several quality columns in the same row
                        // share one computation.
                        TaskPeriodDateFilterCondition condition = null;

                        int? completedontimeRealCount = null;
                        var completedontimeIds = new List<int>();
                        int? completedtotalRealCount = null;
                        var completedtotalIds = new List<int>();
                        int? inprogressoverdueRealCount = null;

                        var newRow = dt.NewRow();
                        var nameValues = FormatRow(entity, state, _isExcel);

                        int columnIdx = 0;

                        // Runs the row's task query once, fetching just the fields the metrics
                        // use. Every in-memory count below works on this list.
                        var tasks = await entity.Tasks.Select(s => new {
                            s.Id,
                            s.Hours,
                            s.ReactionOverdue,
                            s.ResolutionOverdue,
                            s.EvaluationId,
                            s.StatusId,
                            s.Created,
                            s.ResolutionDateFact
                        }).ToListAsync();

                        // Cells are written in the order of the formatted keys, with columnIdx
                        // advancing once per key.
                        foreach (string key in nameValues.Keys)
                        {
                            string excelLink = null;

                            var column = availableColumns.FirstOrDefault(p => p.Id == key) ?? systemColumns.FirstOrDefault(p => p.Id == key);

                            // Renders the formatted template against the row entity; metric keys
                            // replace this text with their own value.
                            var val = LINQHelper.ParseFormat(nameValues[key], entity, propertyNames);
                            // For HTML output, line breaks become <br/> and &nbsp; entities are
                            // removed in columns marked IsReplaceHtml.
                            if (column is not null && column.IsReplaceHtml && !_isExcel)
                            {
                                val = val.Replace("\n", "<br/>").Replace("&nbsp;", "");
                            }

                            object value = val;
                            // Ids of the tasks behind this cell. When the list is non-empty, the
                            // value is turned into a link further down.
                            List<int> ids = new();

                            switch (key)
                            {
                                // Every task in the row counts. A zero count becomes null so the
                                // cell shows blank, while the total still adds 0.
                                case "Status-1":
                                    ids = tasks.Select(s => s.Id).ToList();

                                    value = ids.Count > 0 ? ids.Count : (int?)null;

                                    total[key] = total.GetValueOrDefault(key, default) + ids.Count;
                                    break;
                                case "reactionoverdue":
                                    {
                                        // Counts tasks whose ReactionOverdue is true; a null flag
                                        // is not counted.
                                        ids = tasks.Where(x => x.ReactionOverdue == true).Select(s => s.Id).ToList();

                                        value = ids.Count > 0 ? ids.Count : (int?)null;

                                        total[key] = total.GetValueOrDefault(key, default) + ids.Count;

                                        if (_isExcel)
                                        {
                                            // Builds the Excel hyperlink here; the fallback
                                            // builder further down is then skipped because
                                            // excelLink is already set.
                                            excelLink = ExcelLinkFromOverdueTasks(key, value, entity, user);
                                        }
                                    }
                                    break;
                                case "resolutionoverdue":
                                    {
                                        // Same pattern as reactionoverdue, using the
                                        // ResolutionOverdue flag.
                                        ids = tasks.Where(x => x.ResolutionOverdue == true).Select(s => s.Id).ToList();

                                        value = ids.Count > 0 ? ids.Count : (int?)null;

                                        total[key] = total.GetValueOrDefault(key, default) + ids.Count;

                                        if (_isExcel)
                                        {
                                            excelLink = ExcelLinkFromOverdueTasks(key, value, entity, user);
                                        }
                                    }
                                    break;
                                // Average score of the row's evaluated tasks. For example, scores
                                // 4, 5 and 5 give 4.67.
                                case "averageevaluation":
                                    var avgEvaluation = (decimal?)0;

                                    ids = tasks.Where(x => x.EvaluationId.HasValue).Select(s => s.Id).ToList();

                                    if (ids.Count > 0)
                                    {
                                        avgEvaluation = tasks.Where(x => x.EvaluationId.HasValue).Average(x => Evalutions[x.EvaluationId.Value]);
                                    }

                                    // A zero average (no evaluated tasks) shows blank and is left
                                    // out of the running total mean.
                                    value = avgEvaluation > 0 ? Math.Round(avgEvaluation.Value, 2) : (decimal?)null;

                                    if (value is not null)
                                    {
                                        evaluationSum += Math.Round(avgEvaluation.Value, 2);
                                        evaluationCount++;
                                        total[key] = evaluationSum / evaluationCount;
                                    }
                                    break;
                                case "hours":
                                    // Hours come from expense minutes, and which expenses count
                                    // depends on the active task filter conditions: a manual
                                    // expense filter, then an expenses-date filter, then all
                                    // expenses.
                                    var manuelTaskFilter = _taskFilter.Conditions.SingleOrDefault(c => c.Column == "manual" && c.Active) as ReportsManualFilter<Task>;
                                    var expensesDateFilter = _taskFilter.Conditions.SingleOrDefault(c => c.Column == "expensesdate" && c.Active) as TaskExpensesDateFilterCondition;

                                    decimal? spentTime = null;

                                    // A manual filter on expenses has its "TaskExpenses.Any("
                                    // wrapper and final ")" stripped, leaving a predicate over a
                                    // single expense. For example, "TaskExpenses.Any(Minutes>30)"
                                    // becomes "Minutes>30", which is applied with dynamic LINQ.
                                    if (manuelTaskFilter is { IsExpanses: true })
                                    {
                                        var ids1 = tasks.Select(s => s.Id).ToList();

                                        var filterValue = manuelTaskFilter.GetValue().Replace("TaskExpenses.Any(", "");
                                        if (filterValue[^1] == ')')
                                        {
                                            filterValue = filterValue.Substring(0, filterValue.Length - 1);
                                        }

                                        // Sums the user's own expenses on the row's tasks in
                                        // hours. For example, 90 minutes gives 1.5.
                                        spentTime = await dc.TaskExpenses.Where(x => ids1.Contains(x.TaskId) && x.UserId == entity.Id)
                                                                         .Where(filterValue)
                                                                         .SumAsync(e => (decimal?)e.Minutes / (decimal?)60);
                                    }
                                    else if (expensesDateFilter is not null)
                                    {
                                        var ids1 = tasks.Select(s => s.Id).ToList();
                                        
                                        // Lets the date condition narrow the expenses, then keeps
                                        // the row user's entries.
                                        spentTime = await expensesDateFilter.FilterExpenses(dc.TaskExpenses.Where(x => ids1.Contains(x.TaskId)))
                                                                            .Where(x => x.UserId == entity.Id)
                                                                            .SumAsync(e => (decimal?)e.Minutes / (decimal?)60);
                                    }
                                    else
                                    {
                                        // Without expense filters, just tasks whose Hours is
                                        // non-null contribute.
                                        var ids1 = tasks.Where(s => s.Hours is not null).Select(s => s.Id).ToList();

                                        spentTime = await dc.TaskExpenses.Where(x => ids1.Contains(x.TaskId) && x.UserId == entity.Id)
                                                                         .SumAsync(x => (decimal?)x.Minutes / (decimal?)60);
                                    }

                                    // The total accumulates raw decimal hours; formatting happens
                                    // when the total row is emitted.
                                    total[key] = total.GetValueOrDefault(key, default) + spentTime.GetValueOrDefault();

                                    var timeFormat = GetTimeFormat(spentTime);

                                    // Positive hours are shown as "HH:mm", and anything else as
                                    // "0".
                                    value = spentTime > 0 ? timeFormat : "0";
                                    break;
                                case "money":
                                    // Same three expense paths as hours, but each expense is
                                    // weighted by its rate.
                                    manuelTaskFilter = _taskFilter.Conditions.SingleOrDefault(c => c.Column == "manual" && c.Active) as ReportsManualFilter<Task>;
                                    expensesDateFilter = _taskFilter.Conditions.SingleOrDefault(c => c.Column == "expensesdate" && c.Active) as TaskExpensesDateFilterCondition;

                                    decimal? budget = null;

                                    if (manuelTaskFilter is { IsExpanses: true })
                                    {
                                        var ids1 = tasks.Select(s => s.Id).ToList();

                                        var filterValue = manuelTaskFilter.GetValue().Replace("TaskExpenses.Any(", "");
                                        if (filterValue[^1] == ')')
                                        {
                                            // Drops the trailing ")" left over from the
                                            // TaskExpenses.Any( wrapper.
                                            filterValue = filterValue[..^1];
                                        }

                                        budget = await dc.TaskExpenses.Where(x => ids1.Contains(x.TaskId) && x.UserId == entity.Id)
                                                                      .Where(filterValue)
                                                                      .SumAsync(e => (decimal?)e.Minutes * e.Rate / (decimal?)60);
                                    }
                                    else if (expensesDateFilter is not null)
                                    {
                                        var ids1 = tasks.Select(s => s.Id).ToList();

                                        budget = await expensesDateFilter.FilterExpenses(dc.TaskExpenses.Where(x => ids1.Contains(x.TaskId)))
                                                                         .Where(x => x.UserId == entity.Id)
                                                                         .SumAsync(e => (decimal?)e.Minutes * e.Rate / (decimal?)60);
                                    }
                                    else
                                    {
                                        var ids1 = tasks.Where(s => s.Hours is not null).Select(s => s.Id).ToList();

                                        budget = await dc.TaskExpenses.Where(x => ids1.Contains(x.TaskId) && x.UserId == entity.Id)
                                                                      .SumAsync(x => (decimal?)x.Minutes * x.Rate / (decimal?)60);
                                    }

                                    total[key] = total.GetValueOrDefault(key, default) + budget.GetValueOrDefault();

                                    // The G29 format prints the decimal without trailing zeros, so
                                    // 30.00 becomes "30".
                                    value = budget > 0 ? budget.Value.ToString("G29") : "0";
                                    break;
                                // The quality columns share intermediate counts. Each key computes
                                // whatever its formulas need, subject to which columns exist in
                                // the DataTable.
                                case "completedontime":
                                case "inprogressoverdue":
                                case "completedtotal":
                                case "servicequality":
                                case "averagecompletetime":
                                case "completedontimepercent":
                                case "reactionintimepercent":

                                    // An active period condition on ResolutionDateFact narrows the
                                    // completed sets in the database via CustomFilter.
                                    condition = _taskFilter.Conditions.SingleOrDefault(c => c.GetType() == typeof(TaskPeriodDateFilterCondition)
                                                                                            && c.Column == "ResolutionDateFact"
                                                                                            && c.Active) as TaskPeriodDateFilterCondition;

                                    // On-time counts are computed when any column that depends on
                                    // them is present, and cached for the rest of the row.
                                    if (dt.Columns.Contains("completedontime") || dt.Columns.Contains("servicequality") || dt.Columns.Contains("reactionintimepercent") || dt.Columns.Contains("completedontimepercent"))
                                    {
                                        if (completedontimeRealCount is null)
                                        {
                                            // On time means in a fixed status with
                                            // ResolutionOverdue either null or false.
                                            completedontimeIds = tasks.Where(t => (!t.ResolutionOverdue.HasValue || !t.ResolutionOverdue.Value)
                                                                                  && Statuses.Any(s => s.Id == t.StatusId && s.IsFixed))
                                                                      .Select(s => s.Id).ToList();

                                            if (condition is not null)
                                            {
                                                // Re-queries those ids through the period condition,
                                                // so only completions inside the period remain.
                                                completedontimeIds = await condition.CustomFilter(dc.Tasks.Where(s => completedontimeIds.Contains(s.Id)))
                                                                                    .Select(s => s.Id)
                                                                                    .ToListAsync();
                                            }

                                            completedontimeRealCount = completedontimeIds.Count;
                                        }

                                        if (key == "completedontime")
                                        {
                                            ids = completedontimeIds;

                                            value = completedontimeRealCount > 0 ? completedontimeRealCount : null;

                                            total[key] = total.GetValueOrDefault(key, default) + ids.Count;
                                        }
                                    }

                                    if (dt.Columns.Contains("completedtotal") || dt.Columns.Contains("servicequality") || dt.Columns.Contains("reactionintimepercent") || dt.Columns.Contains("completedontimepercent"))
                                    {
                                        if (completedtotalRealCount is null)
                                        {
                                            // Completed means the task's status is marked IsFixed.
                                            completedtotalIds = tasks.Where(t => Statuses.Any(s => s.Id == t.StatusId && s.IsFixed))
                                                                     .Select(s => s.Id).ToList();

                                            if (condition is not null)
                                            {
                                                completedtotalIds = await condition.CustomFilter(dc.Tasks.Where(s => completedtotalIds.Contains(s.Id)))
                                                                                   .Select(s => s.Id)
                                                                                   .ToListAsync();
                                            }

                                            completedtotalRealCount = completedtotalIds.Count;
                                        }

                                        if (key == "completedtotal")
                                        {
                                            ids = completedtotalIds;

                                            total[key] = total.GetValueOrDefault(key, default) + ids.Count;

                                            value = completedtotalRealCount > 0 ? completedtotalRealCount : null;
                                        }
                                    }

                                    if (key == "completedontimepercent")
                                    {
                                        // On-time share of completed tasks. For example, 8 of 10
                                        // gives "80%"; with no completed tasks it gives "0%".
                                        var percent = completedtotalRealCount == 0 ? 0d : (double)completedontimeRealCount / (double)completedtotalRealCount;
                                        value = $"{Math.Round(percent * 100, 2)}%";
                                    }

                                    if (key == "reactionintimepercent")
                                    {
                                        // Completed tasks minus those that were late to react,
                                        // over all completed. For example, 10 completed with 2
                                        // late reactions gives "80%".
                                        var reactionoverdue = tasks.Count(t => completedtotalIds.Contains(t.Id) && t.ReactionOverdue == true);
                                        var percent = completedtotalRealCount == 0 ? 0d : ((double)completedtotalRealCount - reactionoverdue) / completedtotalRealCount.Value;
                                        value = $"{Math.Round(percent * 100, 2)}%";
                                    }

                                    if (dt.Columns.Contains("inprogressoverdue") || dt.Columns.Contains("servicequality"))
                                    {
                                        // In progress overdue means ResolutionOverdue is true and
                                        // the status is neither final, fixed nor initial. This
                                        // count is recomputed for each key rather than cached.
                                        var inprogressoverdueIds = tasks.Where(t => t.ResolutionOverdue.HasValue && t.ResolutionOverdue.Value
                                                                                    && Statuses.Any(s => s.Id == t.StatusId && !s.IsFinal && !s.IsFixed && !s.IsInitial))
                                                                        .Select(s => s.Id).ToList();
                                        inprogressoverdueRealCount = inprogressoverdueIds.Count;

                                        if (key == "inprogressoverdue")
                                        {
                                            ids = inprogressoverdueIds;

                                            value = inprogressoverdueRealCount > 0 ? inprogressoverdueRealCount : null;

                                            total[key] = total.GetValueOrDefault(key, default) + ids.Count;
                                        }
                                    }

                                    if (key == "servicequality")
                                    {
                                        // On-time completions over completed plus in-progress
                                        // overdue. For example, 8 / (10 + 2) gives "66.67%".
                                        var percent = completedtotalRealCount + inprogressoverdueRealCount == 0
                                            ? 0d
                                            : (double)((double?)completedontimeRealCount / ((double)completedtotalRealCount + (double)inprogressoverdueRealCount));
                                        value = $"{Math.Round(percent * 100, 2)}%";
                                    }

                                    // Measures working time from the task histories of the row's
                                    // tasks, narrowed by the period condition. The window runs
                                    // from the earliest Created to the latest ResolutionDateFact,
                                    // and a missing resolution date counts as DateTime's default.
                                    if (key == "averagecompletetime")
                                    {
                                        var taskIds = tasks.Select(s => s.Id).ToList();

                                        IQueryable<Task> completedTasks = dc.Tasks.Where(s => taskIds.Contains(s.Id));

                                        if (condition is not null)
                                        {
                                            completedTasks = condition.CustomFilter(completedTasks);
                                        }

                                        string log = string.Empty;

                                        var spentMinute = tasks.Any() ? TaskTimeHelper.GetResultTimeByTaskHistories(dc,
                                                                                        completedTasks,
                                                                                        new(tasks.Min(t => t.Created),
                                                                                            tasks.Max(t => t.ResolutionDateFact.GetValueOrDefault())),
                                                                                        true,
                                                                                        ref log)
                                                                      : 0;

                                        // Zero minutes leaves the cell blank.
                                        value = spentMinute > 0 ? FormatHelper.MinutesToHoursMinutes(spentMinute) : null;
                                    }
                                    break;
                                default:

                                    // Any other key is treated as a status column. For example,
                                    // "Status5" matches status 5; a key matching no status keeps
                                    // its formatted text and gets no ids.
                                    var statuses = Statuses.Where(s => key == "Status" + s.Id).Take(1);

                                    foreach (var status in statuses)
                                    {
                                        ids = tasks.Where(x => x.StatusId == status.Id).Select(s => s.Id).ToList();

                                        value = ids.Count > 0 ? ids.Count : null;

                                        total[key] = total.GetValueOrDefault(key, default) + ids.Count;

                                        if (_isExcel)
                                        {
                                            excelLink = ExcelLinkFromStatus(key, value, entity, user);
                                        }
                                    }

                                    break;
                            }

                            // Non-empty ids make the cell a link. Excel gets a hyperlink, falling
                            // back to the quality link builder and then to the bare value. HTML
                            // gets an anchor plus a hidden input with the comma-separated ids and
                            // the column id, which getReportDetalization reads on the page.
                            if (ids.Count > 0)
                            {
                                if (_isExcel && excelLink == null)
                                {
                                    excelLink = ExcelLinkFromQualitiesParamsTasks(key, value, entity, user);
                                }

                                var idsStr = string.Join(",", ids);

                                var finalValue = _isExcel ? excelLink ?? value
                                    : $"<a href=\"#\" onclick=\"getReportDetalization(this); return false;\">{value}</a>" +
                                    $"<input class=\"ids\" type=\"hidden\" value=\"{idsStr}\"{(column?.Id is { } ? $" i='{column.Id}'" : "")}>";
                                value = finalValue;
                            }
                            
                            // Each cell is stored as an ElvetixTableColumnData wrapper holding the
                            // computed value.
                            newRow[columnIdx] = new ElvetixTableColumnData
                            {
                                Value = value
                            };
                            columnIdx++;

                            if (!_isExcel)
                            {
                                // The row is not yet added, so Rows.Count + 1 is the number this
                                // row will take when the cell is streamed.
                                await OnProgressing(dt.Rows.Count + 1, columnIdx, value, false, false, false, null, null, null);
                            }
                        }

                        dt.Rows.Add(newRow);

                        // The row is stored first, so RowAdded sees it in the table.
                        await RowAdded(dc, vm, principal, entity, newRow);
                    }

                    // Totals are kept on the model even when the total row is not streamed.
                    vm.TableData.Total = total;

                    // The total row is streamed when the data fits on one page; its first cell is
                    // an empty bold label.
                    if (!_isExcel && vm.TableData.PageCount <= 1)
                    {
                        int columnIdx = 1;

                        await OnProgressing(vm.TableData.Data.Rows.Count + 1, columnIdx, "<strong></strong>", false, false, false, null, new { systemHTML = true }, null);
                        foreach (var availableColumn in availableColumns)
                        {
                            object fltrVal = vm.TableData.Total.ContainsKey(availableColumn.Id) ? vm.TableData.Total[availableColumn.Id] : null;
                            switch (availableColumn.Id)
                            {
                                case "hours":
                                    if (fltrVal is not null)
                                    {
                                        // Hours totals are turned from decimal hours into "HH:mm".
                                        fltrVal = GetTimeFormat(fltrVal as decimal?);
                                    }
                                    break;
                                case "money":
                                    if (fltrVal is not null)
                                    {
                                        var budget = fltrVal as decimal?;
                                        // Budget totals are rounded to two decimals and printed
                                        // without trailing zeros.
                                        fltrVal = Math.Round(budget ?? 0, 2).ToString("G29");
                                    }
                                    break;
                                default: break;
                            }

                            if (fltrVal is not null)
                            {
                                await OnProgressing(vm.TableData.Data.Rows.Count + 1, columnIdx, $"<strong >{fltrVal}</strong>", false, false, false, null, new { systemHTML = true }, null);
                            }

                            columnIdx++;
                        }
                    }
                }

                // Final notification, carrying the paging figures for the client.
                await OnProgressing(null, null, null, true, _isExcel, false, null, new { dataCount = vm.TableData.Count, page = vm.TableData.Page, pageSize = vm.TableData.PageSize, pageCount = vm.TableData.PageCount }, null);
            }
            catch (Exception ex)
            {
                // The exception is kept on the view model and reported through the progress
                // callback, so the caller does not receive it.
                vm.Exception = ex;
                await OnProgressing(null, null, null, false, false, false, ex.Message, null, ex);
            }
        }

        /// <summary>
        /// Builds the Excel hyperlink for a status column. The status id is the column id after its
        /// six-letter "Status" prefix, so "Status12" gives 12.
        /// </summary>
        protected string ExcelLinkFromStatus(string columnName, object valObj, ExecutorReportViewModel entity, User user)
        {
            int statusId = Convert.ToInt32(columnName.Substring(6));
            string manuelFilters;
            // User id 0 selects tasks with no executor, and with expense users on, tasks with no
            // expenses either. Any other id selects tasks where the user is an executor or, when
            // enabled, logged an expense. The date interval is and-ed on, and "&tb_serviceid=0" is
            // appended.
            string linkFilter = (entity.Id == 0 ? $"(!TaskExecutors.Any(){(_useExecutorsFromExpenses ? "||!TaskExpenses.Any())" : ")")}{(!string.IsNullOrEmpty(_linqStringIntrval) ? "%26%26" + _linqStringIntrval : "")}" : $"(TaskExecutors.Any(UserId=={entity.Id}){(_useExecutorsFromExpenses ? $"||TaskExpenses.Any(UserId=={entity.Id}))" : ")")}{(!string.IsNullOrEmpty(_linqStringIntrval) ? "%26%26" + _linqStringIntrval : "")}") + "&tb_serviceid=0";
            // Encodes every && so it survives as a single query-string value.
            linkFilter = linkFilter.Replace("&&", "%26%26");
            string fltManualFilter = _taskFilter.SerializeFilterColumns("manual");

            if (!string.IsNullOrEmpty(fltManualFilter))
            {
                if (statusId <= 0)
                {
                    _taskFilter.Serialize("manual");
                }
                else
                {
                    _taskFilter.Serialize("manual", "statusid");
                }

                // An existing manual filter loses its last character, and the link filter is
                // and-ed onto it with an encoded &&.
                manuelFilters = (statusId > 0 ? _taskFilter.Serialize("manual", "statusid") : _taskFilter.Serialize("manual")) + fltManualFilter.Substring(0, fltManualFilter.Length - 1) + "%26%26" + linkFilter;
            }
            else
            {
                // Without a manual filter, the link filter becomes the fltmanual value. "statusid"
                // is passed to Serialize when a status is targeted, and the link then sets
                // fttstatusid and fltstatusid itself.
                manuelFilters = statusId > 0 ? _taskFilter.Serialize("statusid") : _taskFilter.Serialize();

                manuelFilters += $"fltmanual={linkFilter}";
            }

            var reportPage = $"task/report?reset=true&{manuelFilters}{(statusId > 0 ? $"&fttstatusid=1&fltstatusid={statusId}" : string.Empty)}";
            
            // The result is the service desk path plus redirect.htm?page= with the converted link,
            // then a space and the displayed value. Carriage returns and line feeds are removed so
            // it fits in one cell.
            return ($"{user.GetServiceDeskPath().TrimEnd('/')}/redirect.htm?page={FormatHelper.ConvertLinkForExcel(reportPage)} {valObj}").Replace("\r", "").Replace("\n", "");
        }

        /// <summary>
        /// Builds the Excel hyperlink for the two overdue columns and returns null for any other
        /// column.
        /// </summary>
        protected string ExcelLinkFromOverdueTasks(string columnName, object valObj, ExecutorReportViewModel entity, User user)
        {
            if (columnName != "reactionoverdue" && columnName != "resolutionoverdue")
                return null;
            
            string linkFilter = (entity.Id == 0 ? $"(!TaskExecutors.Any(){(_useExecutorsFromExpenses ? "||!TaskExpenses.Any())" : ")")}{(!string.IsNullOrEmpty(_linqStringIntrval) ? "%26%26" + _linqStringIntrval : "")}" : $"(TaskExecutors.Any(UserId=={entity.Id}){(_useExecutorsFromExpenses ? $"||TaskExpenses.Any(UserId=={entity.Id}))" : ")")}{(!string.IsNullOrEmpty(_linqStringIntrval) ? "%26%26" + _linqStringIntrval : "")}") + "&tb_serviceid=0";
            linkFilter = linkFilter.Replace("&&", "%26%26");
            string fltManualFilter = _taskFilter.SerializeFilterColumns("manual");
            
            string searchFilter;
            if (!string.IsNullOrEmpty(fltManualFilter))
            {
                // The column name is passed to Serialize, and the link below enables it with
                // ftt{column}=1.
                _taskFilter.Serialize("manual", columnName);
                searchFilter = _taskFilter.Serialize("manual", columnName) + fltManualFilter.Substring(0, fltManualFilter.Length - 1) + "%26%26" + linkFilter;
            }
            else
            {
                searchFilter = _taskFilter.Serialize(columnName);

                searchFilter += $"fltmanual={linkFilter}";
            }

            // For example, reactionoverdue produces fttreactionoverdue=1.
            var reportPage = $"task/report?reset=true&{searchFilter}&ftt{columnName}=1";
            
            return ($"{user.GetServiceDeskPath().TrimEnd('/')}/redirect.htm?page={FormatHelper.ConvertLinkForExcel(reportPage)} {valObj}").Replace("\r", "").Replace("\n", "");
        }

        /// <summary>
        /// Builds Excel hyperlinks whose filters repeat the conditions FillDataTable used to count
        /// each column. Unmatched columns, such as hours, get null, so the cell keeps its plain
        /// value.
        /// </summary>
        protected string ExcelLinkFromQualitiesParamsTasks(string columnName, object valObj, ExecutorReportViewModel entity, User user)
        {
            if (columnName == "completedwithevaluate")
            {
                // The user and interval filter is extended with EvaluationId!=null and a fixed
                // status.
                string linkFilter = (entity.Id == 0 ? $"(!TaskExecutors.Any(){(_useExecutorsFromExpenses ? "||!TaskExpenses.Any())" : ")")}{(!string.IsNullOrEmpty(_linqStringIntrval) ? "%26%26" + _linqStringIntrval : "")}%26%26EvaluationId!=null%26%26Status.IsFixed" : $"(TaskExecutors.Any(UserId=={entity.Id}){(_useExecutorsFromExpenses ? $"||TaskExpenses.Any(UserId=={entity.Id})" : "")}{(!string.IsNullOrEmpty(_linqStringIntrval) ? "%26%26" + _linqStringIntrval : "")}%26%26EvaluationId!=null%26%26Status.IsFixed") + "&tb_serviceid=0";
                linkFilter = linkFilter.Replace("&&", "%26%26");
                string fltManualFilter = _taskFilter.SerializeFilterColumns("manual");
                
                string manuelFilters;
                if (!string.IsNullOrEmpty(fltManualFilter))
                {
                    // Spaces are removed from the serialized filter before it is concatenated.
                    manuelFilters = _taskFilter.Serialize("manual").Replace(" ", "") + fltManualFilter.Substring(0, fltManualFilter.Length - 1) + "%26%26" + linkFilter;
                }
                else
                {
                    manuelFilters = _taskFilter.Serialize().Replace(" ", "");
                    manuelFilters += $"fltmanual={linkFilter}";
                }

                var reportPage = $"task/report?reset=true&{manuelFilters}";

                return ($"{user.GetServiceDeskPath().TrimEnd('/')}/redirect.htm?page={FormatHelper.ConvertLinkForExcel(reportPage)} {valObj}").Replace("\r", "").Replace("\n", "");
            }

            if (columnName == "completedontime")
            {
                // Mirrors the on-time rule: fixed status and ResolutionOverdue null or false.
                string linkFilter = (entity.Id == 0 ? $"(!TaskExecutors.Any(){(_useExecutorsFromExpenses ? "||!TaskExpenses.Any())" : ")")}{(!string.IsNullOrEmpty(_linqStringIntrval) ? "%26%26" + _linqStringIntrval : "")}%26%26Status.IsFixed%26%26(!ResolutionOverdue.HasValue||!ResolutionOverdue.Value)" : $"(TaskExecutors.Any(UserId=={entity.Id}){(_useExecutorsFromExpenses ? $"||TaskExpenses.Any(UserId=={entity.Id}))" : ")")}{(!string.IsNullOrEmpty(_linqStringIntrval) ? "%26%26" + _linqStringIntrval : "")}%26%26Status.IsFixed%26%26(!ResolutionOverdue.HasValue||!ResolutionOverdue.Value)") + "&tb_serviceid=0";
                linkFilter = linkFilter.Replace("&&", "%26%26");
                string fltManualFilter = _taskFilter.SerializeFilterColumns("manual");
                
                string manuelFilters;
                if (!string.IsNullOrEmpty(fltManualFilter))
                {
                    manuelFilters = _taskFilter.Serialize("manual").Replace(" ", "") + fltManualFilter.Substring(0, fltManualFilter.Length - 1) + "%26%26" + linkFilter;
                }
                else
                {
                    manuelFilters = _taskFilter.Serialize().Replace(" ", "");
                    manuelFilters += $"fltmanual={linkFilter}";
                }

                var reportPage = $"task/report?reset=true&{manuelFilters}";
                
                return ($"{user.GetServiceDeskPath().TrimEnd('/')}/redirect.htm?page={FormatHelper.ConvertLinkForExcel(reportPage)} {valObj}").Replace("\r", "").Replace("\n", "");
            }

            if (columnName == "completedtotal")
            {
                // Mirrors the completed rule: fixed status.
                string linkFilter = (entity.Id == 0 ? $"(!TaskExecutors.Any(){(_useExecutorsFromExpenses ? "||!TaskExpenses.Any())" : ")")}{(!string.IsNullOrEmpty(_linqStringIntrval) ? "%26%26" + _linqStringIntrval : "")}%26%26Status.IsFixed" : $"(TaskExecutors.Any(UserId=={entity.Id}){(_useExecutorsFromExpenses ? $"||TaskExpenses.Any(UserId=={entity.Id}))" : ")")}{(!string.IsNullOrEmpty(_linqStringIntrval) ? "%26%26" + _linqStringIntrval : "")}%26%26Status.IsFixed") + "&tb_serviceid=0";
                linkFilter = linkFilter.Replace("&&", "%26%26");
                string fltManualFilter = _taskFilter.SerializeFilterColumns("manual");
                
                string manuelFilters;
                if (!string.IsNullOrEmpty(fltManualFilter))
                {
                    manuelFilters = _taskFilter.Serialize("manual").Replace(" ", "") + fltManualFilter.Substring(0, fltManualFilter.Length - 1) + "%26%26" + linkFilter;
                }
                else
                {
                    manuelFilters = _taskFilter.Serialize().Replace(" ", "");
                    manuelFilters += $"fltmanual={linkFilter}";
                }

                var reportPage = $"task/report?reset=true&{manuelFilters}";
                
                return ($"{user.GetServiceDeskPath().TrimEnd('/')}/redirect.htm?page={FormatHelper.ConvertLinkForExcel(reportPage)} {valObj}").Replace("\r", "").Replace("\n", "");
            }

            if (columnName == "Status-1")
            {
                // No extra condition, so the link lists every task of the user in the interval.
                string linkFilter = (entity.Id == 0 ? $"(!TaskExecutors.Any(){(_useExecutorsFromExpenses ? "||!TaskExpenses.Any())" : ")")}{(!string.IsNullOrEmpty(_linqStringIntrval) ? "%26%26" + _linqStringIntrval : "")}" : $"(TaskExecutors.Any(UserId=={entity.Id}){(_useExecutorsFromExpenses ? $"||TaskExpenses.Any(UserId=={entity.Id}))" : ")")}{(!string.IsNullOrEmpty(_linqStringIntrval) ? "%26%26" + _linqStringIntrval : "")}") + "&tb_serviceid=0";
                linkFilter = linkFilter.Replace("&&", "%26%26");
                string fltManualFilter = _taskFilter.SerializeFilterColumns("manual");
                
                string manuelFilters;
                if (!string.IsNullOrEmpty(fltManualFilter))
                {
                    manuelFilters = _taskFilter.Serialize("manual").Replace(" ", "") + fltManualFilter.Substring(0, fltManualFilter.Length - 1) + "%26%26" + linkFilter;
                }
                else
                {
                    manuelFilters = _taskFilter.Serialize().Replace(" ", "");
                    manuelFilters += $"fltmanual={linkFilter}";
                }

                var reportPage = $"task/report?reset=true&{manuelFilters}";
                
                return ($"{user.GetServiceDeskPath().TrimEnd('/')}/redirect.htm?page={FormatHelper.ConvertLinkForExcel(reportPage)} {valObj}").Replace("\r", "").Replace("\n", "");
            }

            if (columnName == "inprogressoverdue")
            {
                // Mirrors the in-progress overdue rule: non-initial, non-fixed, non-final status
                // with ResolutionOverdue true. These && are already encoded in the literal.
                string linkFilter = (entity.Id == 0 ? $"(!TaskExecutors.Any(){(_useExecutorsFromExpenses ? "||!TaskExpenses.Any())" : ")")}{(!string.IsNullOrEmpty(_linqStringIntrval) ? "%26%26" + _linqStringIntrval : "")}%26%26(!Status.IsFinal%26%26!Status.IsFixed%26%26!Status.IsInitial)%26%26(ResolutionOverdue.HasValue%26%26ResolutionOverdue.Value)" : $"(TaskExecutors.Any(UserId=={entity.Id}){(_useExecutorsFromExpenses ? $"||TaskExpenses.Any(UserId=={entity.Id}))" : ")")}{(!string.IsNullOrEmpty(_linqStringIntrval) ? "%26%26" + _linqStringIntrval : "")}%26%26(!Status.IsFinal%26%26!Status.IsFixed%26%26!Status.IsInitial)%26%26(ResolutionOverdue.HasValue%26%26ResolutionOverdue.Value)") + "&tb_serviceid=0";
                string fltManualFilter = _taskFilter.SerializeFilterColumns("manual");
                
                string manuelFilters;
                if (!string.IsNullOrEmpty(fltManualFilter))
                {
                    manuelFilters = _taskFilter.Serialize("manual").Replace(" ", "") + fltManualFilter.Substring(0, fltManualFilter.Length - 1) + "%26%26" + linkFilter;
                }
                else
                {
                    manuelFilters = _taskFilter.Serialize().Replace(" ", "");
                    manuelFilters += $"fltmanual={linkFilter}";
                }

                var reportPage = $"task/report?reset=true&{manuelFilters}";
                
                return ($"{user.GetServiceDeskPath().TrimEnd('/')}/redirect.htm?page={FormatHelper.ConvertLinkForExcel(reportPage)} {valObj}").Replace("\r", "").Replace("\n", "");
            }

            return null;
        }

        /// <summary>
        /// Turns decimal hours into "HH:mm" by flooring both parts. For example, 1.75 gives
        /// "01:45", 2.999 gives "02:59", and 125.5 gives "125:30". The argument must not be null.
        /// </summary>
        protected string GetTimeFormat(decimal? time)
        {
            decimal hour = Math.Floor(time.Value);
            decimal minute = (time.Value - hour) * 60.0M;

            int iHour = (int)Math.Floor(hour);
            int iMinute = (int)Math.Floor(minute);

            return $"{iHour:00}:{iMinute:00}";
        }

        /// <summary>
        /// Recomputes totals for the CountTotal columns. Each value is read from a matching
        /// property on the query element, or else from the DataTable cell at the same row index.
        /// Nothing happens when there is more than one page, and the model's totals are replaced
        /// only when some total is positive.
        /// </summary>
        protected void CalculateTotal(IQueryable query, DataTable dt, ReportViewModel<ExecutorReportParam> vm)
        {
            if (vm.TableData.PageCount > 1) return;

            var availableColumns = vm.TableData.TableState.VisibleColumns;

            Dictionary<string, decimal> totalRow = new();

            decimal totalAverageEvaluation = default;
            
            foreach (var col in availableColumns.Where(col => col.CountTotal))
            {
                PropertyInfo property = null;
                decimal totalValue = default;
                int valCounter = 0;
                int totalValCounter = 0;
                foreach (var val in query)
                {
                    if (valCounter == 0 && property == null)
                    {
                        // The property is looked up once per column, on the first element.
                        property = val.GetType().GetProperty(col.Id);
                    }

                    object obj = property != null
                    ? property.GetValue(val, null)
                    : dt.Rows[valCounter][col.Id];

                    if (obj is not null && obj != DBNull.Value)
                    {
                        if (col.Id == "averagecompletetime")
                        {
                            // Average complete time text is converted back to minutes so it can be
                            // summed.
                            obj = FormatHelper.ToMinutes(obj.ToString());
                        }

                        // Hours text in "HH:mm" form is converted back to decimal hours; the value
                        // "0" is left as it is.
                        if (col.Id == "hours" & obj?.ToString() != "0")
                        {
                            obj = FormatHelper.ToHoursAndMinutesDecimal(obj.ToString());
                        }

                        if (col.Id == "averageevaluation")
                        {
                            if (!string.IsNullOrEmpty(obj.ToString()))
                            {
                                totalValCounter += 1;
                                // Evaluations are averaged instead of summed. For example, 4 and 5
                                // give 4.5, and a single value is kept unchanged.
                                totalAverageEvaluation += Convert.ToDecimal(obj);
                            }
                        }
                        else if (!string.IsNullOrEmpty(obj.ToString()))
                            totalValue += Convert.ToDecimal(obj);
                    }

                    valCounter++;
                }
                if (col.Id != "averageevaluation")
                {
                    totalRow[col.Id] = totalValue;
                }
                else
                {
                    totalRow[col.Id] = totalValCounter > 1 ? totalAverageEvaluation / totalValCounter : totalAverageEvaluation;
                }
            }

            if (totalRow.Any(t => t.Value > 0))
            {
                vm.TableData.Total = totalRow;
            }
        }
        
        #endregion
    }
}

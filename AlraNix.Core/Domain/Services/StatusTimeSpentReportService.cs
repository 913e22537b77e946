/*
 * Builds a report of how long each user's tasks spent in every status that is neither final nor
 * fixed, as a web table or an Excel sheet. GetQuery picks the users and stores the matching
 * task-lifetime query and the expenses setting in fields. ConvertQueryToResult and FillDataTable
 * read those fields, so GetQuery must run before them. FillDataTable writes one group row per user
 * and one child row per task, with a duration cell per status column, and pushes each cell to the
 * client through OnProgressing when not exporting. CreateFilterConditions creates the task filter
 * that GetViewModel initialises and GetQuery applies, so it has to run before both.
 */
namespace AlraNix.Domain.Services
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Net;
    using System.Threading.Tasks;

    using AlraNix.Common.Filter;
    using AlraNix.Common.Helpers;
    using AlraNix.Common.Table;
    using AlraNix.Domain.Models;
    using AlraNix.Domain.ReportModels;
    using AlraNix.Domain.ViewModels;
    using AlraNix.Domain.ViewModels.Table;
    using AlraNix.Resources;
    using AlraNix.Security;

    using Microsoft.EntityFrameworkCore;

    public class StatusTimeSpentReportService : BaseReportService<User, StatusTimeSpentReportParam>
    {
        /// <summary>
        /// Only the Excel service goes to the base; the task service is kept for building the task
        /// filter and for rights-based task filtering.
        /// </summary>
        public StatusTimeSpentReportService(INewExcelService excelService, ITaskService taskService)
            : base(excelService)
        {
            _taskService = taskService;
        }

        public override string ExcelFileName { get => "StatusTimeSpentReport.xlsx"; }

        /// <summary>
        /// Adds a leading Name column plus one column per non-final, non-fixed status, with id
        /// "Status" followed by the status id; FillDataTable parses that id back out of the column
        /// id.
        /// </summary>
        protected override void AddCustomColumns(AlraNixDataContext dc, TableState tableState)
        {
            base.AddCustomColumns(dc, tableState);
            var columns = tableState.Columns;
            columns.Add(new Column
            {
                Id = "Name",
                Title = ResourceHelper.GeneralResource("Task.Executors"),
                ExcelWidth = 120,
                ExcelDataType = "TEXT",
                Visible = true,
            });
            // Moves Name to the front of the saved column order, for example "Status3,Name"
            // becomes "Name,Status3"; the StartsWith check ignores case, so an order already
            // starting with Name is left as is.
            var strColumns = tableState.State["tb_columns"];
            if (strColumns != null && !strColumns.ToLower().StartsWith("name"))
            {
                tableState.State["tb_columns"] = "Name," + strColumns.Replace(",Name", "").Replace(",name", "");
            }

            // Excel columns get a TIME data type and a fixed width, while web columns get an
            // HTML-encoded status icon as their short header.
            if (_isExcel)
            {
                foreach (var s in dc.Status.Where(s => !s.IsFinal && !s.IsFixed).ToList())
                {
                    columns.Add(new Column
                    {
                        Id = "Status" + s.Id,
                        Title = s.Name,
                        SortAlias = null,
                        Width = 3,
                        CountTotal = true,
                        Format = "",
                        CssClass = "numeric2",
                        ExcelDataType = "TIME",
                        ExcelWidth = 60,
                        HeaderClass = "task-status-img",
                    });
                }
            }
            else
            {
                foreach (var s in dc.Status.Where(s => !s.IsFinal && !s.IsFixed).ToList())
                {
                    columns.Add(new Column
                    {
                        Id = "Status" + s.Id,
                        Title = s.Name,
                        ShortTitle = $"<img src='{WebUtility.HtmlEncode("img/statuses/" + s.Image16)}' title='{WebUtility.HtmlEncode(s.Name)}' />",
                        SortAlias = null,
                        Width = 1,
                        CountTotal = true,
                        Format = "",
                        CssClass = "numeric2",
                        HeaderClass = "task-status-img",
                    });
                }
            }
        }

        protected override IQueryable<User> Filter(
            AlraNixDataContext dc,
            ReportViewModel<StatusTimeSpentReportParam> vm,
            IQueryable<User> query)
        {
            return base.Filter(dc, vm, query);
        }

        /// <summary>
        /// Returns the users linked to tasks that have a status transition overlapping the report
        /// interval, and as a side effect fills _taskLifetimes and _useExecutorsFromExpenses for
        /// the later steps.
        /// </summary>
        protected override IQueryable<User> GetQuery(
            AlraNixDataContext dc,
            ReportViewModel<StatusTimeSpentReportParam> vm,
            IAlraNixPrincipal principal)
        {
            var sr = dc.Users.AsQueryable();
            var identity = principal.Identity;

            // The setting key and value are compared in lower case, so "TRUE" or "True" also turn
            // on expense-based executors.
            _useExecutorsFromExpenses =
                dc.Settings.Any(s => s.Key.ToLower() == "UseExecutorsFromExpensesInReport".ToLower()
                                     && s.Value.ToLower() == "true");

            var q1 = dc.Tasks.AsQueryable();
            // Errors from the task filter are reported to the client first and then rethrown, so
            // the report stops here.
            try
            {
                if (_taskFilter != null)
                {
                    q1 = _taskFilter.ApplyFilter(q1);
                }
            }
            catch (Exception ex)
            {
                var errorMessage = ex.Message;
                OnProgressing(Message: errorMessage, exception: ex).GetAwaiter().GetResult();
                throw;
            }

            // Users with this role only see the tasks that the task service lets them see.
            if (principal.IsInRole("BrowseDataWithRightsInReports"))
            {
                q1 = _taskService.FilterTasksByUser(dc, q1, principal.Identity as IAlraNixIdentity);
            }

            // The interval runs from the earliest start to the latest end of all current
            // intervals, so gaps between intervals are covered as well.
            var interval = new Interval<DateTime>(
                vm.Param.GetCurrentIntervals().Min(s => s.Min),
                vm.Param.GetCurrentIntervals().Max(s => s.Max));

            var userTimeZoneInfo = (principal.Identity as IAlraNixIdentity)?.GetTimeZoneInfo();
            // The interval is moved from the user's time zone to the server's local zone, in which
            // lifetime dates are compared; the zone ids are compared without regard to case.
            if (userTimeZoneInfo != null
                && userTimeZoneInfo.Id.ToLower() != TimeZoneInfo.Local.Id.ToLower())
            {
                var minDate = FormatHelper.ConvertToTimeZone(interval.Min, userTimeZoneInfo.Id, TimeZoneInfo.Local.Id);
                var maxDate = FormatHelper.ConvertToTimeZone(interval.Max, userTimeZoneInfo.Id, TimeZoneInfo.Local.Id);
                interval = new Interval<DateTime>(minDate, maxDate);
            }

            var statusIds = dc.Status
                .Where(s => !s.IsFinal && !s.IsFixed)
                .Select(s => s.Id)
                .ToList();

            // A lifetime overlaps the interval if it spans the whole interval, starts inside it,
            // or ends inside it. With an interval of 1 to 10 March, a stay from 25 February to 3
            // March matches through its end date.
            _taskLifetimes = dc.TaskLifetimes
                .Where(th => th.OldStatusId != null && statusIds.Contains(th.OldStatusId.Value) && th.StatusId != null)
                .Where(tl =>
                    (tl.OldStatusDate.Value <= interval.Min && tl.Date >= interval.Max)
                    || (tl.OldStatusDate.Value >= interval.Min && tl.OldStatusDate.Value <= interval.Max)
                    || (tl.Date >= interval.Min && tl.Date <= interval.Max));
            // Task and user pairs come from executors, and from expense entries when the setting
            // is on; Union removes pairs that appear in both.
            var taskUsersQuery = q1.SelectMany(s => s.TaskExecutors.Select(s => new { s.TaskId, s.UserId }));

            if (_useExecutorsFromExpenses)
            {
                taskUsersQuery = taskUsersQuery.Union(
                    q1.SelectMany(s => s.TaskExpenses.Select(s => new { s.TaskId, s.UserId })));
            }

            // These are the users assigned to a task that has a matching lifetime; the users query
            // is then restricted to them.
            var userIds = _taskLifetimes.Join(taskUsersQuery,
                s => s.TaskId,
                s => s.TaskId,
                (a, b) => b.UserId);
            // The join keeps the lifetime rows unchanged and drops those whose task is not in the
            // filtered task query.
            _taskLifetimes = _taskLifetimes.Join(q1,
                s => s.TaskId,
                s => s.Id,
                (a, b) => a);

            sr = sr.Where(s => userIds.Contains(s.Id));

            return sr;
        }

        protected override IQueryable<User> Order(
            IQueryable<User> query,
            TableState tableState)
        {
            return base.Order(query, tableState);
        }

        /// <summary>
        /// Loads the users into memory and gives each one a deferred query of the stored lifetimes
        /// for tasks where that user is an executor, or also an expense user when the setting is
        /// on. These queries run later in FillDataTable.
        /// </summary>
        public async override Task<IQueryable> ConvertQueryToResult(
            AlraNixDataContext dc,
            ReportViewModel<StatusTimeSpentReportParam> vm,
            IQueryable<User> query,
            IAlraNixPrincipal principal)
        {
            var statusTimeSpentView = await query.Select(s => new StatusTimeSpentReportViewModel
            {
                Id = s.Id,
                Name = s.Name,
            })
                .ToListAsync();

            foreach (var r in statusTimeSpentView)
            {
                r.Tasks = _useExecutorsFromExpenses
                    ? _taskLifetimes.Where(t => dc.TaskExecutors.Any(te    =>    te.TaskId == t.TaskId && r.Id == te.UserId)
                                                || dc.TaskExpenses.Any(te  =>    te.TaskId == t.TaskId && r.Id == te.UserId))
                    : _taskLifetimes.Where(t => dc.TaskExecutors.Any(te   =>   te.TaskId == t.TaskId && r.Id == te.UserId));
            }

            return statusTimeSpentView.AsQueryable();
        }

        /// <summary>
        /// Gives the view model the task filter built in CreateFilterConditions and initialises it
        /// from the table state.
        /// </summary>
        public override ReportViewModel<StatusTimeSpentReportParam> GetViewModel(
            AlraNixDataContext dc,
            TableState tableState,
            IEnumerable<SavedState> savedStates,
            IAlraNixPrincipal principal,
            bool isExcel = false)
        {
            var vm = base.GetViewModel(dc, tableState, savedStates, principal, isExcel);
            vm.Param.TaskFilter = _taskFilter;
            _taskFilter.Init(tableState.State);
            return vm;
        }

        /// <summary>
        /// Loads task types with their fields, sorted by SortOrder, to build the task filter. The
        /// returned user filter is empty, so all filtering of this report goes through the task
        /// filter.
        /// </summary>
        public override Filter<User> CreateFilterConditions(AlraNixDataContext dc, bool render, IAlraNixPrincipal principal)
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
                    ShowAdditionalFields = ttf.ShowAdditionalFields,
                }).ToList(),
            }).ToList();

            _taskFilter = _taskService.GetTaskFilter(dc, null, taskTypes, principal, true);
            return new Filter<User>();
        }

        protected async override System.Threading.Tasks.Task FillDataTable(
            AlraNixDataContext dc,
            ReportViewModel<StatusTimeSpentReportParam> vm,
            IAlraNixPrincipal principal,
            IQueryable query)
        {
            // An existing DataTable is reused when present; otherwise a new one is created and
            // stored back on the view model.
            var tableState = vm.TableData.TableState;
            var dt = vm.TableData.Data ?? new DataTable();
            vm.TableData.Data = dt;

            var visibleColumns = tableState.VisibleColumns;
            var userIdentity = (IAlraNixIdentity)principal.Identity;

            var user = await dc.Users.FirstOrDefaultAsync(u => u.Id == userIdentity.Id);

            var interval = new Interval<DateTime>(
                vm.Param.GetCurrentIntervals().Min(s => s.Min),
                vm.Param.GetCurrentIntervals().Max(s => s.Max));

            // Uses the same time-zone shift as GetQuery, so durations are clipped to the same
            // server-local interval that selected the lifetimes.
            var userTimeZoneInfo = (principal.Identity as IAlraNixIdentity).GetTimeZoneInfo();
            if (userTimeZoneInfo != null
                && userTimeZoneInfo.Id.ToLower() != TimeZoneInfo.Local.Id.ToLower())
            {
                var minDate = FormatHelper.ConvertToTimeZone(interval.Min, userTimeZoneInfo.Id, TimeZoneInfo.Local.Id);
                var maxDate = FormatHelper.ConvertToTimeZone(interval.Max, userTimeZoneInfo.Id, TimeZoneInfo.Local.Id);
                interval = new Interval<DateTime>(minDate, maxDate);
            }

            try
            {
                if (query != null)
                {
                    // All services are loaded into memory once, keyed by id, so each task's
                    // schedule is found without another query; a task whose service id is missing
                    // from it would throw inside the try block.
                    var dicServices = dc.Services.ToList().ToDictionary(
                        s => s.Id,
                        s => new
                        {
                            s.Name,
                            s.Schedule,
                            s.ScheduleId,
                        });
                    var result = ((IQueryable<StatusTimeSpentReportViewModel>)query).ToList();
                    foreach (var r in result)
                    {
                        var drGroup = dt.NewRow();

                        drGroup["Name"] = new ElvetixTableColumnData() { Value = r.Name };
                        // The position is taken before the group row is added and is 1-based, so
                        // it is where that row will sit for the client.
                        var groupRowPos = dt.Rows.Count + 1;

                        // Runs the user's deferred lifetime query and flattens each transition
                        // with the task's current status and service.
                        var tls = await r.Tasks.Select(s => new StatusTimeSpentReportViewModel.UserTransition
                        {
                            TaskId = s.TaskId,
                            TaskStatusId = s.Task.StatusId,
                            ServiceId = s.Task.ServiceId,
                            StartStatusId = s.OldStatusId,
                            EndStatusId = s.StatusId,
                            StartStatusDate = s.OldStatusDate,
                            EndStatusDate = s.Date,
                        }).ToListAsync();

                        // The hash code of the group row links its child rows, through a "group"
                        // CSS class, to the expand link sent for the group.
                        var groupId = drGroup.GetHashCode();

                        if (!_isExcel)
                        {
                            await OnProgressing(
                                RowPos: groupRowPos,
                                ColPos: 1,
                                Value: $"<div class=\"nobr\"><a class=\"expand\" href=\"#\" onclick=\"return expandReportGroup(this,{groupId});\"><img src=\"img/tree/plus.gif\" class=\"expandico\">{WebUtility.HtmlEncode(r.Name)}</a></div>",
                                Data: new { CssClass = "group-title" });

                        }

                        dt.Rows.Add(drGroup);

                        // Each group holds one task's transitions, so they share one service, and
                        // the first one gives the service id.
                        foreach (var gr in tls.GroupBy(s => s.TaskId))
                        {
                            var serviceId = gr.Select(s => s.ServiceId).First();

                            var dr = dt.NewRow();

                            var i = 0;

                            if (tls.Where(s => s.StartStatusId.HasValue && s.EndStatusId.HasValue).Any())
                            {

                                // The counter i follows the column's position in visibleColumns,
                                // and dr[i] writes by position, so this expects the DataTable's
                                // columns in the same order.
                                foreach (var col in visibleColumns)
                                {
                                    if (col.Id == "Name")
                                    {
                                        // In Excel the task id is indented with four spaces to set
                                        // it under the user's row; on the web it becomes a link
                                        // that opens the task.
                                        dr[col.Id] = new ElvetixTableColumnData { Value = (_isExcel ? "    " : "") + gr.Key };

                                        if (!_isExcel)
                                        {
                                            await OnProgressing(
                                                RowPos: dt.Rows.Count + 1,
                                                ColPos: i + 1,
                                                Value: $"<a class=\"mleft15\" href=\"/task/view/{gr.Key}\" target=\"_blank\">{gr.Key}</a>",
                                                Data: new { CssClass = $"hidden group{groupId}" });
                                        }
                                    }
                                    if (col.Id.StartsWith("Status"))
                                    {
                                        int statusId;
                                        // The column id "Status12" gives status id 12.
                                        int.TryParse(col.Id.Replace("Status", ""), out statusId);
                                        // These are the finished stays in this status: transitions
                                        // that left it. Each one's duration is clipped to the
                                        // interval and measured with the service's schedule.
                                        var filteredTasks = gr.Where(s => s.StartStatusId == statusId || (s.StartStatusId == null && s.EndStatusId == statusId)).ToList();
                                        foreach (var t in filteredTasks)
                                        {
                                            t.StatusDuration = GetStatusDuration(interval,
                                                        dicServices[serviceId].Schedule,
                                                        new Interval<DateTime>(t.StartStatusDate.GetValueOrDefault(), t.EndStatusDate),
                                                        userTimeZoneInfo);
                                        }
                                        // If the task is in this status now, the latest transition
                                        // into it starts a stay that has not ended, which is added
                                        // below.
                                        var lastTransitionToStatus = gr.Where(s => s.TaskStatusId == statusId && s.EndStatusId == statusId).OrderByDescending(tlt => tlt.EndStatusDate).FirstOrDefault();
                                        var transitions = filteredTasks.Where(ttg => ttg.StartStatusId == statusId || (ttg.StartStatusId == null && ttg.EndStatusId == statusId));
                                        // The finished stays are summed by their ticks; with none,
                                        // the duration is zero.
                                        var taskDuration = transitions.Count() > 0 ?
                                                               new TimeSpan(transitions.Sum(r => r.StatusDuration.Value.Ticks))
                                                               : new TimeSpan(0);

                                        if (lastTransitionToStatus != null)
                                        {
                                            // If the interval ends today or later, the open stay
                                            // is measured only up to now; otherwise it runs to the
                                            // end of the interval.
                                            var minDate = interval.Max.Date >= DateTime.Now.Date ? DateTime.Now : interval.Max;
                                            // The open stay is measured on its own from the last
                                            // entry, apart from any closed-stay duration already
                                            // set on that transition.
                                            var openStayDuration = GetStatusDuration(new Interval<DateTime>(interval.Min, minDate),
                                                dicServices[serviceId].Schedule,
                                                new Interval<DateTime>(lastTransitionToStatus.EndStatusDate, minDate),
                                                userTimeZoneInfo);

                                            taskDuration += openStayDuration;
                                        }

                                        dr[i] = new ElvetixTableColumnData() { Value = TimeFormatter(taskDuration) };
                                        var drGroupData = drGroup[i] as ElvetixTableColumnData;
                                        // The group row keeps a raw TimeSpan in each status cell
                                        // while its tasks are added, starting from zero, so it can
                                        // hold a running total.
                                        if (drGroupData == null)
                                        {
                                            drGroupData = new ElvetixTableColumnData() { Value = new TimeSpan(0) };
                                            drGroup[i] = drGroupData;
                                        }

                                        drGroupData.Value = (TimeSpan)drGroupData.Value + taskDuration;

                                        // Each task cell and the updated group total are sent to
                                        // the client at once, so the table fills in while the
                                        // report runs.
                                        if (!_isExcel)
                                        {
                                            await OnProgressing(
                                    RowPos: dt.Rows.Count + 1,
                                    ColPos: i + 1,
                                    Value: TimeFormatter(taskDuration),
                                    Data: null);
                                            await OnProgressing(
                                                RowPos: groupRowPos,
                                                ColPos: i + 1,
                                                Value: TimeFormatter(drGroupData.Value),
                                                Data: null);
                                        }
                                    }

                                    i++;
                                }

                                dt.Rows.Add(dr);
                                // The task row is added only after all its cells are filled, and
                                // the base class is then told about it.
                                await RowAdded(dc, vm, principal, r, dr);
                            }
                        }

                        // Once all of a user's tasks are in, the TimeSpan totals in the group row
                        // are replaced by formatted text.
                        foreach (var col in visibleColumns)
                        {
                            if (col.Id.StartsWith("Status"))
                            {
                                //суммирую данные по задачам для групп
                                var drGroupData = drGroup[col.Id] as ElvetixTableColumnData;
                                if (drGroupData != null)
                                {
                                    drGroup[col.Id] = new ElvetixTableColumnData { Value = TimeFormatter(drGroupData.Value) };
                                }
                            }
                        }
                    }
                }

                // A final progress message with the paging data marks the end of the report.
                await OnProgressing(
                    Success: true,
                    IsExcel: _isExcel,
                    Data: new
                    {
                        vm.TableData.Count,
                        vm.TableData.Page,
                        vm.TableData.PageSize,
                        vm.TableData.PageCount,
                    });
            }
            catch (Exception ex)
            {
                // Errors are stored on the view model and reported to the client, and are not
                // rethrown, unlike in GetQuery.
                vm.Exception = ex;
                await OnProgressing(Message: ex.Message, exception: ex);
            }
        }

        /// <summary>
        /// Clips a stay to the report interval and measures it either with the schedule's estimate
        /// or, without a schedule, as plain elapsed time. For a stay from 09:00 to 17:00 and an
        /// interval starting at 12:00, the clipped span 12:00–17:00 gives 5 hours when there is no
        /// schedule.
        /// </summary>
        private static TimeSpan GetStatusDuration(Interval<DateTime> interval, Schedule schedule, Interval<DateTime> statusDuration, TimeZoneInfo timeZone)
        {
            var minDate = statusDuration.Min >= interval.Min ? statusDuration.Min : interval.Min;
            var maxDate = statusDuration.Max <= interval.Max ? statusDuration.Max : interval.Max;

            var tsDuration = schedule != null
                ? schedule.GetEstimatedTime(minDate, maxDate)
                : maxDate - minDate;

            // A missing, zero or negative result, for example from a stay wholly outside the
            // interval, becomes zero.
            return tsDuration != null && tsDuration.Value.TotalMinutes > 0
                ? tsDuration.Value
                : new TimeSpan(0);
        }

        /// <summary>
        /// Turns a TimeSpan into hours and minutes text rounded to whole minutes; any other value
        /// gives an empty string.
        /// </summary>
        private static string TimeFormatter(object obj)
        {
            var tsDuration = obj as TimeSpan?;
            if (tsDuration == null)
            {
                return "";
            }

            var totalMinutes = tsDuration.Value.TotalMinutes;

            var s = tsDuration.Value.Seconds;

            // With 30 or more leftover seconds one minute is added before the cast cuts off the
            // fraction: 2 min 30 s gives 2.5 + 1 = 3.5, which becomes 3.
            if (s >= 30)
            {
                totalMinutes += 1;
            }

            // Any duration under a minute with a few seconds counts as one minute, so a 20-second
            // stay shows as 1 minute instead of 0.
            if (s > 0 && totalMinutes < 1 && s < 30)
            {
                totalMinutes = 1;
            }

            return FormatHelper.MinutesToHoursMinutes((long)totalMinutes);
        }

        /// <summary>
        /// Set by GetQuery and read by ConvertQueryToResult to build each user's task query.
        /// </summary>
        private IQueryable<TaskLifetime> _taskLifetimes;
        private readonly ITaskService _taskService;
        /// <summary>
        /// Built by CreateFilterConditions, initialised in GetViewModel and applied to tasks in
        /// GetQuery.
        /// </summary>
        private Filter<Models.Task> _taskFilter;
        /// <summary>
        /// Set by GetQuery from the settings table; it decides whether expense entries also link
        /// users to tasks.
        /// </summary>
        private bool _useExecutorsFromExpenses;
    }
}

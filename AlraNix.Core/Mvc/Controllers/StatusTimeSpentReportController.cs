/*
 * Builds a report of how long tasks spent in each non-final, non-fixed status within a chosen
 * period, grouped by executor with one child row per task, and renders it as an HTML table or as
 * an .xls download. ProcessTable drives the base report pipeline: InitState loads the status list,
 * CreateColumns makes one column per status, GenerateQuery fixes the period and selects
 * status-change records and the filtered tasks, and ConvertQueryToResult turns them into row
 * objects that CreateDataTable flattens for rendering or for ExportTable. The fields dateStart,
 * dateEnd, tasks and _statuses are set by earlier steps and read by later ones, so that call order
 * must be kept. Each duration is clipped to the period and, when the task's service has a
 * schedule, measured by that schedule's GetEstimatedTime. Sorting happens in memory on the built
 * rows, because query ordering and paging are pass-throughs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Linq.Dynamic.Core.Exceptions;
using System.Text.RegularExpressions;
using AngleSharp.Dom;
using AlraNix.Common;
using AlraNix.Common.Domain;
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Common.State;
using AlraNix.Common.Table;
using AlraNix.Domain;
using AlraNix.Domain.Filters;
using AlraNix.Domain.Models;
using AlraNix.Domain.Services;
using AlraNix.Domain.TaskGroupReport;
using AlraNix.Domain.ViewModels;
using AlraNix.Helpers;
using AlraNix.Mvc.Enums;
using AlraNix.Mvc.ViewModels;
using AlraNix.Security;
using AlraNix.Web.Toolkit;
using AlraNix.Web.Infrastructure;
using AlraNix.Web.Infrastructure.Controller;
using AlraNix.Web.Infrastructure.State;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using NLog;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using HorizontalAlignment = NPOI.SS.UserModel.HorizontalAlignment;
using AlraNix.Mvc.Controllers;

namespace AlraNix.Mvc.Controllers
{
	/// <summary>
	/// The [controller] token is replaced by the controller name without its Controller suffix, so
	/// the actions answer under StatusTimeSpentReport.ivp.
	/// </summary>
	[Route("[controller].ivp")]
	[AllowedRole("viewreports")]
	public class StatusTimeSpentReportController : ReportController<AlraNixDataContext, TaskLifetime>
	{
		/// <summary>
		/// Static, so one logger is shared by all instances; every constructor call assigns it
		/// again.
		/// </summary>
		static Logger logger;
		private readonly ICustomReportModule _reportModule;
        private Filter<Task> _taskFilter;
		/// <summary>
		/// Read from the database once per controller instance. When true, users on a task's
		/// expense records also count as its executors, besides those in TaskExecutors.
		/// </summary>
		private readonly bool _useExecutorsFromExpenses;
		/// <summary>
		/// Set by GenerateQuery to the tasks that passed the period, rights and filter checks, or
		/// to an empty set when no report is requested. ConvertQueryToResult and GetTimeDuration
		/// read it, so GenerateQuery must run before them.
		/// </summary>
		private IQueryable<Task> tasks;
		/// <summary>
		/// Holds the non-final, non-fixed statuses. InitState and EditColumns load it;
		/// CreateColumns and ConvertQueryToResult read it and fail while it is still null.
		/// </summary>
		private IEnumerable<Status> _statuses;
		public int cr;
		/// <summary>
		/// Captured when the controller is built and used by CalculateStatusLength as the end time
		/// of a status that is still current.
		/// </summary>
		readonly DateTime now = DateTime.Now;

		protected ISettingsService SettingsService { get; set; } 

		protected ITaskService TaskService { get; set; }

		protected ITaskFileService TaskFileService { get; set; }

		protected ITaskAutoAssignService TaskAutoAssignService { get; set; }

        /// <summary>
        /// Each request gets a new controller, so the services below and the executor setting are
        /// created or read afresh per request rather than injected.
        /// </summary>
        public StatusTimeSpentReportController()
        {
	        logger = LogManager.GetCurrentClassLogger();
        
	        TablePartialTemplatePath = "~/views/statustimespentreport/_table.haml";
            ConfiguratorPath = "~/xml/reports/statustimespentreport.xml";
            ColumnsTemplatePath = "~/views/statustimespentreport/columns.haml";
            FilterTemplatePath = "~/views/statustimespentreport/filter.haml";

			_taskFilter = new Filter<Task>();
			SettingsService = new SettingsService();
			TaskFileService = new TaskFileService();
			TaskAutoAssignService = new TaskAutoAssignService();
			// TaskService receives the mapper from the application's service provider; the other
			// three services are created here and passed in.
			TaskService = new TaskService(SettingsService, TaskFileService,
				TaskAutoAssignService, AppServicesHelper.Services.GetService<AutoMapper.IMapper>());

			_useExecutorsFromExpenses = SettingsService.GetFromDatabase<bool>("UseExecutorsFromExpensesInReport");

            // The script list includes the report's own JavaScript, which the expand links built
            // in CreateDataTable call.
            RegisterScript(new[] { "reports/statustimespentreport.js", "hiddenfilter.js", "jquery.jscrollpane.js", "jquery.mousewheel.js", "jquery-contained-sticky-scroll.js" });
            RegisterStylesheet(new[] { "hiddenfilter.css", "ui-jscrollpane/jquery.jscrollpane.css" });
        }

        protected sealed override string GetReportName()
        {
            return "Status Time Spent Report";
        }

        /// <summary>
        /// Loads the filter conditions' current values from State and exposes the filter to the
        /// view. The filter name is looked up by the table state's saved id, with 0 used when no
        /// state is saved. Quotes in the name are escaped.
        /// </summary>
        protected override void InitFilter(bool isEmpty = false)
        {
            if (_taskFilter != null)
            {
                _taskFilter.Init(State);
                ViewData["Filter"] = _taskFilter;
                using (var dc = new AlraNixDataContext())
                {
                    ViewData["FilterName"] = _tableStateService.GetStateName(dc, TableState.StateId.GetValueOrDefault(0)).EscapeQuotes();
                }
                ViewData["EditFilterId"] = TableState.StateId;
            }
        }

	    /// <summary>
	    /// Bounds of the report period. GenerateQuery sets them from the period intervals, and
	    /// every duration is clipped to them.
	    /// </summary>
	    private DateTime dateStart;
        private DateTime dateEnd;

	    /// <summary>
	    /// Older form of the row builder, run lazily against queries. It computes each status's
	    /// time per task with the three-argument GetStatusDuration, places cells by their index in
	    /// colIds, and adds the time since the task's latest change when the task is still in that
	    /// status.
	    /// </summary>
	    protected IQueryable ConvertQueryToResult_old(AlraNixDataContext dc, IQueryable<TaskLifetime> query)
		{
			var userTimeZoneInfo = Identity.GetTimeZoneInfo();

			var excel = ViewData.ContainsKey("excel");

			var header = new List<Tuple<string, string>>();
			ViewData["header"] = header;

			var colIds = VisibleColumns.Where(vc => vc.Id != "Name").OrderBy(c => c.Order).Select(vc => vc.Id).ToArray();

			var statuses = _statuses.Where(s => colIds.Contains("status" + s.Id)).ToList();

			header.Add(new Tuple<string, string>("Name", HtmlHelper.Resource("Task.Executors")));
			
			foreach (var col in VisibleColumns)
			{
				header.Add(new Tuple<string, string>(col.Id, col.Title));
			}

			ViewData["VisibleColumns"] = VisibleColumns;

			var rows = new List<StatusTimeSpentReportTableRow>();

			// Without a generateReport or stateid request value and outside an Excel export, only
			// the header is prepared and an empty result is returned, so a first page load runs no
			// report queries.
			if (string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "generateReport"))
				&& string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "stateid"))
				&& !ViewData.ContainsKey("excel"))
			{
				return rows.AsQueryable();
			}

			SettingsService.GetFromDatabase<bool>("UseExecutorsFromExpensesInReport");

			#region Приседания

			var taskExecutorQueryable = dc.TaskExecutors;
			var taskExpenseQueryable = dc.TaskExpenses;
			var taskLifetimeQueryable = query;
			var scheduleQueryable =
				tasks.Select(t => new { TaskId = t.Id, Schedule = t.Service.Schedule });

			// Produces one transition per lifetime record per executor. For example, a status
			// change on a task with three executors becomes three transitions, one credited to
			// each executor.
			var taskTransitionsA =
				taskLifetimeQueryable.Join(taskExecutorQueryable,
										   th => th.TaskId,
										   ae => ae.TaskId,
										   (th, ae) => new UserTransition
													   {
														   User = ae.User,
														   TaskId = ae.TaskId,
														   StartStatusDate = th.OldStatusDate,
														   StartStatus = th.OldStatus,
														   EndStatusDate = th.Date,
														   EndStatus = th.Status
													   }).ToList();

			IEnumerable<UserTransition> taskTransitions;

			if (_useExecutorsFromExpenses)
			{
				var taskTransitionsB =
					taskLifetimeQueryable.Join(taskExpenseQueryable,
											   th => th.TaskId,
											   ae => ae.TaskId,
											   (th, ae) => new UserTransition
														   {
															   User = ae.User,
															   TaskId = ae.TaskId,
															   StartStatusDate = th.OldStatusDate,
															   StartStatus = th.OldStatus,
															   EndStatusDate = th.Date,
															   EndStatus = th.Status
														   }).ToList();

				// Union drops transitions that are equal under UserTransition's equality, so a
				// user found both as an executor and on an expense can collapse to one entry when
				// the two are equal.
				taskTransitions = taskTransitionsA.Union(taskTransitionsB);
			}
			else
			{
				taskTransitions = taskTransitionsA;
			}

			var tasksIds = tasks.Select(t => t.Id);

			taskTransitions = taskTransitions.InRange(t => t.TaskId, 2000, tasksIds).AsQueryable();

			var taskTransitionsGroups = taskTransitions.GroupBy(at => at.User);

			var groups = new List<UserTask>();

			// Rounds a TimeSpan to whole minutes for display and returns null for any other value.
			// See the same formatter in ConvertQueryToResult for worked figures.
			Func<object, object> timeFormatter = (raw) =>
			{
				if (!(raw is TimeSpan))
					return null;
				var minutes = ((TimeSpan)raw).TotalMinutes;
				var seconds = ((TimeSpan)raw).Seconds;

				if (seconds >= 30)
				{
					minutes++;
				}

				if (seconds > 0 && minutes < 1 && seconds < 30)
				{
					minutes = 1;
				}

				return FormatHelper.MinutesToHoursMinutes((long)minutes);
			};
			
			var rebuild = !string.IsNullOrEmpty(State["tb_orderby"]);

			var order = (State["tb_orderby"] ?? "").Split(',');

			foreach (var grr in taskTransitionsGroups)
			{
				var userGroup = grr;

				var row = new StatusTimeSpentReportTableRow();
				var taskGroupRows = new Dictionary<string, TimeSpan?>();

				// Each user's transitions are split per task, so each child row covers one task
				// for that executor.
				foreach (var etg in userGroup.GroupBy(etg => etg.TaskId))
				{
					var taskTransitionsGroup = etg;

					var r = new StatusTimeSpentReportTableRow();

					r.Cells = new List<ReportTableCell>(new ReportTableCell[statuses.Count() + 1]);

					r.Cells[0] = new ReportTableCell
					             {
						             IndicatorId = "Task",
						             RawValue =
							             "<a id='taskid_" + taskTransitionsGroup.Key + "' href='Task/View/" +
							             taskTransitionsGroup.Key + "'>" + taskTransitionsGroup.Key + "</a>"
					             };
					var sumTaskRow = new TimeSpan();
					foreach (var status in statuses)
					{
						var reportColName = string.Format("status{0}", status.Id);
						var reportColId = Array.IndexOf(colIds, reportColName) + 1;

						var raw = new TimeSpan();
						// Because && binds tighter than ||, a transition matches when it left this
						// status, or when it has no starting status and entered this status.
						var statusDurations = taskTransitionsGroup.Where(ttg => ttg.StartStatus != null && ttg.StartStatus.Id == status.Id
							|| ttg.StartStatus == null && ttg.EndStatus.Id == status.Id);

						if (statusDurations.Count() > 0)
						{
							foreach (var statusDuration in statusDurations)
							{
								// scheduleQueryable is still a query here, so each lookup is a
								// separate database round trip.
								var schedule = scheduleQueryable.FirstOrDefault(ts => ts.TaskId == statusDuration.TaskId);

								raw += GetStatusDuration(new Interval<DateTime>(dateStart, dateEnd), schedule != null ? schedule.Schedule : null,
									new Interval<DateTime>(statusDuration.StartStatusDate.GetValueOrDefault(), statusDuration.EndStatusDate));
							}
						}
						else
						{
							raw = new TimeSpan(0);
						}

						// When the task is still in this status, the time from its latest change
						// up to now, or to dateEnd for a past period, is added on top of the
						// closed intervals.
						var current = tasks.First(t => taskTransitionsGroup.Key == t.Id);

						if (current.Status.Id == status.Id)
						{
							var lastChange = current.Status.TaskLifetimes.OrderByDescending(tlt => tlt.Id).First();

							var schedule = scheduleQueryable.FirstOrDefault(ts => ts.TaskId == current.Id);

							var dateto = dateEnd.Date >= DateTime.Now.Date ? DateTime.Now : dateEnd;

							raw += GetStatusDuration(new Interval<DateTime>(dateStart, dateto), schedule != null ? schedule.Schedule : null,
								new Interval<DateTime>(lastChange.Date, dateto));
						}

						// The cell goes to the column's position in colIds plus one, because slot
						// 0 holds the task link.
						r.Cells[reportColId] = new ReportTableCell
						                       {
							                       IndicatorId = reportColName,
							                       RawValue = raw,
							                       Format = timeFormatter
						                       };

						sumTaskRow = sumTaskRow + raw;

                        if (taskGroupRows.ContainsKey(reportColName))
                        {
                            taskGroupRows[reportColName] += raw;
                        }
                        else
                        {
                            taskGroupRows.Add(reportColName, raw);
                        }
					}

					// Tasks with no time in any visible status are left out of the executor's
					// child rows.
					if (sumTaskRow.Ticks > 0)
					{
						row.ChildRows.Add(r);
					}
				}

				if (rebuild)
				{
					row.ChildRows = Order(row.ChildRows.ToList(), order);
				}

				var sum = new TimeSpan();

				// The executor row has one cell for the name plus one per status seen in
				// taskGroupRows.
				row.Cells = new List<ReportTableCell>(new ReportTableCell[taskGroupRows.Count + 1]);

				row.Cells[0] = new ReportTableCell
				{
					IndicatorId = "Name",
					RawValue = grr.Key.Name
				};

				foreach (var taskGroupRow in taskGroupRows)
				{
					var reportColId = Array.IndexOf(colIds, taskGroupRow.Key) + 1;

					row.Cells[reportColId] = new ReportTableCell
					{
						IndicatorId = taskGroupRow.Key,
						RawValue = taskGroupRow.Value,
						Format = timeFormatter
					};

					sum += taskGroupRow.Value.GetValueOrDefault();
				}

                if (sum.Ticks > 0)
                {
                    rows.Add(row);
                }
			}

			if (rebuild)
			{
				rows = Order(rows, order);
			}

			return rows.AsQueryable();

			#endregion
		}

	    /// <summary>
	    /// Builds one row per executor, with per-status totals and one child row per task. First
	    /// the lifetime records are paired with executors, and optionally with expense users. They
	    /// are then matched to the filtered tasks and their schedules, each transition's clipped
	    /// duration is computed once, and everything is grouped by user and then by task. Tasks and
	    /// executors whose total is zero are skipped, and rows are sorted in memory when tb_orderby
	    /// is set.
	    /// </summary>
	    protected override IQueryable ConvertQueryToResult(AlraNixDataContext dc, IQueryable<TaskLifetime> query)
	    {
		    var userTimeZoneInfo = Identity.GetTimeZoneInfo();

		    var header = new List<Tuple<string, string>>();
		    // Status column ids in the user's column order, without the Name column. A column's
		    // position in this array plus one is its cell index.
		    var colIds = VisibleColumns.Where(vc => vc.Id != "Name").OrderBy(c => c.Order).Select(vc => vc.Id).ToArray();
		    // Only statuses whose column is visible are computed; hidden statuses get no cells at
		    // all.
		    var statuses = _statuses.Where(s => colIds.Contains("status" + s.Id)).ToList();

		    ViewData["header"] = header;
		    // The first header column is the executor name. CreateDataTable turns each header
		    // entry into a DataTable column, with the caption as its title.
		    header.Add(new Tuple<string, string>("Name", HtmlHelper.Resource("Task.Executors")));

		    foreach (var col in VisibleColumns)
		    {
			    header.Add(new Tuple<string, string>(col.Id, col.Title));
		    }

		    ViewData["VisibleColumns"] = VisibleColumns;

		    var rows = new List<StatusTimeSpentReportTableRow>();

		    // Without a generateReport or stateid request value and outside an Excel export, the
		    // header is prepared and an empty list is returned, so opening the page runs no report
		    // queries.
		    if (string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "generateReport")) &&
		        string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "stateid")) &&
		        !ViewData.ContainsKey("excel"))
		    {
			    return rows.AsQueryable();
		    }

		    var taskExecutorQueryable = dc.TaskExecutors;
		    var taskExpenseQueryable = dc.TaskExpenses;
		    var taskLifetimeQueryable = query;

		    // Materialised once here so that the joins and lookups below run in memory instead of
		    // querying per row.
		    var scheduleQueryable =
			    tasks.Select(t => new {TaskId = t.Id, Schedule = t.Service.Schedule}).ToList();

		    var tasksIds = tasks.Select(t => t.Id).ToList();

		    // Any non-empty tb_orderby switches on the in-memory sort of both child rows and
		    // executor rows.
		    var rebuild = !string.IsNullOrEmpty(State["tb_orderby"]);

		    var order = (State["tb_orderby"] ?? "").Split(',');

			// One transition per lifetime record per executor of that task. A status change on a
			// task with two executors gives two transitions, and each executor is credited with
			// the full interval.
			var task2 = taskLifetimeQueryable
				.Join(taskExecutorQueryable,
					th => th.TaskId,
					ae => ae.TaskId,
					(th, ae) => new UserTransition
					{
						User = ae.User,
						TaskId = ae.TaskId,
						StartStatusDate = th.OldStatusDate,
						StartStatus = th.OldStatus,
						EndStatusDate = th.Date,
						EndStatus = th.Status
					}).ToList();

			IEnumerable<UserTransition> task1;

			if (_useExecutorsFromExpenses)
			{
				var taskTransitionsB =
					taskLifetimeQueryable.Join(taskExpenseQueryable,
						th => th.TaskId,
						ae => ae.TaskId,
						(th, ae) => new UserTransition
						{
							User = ae.User,
							TaskId = ae.TaskId,
							StartStatusDate = th.OldStatusDate,
							StartStatus = th.OldStatus,
							EndStatusDate = th.Date,
							EndStatus = th.Status
						}).ToList();

				// Union removes transitions that are equal under UserTransition's equality before
				// expense users are added to the executors.
				task1 = task2.Union(taskTransitionsB);
			}
			else
			{
				task1 = task2;
			}

		    // Rounds to whole minutes using the seconds component. For 90 min 30 s, TotalMinutes
		    // is 90.5 and the seconds are 30, giving 91.5, which is cut to 91. For 90 min 24 s it
		    // stays 90.4, giving 90. A nonzero span under a minute with under 30 s, such as 20 s,
		    // becomes 1. Values that are not a TimeSpan give null.
		    Func< object, object > timeFormatter = (raw) =>
		    {
			    if (!(raw is TimeSpan))
				    return null;
			    var minutes = ((TimeSpan)raw).TotalMinutes;
			    var seconds = ((TimeSpan)raw).Seconds;

			    if (seconds >= 30)
			    {
				    minutes++;
			    }

			    if (seconds > 0 && minutes < 1 && seconds < 30)
			    {
				    minutes = 1;
			    }

			    return FormatHelper.MinutesToHoursMinutes((long)minutes);
		    };

		    // The surviving task ids and a count of 2000 are passed to InRange along with the task
		    // id selector.
		    var taskTransitions = task1.InRange(t => t.TaskId, 2000, tasksIds).ToList();

		    // Inner join with the materialised task list. It attaches each task's service schedule
		    // and drops transitions whose task did not pass the rights and filter checks in
		    // GenerateQuery.
		    var join = scheduleQueryable.Join(taskTransitions, u => u.TaskId, res => res.TaskId,
			    (sche, at) => new
			                  {
				                  User = at.User,
				                  TaskId = sche.TaskId,
				                  Schedule = sche.Schedule,
				                  StartStatusDate = at.StartStatusDate,
				                  StartStatus = at.StartStatus,
				                  EndStatusDate = at.EndStatusDate,
				                  EndStatus = at.EndStatus,
			                  })
			    .ToList();

		    // Each transition's duration is clipped to [dateStart, dateEnd] and computed once
		    // here, so GetTimeDuration only sums stored values.
		    var tTransitions = join.Select(at => new UserTransition1()
		                                    {
			                                    User = at.User,
			                                    TaskId = at.TaskId,
			                                    Schedule = at.Schedule,
			                                    StartStatusDate = at.StartStatusDate,
			                                    StartStatus = at.StartStatus,
			                                    EndStatusDate = at.EndStatusDate,
			                                    EndStatus = at.EndStatus,
			                                    StatusDuration = GetStatusDuration(new Interval<DateTime>(dateStart, dateEnd), at.Schedule, new Interval<DateTime>(at.StartStatusDate.GetValueOrDefault(), at.EndStatusDate), userTimeZoneInfo)
		                                    }).ToList();

			// One entry per visible status, holding its cell id, its cell position and its status
			// id, sorted by position so cells come out in column order.
			var columns = statuses.Select(c => new {IndicatorId = string.Format("status{0}", c.Id), Position = Array.IndexOf(colIds, string.Format("status{0}", c.Id)) + 1, c.Id}).OrderBy(x => x.Position).ToList();

		    // Groups by the User object, so one executor row is produced per distinct user value
		    // under its equality.
		    var taskTransitionsGroups = tTransitions.GroupBy(at => at.User);

		    foreach (var grr in taskTransitionsGroups)
		    {
			    var userGroup = grr;

			    var row = new StatusTimeSpentReportTableRow();
			    // One zero total per column, so the join below always finds a partner and keeps
			    // this list's order.
			    var taskGroupRows = columns.Select(x => new { IndicatorId = x.IndicatorId, TimeDuration = new TimeSpan(0)}).ToList();

			    foreach (var etg in userGroup.GroupBy(etg => etg.TaskId))
			    {
				    var taskTransitionsGroup = etg;

					// Only this executor's transitions of the task are taken, so other executors'
					// copies of the same records are not counted again.
					var transition = taskTransitionsGroup.ToList();

				    var r = new StatusTimeSpentReportTableRow();

				    // Time per status column for this task, computed by GetTimeDuration from this
				    // executor's transitions plus the open interval of the task's current status.
				    var taskRows = columns.Select(x => new
				                                            {
					                                            IndicatorId = x.IndicatorId,
					                                            TimeDuration = GetTimeDuration(x.Id, transition, tasks, taskTransitionsGroup.Key, userTimeZoneInfo)
				                                            }).ToList();

				    // Adds the task's times to the executor's running totals column by column. For
				    // example, a total of 2 h for a status plus 30 min from this task gives 2 h 30
				    // min.
				    taskGroupRows = taskGroupRows.Join(
					    taskRows,
					    p1 => p1.IndicatorId, 
					    p2 => p2.IndicatorId, 
					    (p, t) => new
					              {
						              p.IndicatorId,
						              TimeDuration = p.TimeDuration + t.TimeDuration
					              }).ToList();

				    // The task's time summed over all visible statuses; it decides whether the
				    // task gets a child row.
				    var taskSum = new TimeSpan(taskRows.Sum(r => r.TimeDuration.Ticks));

				    if (taskSum.Ticks > 0)
				    {
					    // First child cell: a link to the task's view page. Its id taskid_<number>
					    // makes it addressable from the page.
					    var cells = new ReportTableCell()
					                {
						                IndicatorId = "Task",
						                RawValue =
							                "<a id='taskid_" + taskTransitionsGroup.Key +
							                "' href='Task/View/" + taskTransitionsGroup.Key +
							                "'>" + taskTransitionsGroup.Key + "</a>"
					                };

					    var cells2 = taskRows.Select(x => new ReportTableCell
					                                      {
						                                      IndicatorId = x.IndicatorId,
						                                      RawValue = x.TimeDuration,
						                                      Format = timeFormatter
					                                      }).ToList();
					    // The link goes first so that the cell order matches the header, where
					    // slot 0 is the name column.
					    cells2.Insert(0, cells);

						r.Cells = new List<ReportTableCell>(cells2);

					    row.ChildRows.Add(r);
					}
				}
			    // Child rows are sorted within each executor; executors themselves are sorted further
			    // down.
			    if (rebuild)
			    {
				    row.ChildRows = Order(row.ChildRows.ToList(), order);
			    }

			    // The executor's total over all columns. A total of zero drops the executor even
			    // though the row was built.
			    var taskGroupSum = new TimeSpan(taskGroupRows.Sum(r => r.TimeDuration.Ticks));

			    var cell = new ReportTableCell
			    {
				    IndicatorId = "Name",
				    RawValue = grr.Key.Name
			    };

			    var cell2 = taskGroupRows.Select(x=> new ReportTableCell
			                                            {
				                                            IndicatorId = x.IndicatorId,
				                                            RawValue = x.TimeDuration,
				                                            Format = timeFormatter
				                                            
			                                            }).ToList();

			    cell2.Insert(0, cell);

			    row.Cells = new List<ReportTableCell>(cell2);
				// Executors with no time in any visible status within the period are left out.
				if (taskGroupSum.Ticks > 0)
				{
					rows.Add(row);
				}
			}
		    // Executors are sorted with the same tb_orderby conditions used for their child rows.
		    if (rebuild)
		    {
			    rows = Order(rows, order);
		    }

		    return rows.AsQueryable();
	    }

	    /// <summary>
	    /// Sums, for one task and one status, the stored durations of this executor's transitions
	    /// in that status. If the task is currently in the status, it also adds the time since the
	    /// task last entered it. That open interval is measured with the schedule of the first
	    /// transition, which is the task's schedule because all transitions here share one task.
	    /// </summary>
	    private TimeSpan GetTimeDuration(int statusId, List<UserTransition1> transition, IQueryable<Task> tasks, int taskId, TimeZoneInfo userTimeZoneInfo)
	    {
		    // Because && binds tighter than ||, a transition counts when it started in this
		    // status, or when it has no start status and ended in it.
		    var statusDurations = transition.Where(ttg => ttg.StartStatus != null && ttg.StartStatus.Id == statusId
		                                                  || ttg.StartStatus == null && ttg.EndStatus.Id == statusId);
		    // Summed in ticks, then turned back into a TimeSpan. With no matching transitions this
		    // is zero.
		    var raw = statusDurations.Count() > 0 ? new TimeSpan(statusDurations.Sum(r => r.StatusDuration.Ticks)) : new TimeSpan(0);

		    // Runs a database query for each status column of each task. It yields the date of the
		    // latest lifetime record, by highest Id, that moved the task into this status, but
		    // only when the task's current status is this one, and null otherwise.
		    var current = tasks.Where(s => s.StatusId == statusId && s.Id == taskId).SelectMany(s => s.TaskLifetimes.Where(s => s.StatusId == statusId))
			    .OrderByDescending(tlt => tlt.Id).Select(s => (DateTime?)s.Date).FirstOrDefault();

				if (current.HasValue)
				{
					// For a period that reaches today or later, the open interval ends now.
					// Otherwise it ends at dateEnd. For example, with a period ending on the 31st
					// viewed on the 15th at 10:00, the interval ends on the 15th at 10:00.
					var dateto = dateEnd.Date >= DateTime.Now.Date ? DateTime.Now : dateEnd;

					// The interval is clipped to [dateStart, dateto]. Without a schedule, a task
					// in this status since 10:00 yesterday, viewed at 10:00 today, gains 24 h.
					raw += GetStatusDuration(new Interval<DateTime>(dateStart, dateto), transition.First().Schedule,
						new Interval<DateTime>(current.Value, dateto), userTimeZoneInfo);
				}
				return raw;
	    }

	    /// <summary>
	    /// Prepares the column editor. It loads the statuses that CreateColumns needs and publishes
	    /// the period dates, both localised and invariant, before the base class builds the column
	    /// list.
	    /// </summary>
	    public override void EditColumns()
		{
			var dc = new AlraNixDataContext();

			_statuses = dc.Status.Where(s => !s.IsFinal && !s.IsFixed).ToList();

			bool tb_fromtoday = false;
			// The flag is on when the stored value contains "True". It makes the end date always
			// today.
			if (State["tb_fromtoday"] != null)
			{
				tb_fromtoday = State["tb_fromtoday"].Contains("True");
			}

			ViewData["tb_fromtoday"] = tb_fromtoday;

			// With no stored start date, the period starts three months before today.
			var startDate = State["tb_startdate"] ??
				DateTime.Now.Date.AddMonths(-3).ToDateStringInvariant();

			var startDateValue = startDate;

			// The end date comes from tb_enddate when the flag is off, and falls back to today
			// when nothing is stored.
			var endDateValue = tb_fromtoday ? DateTime.Now.Date.ToDateStringInvariant() : (State["tb_enddate"] ?? DateTime.Now.Date.ToDateStringInvariant());

		    ViewData["tb_startdate"] = FormatHelper.ToDateTime(startDate).ToDateString();
			ViewData["tb_startdateInvariant"] = startDate;
			ViewData["tb_enddate"] = FormatHelper.ToDateTime(endDateValue).ToDateString();
			ViewData["tb_enddateInvariant"] = endDateValue;
			
			base.EditColumns();
		}

		/// <summary>
		/// Opens a saved filter in a popup without the layout. The filter is loaded by the
		/// request's stateid, deserialised into State and the task filter, and the flags that
		/// control saving from the popup are set.
		/// </summary>
		public override void EditFilter()
		{
			using (var dc = new AlraNixDataContext())
			{
				if (string.IsNullOrEmpty(TemplatePath))
				{
					TemplatePath = FilterTemplatePath;
				}

				LayoutPath = "none";

				var stateId = 0;
				// An invalid or missing stateid leaves 0, which matches no saved filter, so an
				// empty state is used.
				int.TryParse(RequestHelper.QueryForm(Request, "stateid"), out stateId);

				// render is true so that the service and category lists the popup shows are
				// loaded.
				CreateFilterConditions(dc, true);

				// Only common filters, which have no UserId, or the current user's own filters can
				// be opened.
				var filter = dc.Set<Filter>().FirstOrDefault(f => f.Id == stateId && (f.UserId == null || f.UserId == Identity.Id));
				var state = StateHelper.DeserializeState(filter?.SerializeFilter ?? string.Empty);
				_taskFilter.Init(state);

				State = state;

				if (FilterApplied(State))
				{
					ViewData["FilterApplied"] = true;
				}

				ViewData["FilterName"] =
					(filter?.Name ?? string.Empty).EscapeQuotes();
				ViewData["Filter"] = _taskFilter;
				ViewData["EditFilterId"] = stateId;
				// A missing filter counts as common, so saving it then needs the editfilters role.
				var isCommon = filter != null ? !filter.UserId.HasValue : true;
				// Saving is allowed for a personal filter, or for a common one when the user has
				// editfilters. In both cases the table state service must also permit saving from
				// the popup for this controller and action.
				ViewData["CanSaveFromPopup"] = ((!isCommon || isCommon && Principal.IsInRole("editfilters")) &&
												_tableStateService.CanSaveFromPopup(TableState.ControllerName, TableState.ActionName));
				ViewData["IsCommonFilter"] = isCommon.ToString();

				RenderView();
			}
		}

		/// <summary>
		/// Renders the filter popup for the current table state. It repeats the ProcessTable
		/// start-up order (state, custom init, conditions, columns, filter) so that the conditions
		/// hold the current values.
		/// </summary>
		public override void LoadFilter()
		{
			using (var dc = new AlraNixDataContext())
			{
				if (string.IsNullOrEmpty(TemplatePath))
				{
					TemplatePath = FilterTemplatePath;
				}

				LayoutPath = "none";

				InitState();
				CustomInit(dc);

				CreateFilterConditions(dc, true);
				InitColumns();
				InitFilter();

				if (FilterApplied(State))
				{
					ViewData["FilterApplied"] = true;
				}

				ViewData["CanSaveFromPopup"] = ((!TableState.IsCommonFilter || TableState.IsCommonFilter && Principal.IsInRole("editfilters")) &&
												_tableStateService.CanSaveFromPopup(TableState.ControllerName, TableState.ActionName));
				ViewData["IsCommonFilter"] = TableState.IsCommonFilter;

				RenderView();
			}
		}

		/// <summary>
		/// Sets the period and returns the lifetime records that overlap it, and fills tasks with
		/// the tasks behind those records after rights and filter checks. When no report is
		/// requested, both come back empty.
		/// </summary>
		protected override IQueryable<TaskLifetime> GenerateQuery(AlraNixDataContext dc, bool generateReport)
		{
			// The period is read from State as a ReportPeriodType.Period. dateStart and dateEnd
			// take the earliest start and the latest end over the intervals.
			var intervals =
				new ReportDesignerPeriod(State) { Type = ReportPeriodType.Period }.GetCurrentIntervals().ToArray();

			dateStart = intervals.Min(iv => iv.Min);
			dateEnd = intervals.Max(iv => iv.Max);

			if (generateReport)
			{
				// A record spans from OldStatusDate to Date. It is kept if it covers the whole
				// period, starts inside it, or ends inside it. For a period from the 1st to the
				// 31st, a record from the 20th of the previous month to the 10th passes on the
				// third test. Records without a status or an old status are excluded.
				var taskLifetimes = dc.TaskLifetimes.Where(th => th.StatusId != null)
                    .Where(th => th.OldStatus != null)
					.Where(tl => (tl.OldStatusDate.Value.Date <= dateStart && tl.Date >= dateEnd) ||
							(tl.OldStatusDate >= dateStart && tl.OldStatusDate <= dateEnd) ||
							(tl.Date >= dateStart && tl.Date <= dateEnd));

				foreach (var group in taskLifetimes)
				{

				}

				// Tasks are limited to those that own at least one overlapping record.
				tasks = dc.Tasks.Where(s => taskLifetimes.Select(tl => tl.TaskId).Contains(s.Id));
                // Only users in the browsedatawithrightsinreports role have their tasks narrowed
                // by TaskService.FilterTasksByUser.
                tasks = Principal.IsInRole("browsedatawithrightsinreports") ? TaskService.FilterTasksByUser(dc, tasks, Identity) : tasks;
				// The user's filter conditions apply to tasks, not to the lifetime records.
				tasks = _taskFilter.ApplyFilter(tasks.AsQueryable());


                // The returned records are not narrowed by the rights and filter checks.
                // ConvertQueryToResult narrows them by joining with tasks.
                return taskLifetimes;
			}

			// Both outputs are empty, and ConvertQueryToResult returns early in this case.
			tasks = Enumerable.Empty<Task>().AsQueryable();
			return Enumerable.Empty<TaskLifetime>().AsQueryable();
		}

		/// <summary>
		/// Adds one column per loaded status, so _statuses must already be filled by InitState.
		/// </summary>
		protected override void CreateColumns(AlraNixDataContext dc)
		{
			var groupedColumns = new Dictionary<string, List<Column>>();

			foreach (var status in _statuses)
			{
                // The column id status<id> is the key that cells, colIds and the sort conditions
                // all use.
                var column = new Column(string.Format("status{0}", status.Id), status.Name, 5);

                column.ExcelDataType = "datetime";
                column.ExcelWidth = 50;

                Columns.Add(column);
			}

			ViewData["DefaultColumns"] = Columns;
		}

		/// <summary>
		/// Chooses the template. A nolayout request value gives the bare table partial with no
		/// layout, and otherwise the full list page is used. Values already set are kept.
		/// </summary>
		public override void List()
		{
            ViewData["ReportName"] = HtmlHelper.Resource("Reports.StatusTimeSpent");

			if (string.IsNullOrEmpty(LayoutPath) && !string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "nolayout")))
			{
				LayoutPath = "none";
			}

			if (string.IsNullOrEmpty(TemplatePath))
			{
				if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "nolayout")))
				{
					TemplatePath = TablePartialTemplatePath;
				}
				else
				{
					TemplatePath = "~/views/statustimespentreport/list.haml";
				}
			}

			base.List();
		}

        /// <summary>
        /// Passes the tb_taskfiltersetting cookie to the filter settings, with a flag telling
        /// whether the cookie was present.
        /// </summary>
        protected override void CustomInit(AlraNixDataContext dc)
        {
            var settingSerialized = Request.Cookies["tb_taskfiltersetting"];
            Domain.Models.Filter.SetCurrentSetting(dc, ViewData, settingSerialized != null, settingSerialized ?? string.Empty, Identity.Id);
        }

        /// <summary>
        /// Registers every task filter condition. When render is false, as in ProcessTable, the
        /// service and category lists stay null, so only the conditions are built and no lists are
        /// loaded for display.
        /// </summary>
        protected override void CreateFilterConditions(AlraNixDataContext dc, bool render)
		{
			var timeZoneInfo = Identity.GetTimeZoneInfo();

            _taskFilter.Conditions.Add(new SelectFilterCondition<Task>("statusid", HtmlHelper.Resource("Task.Status"), dc.Status.OrderBy(s => s.SortOrder)));

            _taskFilter.Conditions.Add(new SelectFilterCondition<Task>("priorityid", HtmlHelper.Resource("Task.Priority"), dc.Priorities.OrderBy(p => p.SortOrder)));

            _taskFilter.Conditions.Add(new DateFilterCondition<Task>("deadline", HtmlHelper.Resource("Task.ExecuteTime"), timeZoneInfo));

            _taskFilter.Conditions.Add(new DateFilterCondition<Task>("ResolutionDateFact", HtmlHelper.Resource("Task.ResolutionDateFactShort"), timeZoneInfo));

            _taskFilter.Conditions.Add(new NumericFilterCondition<Task>("id", HtmlHelper.Resource("Task.Number")));

            _taskFilter.Conditions.Add(new StringFilterCondition<Task>("name", HtmlHelper.Resource("Task.Name")));

            _taskFilter.Conditions.Add(new StringFilterCondition<Task>("description", HtmlHelper.Resource("Task.Description")));
            
            IQueryable<Service> services = null;
            IQueryable<Category> categories = null;
            if (render)
            {
	            // The ids of services the user is linked to that are neither deleted nor archived,
	            // joined into one comma-separated string that SDF_SplitString splits on the
	            // database side.
	            string sids = string.Join(",", dc.ServiceUserSimplyViews.Where(su => su.UserId == Identity.Id && !su.IsDeleted && !su.ServiceIsArchive)
		            .Select(su => su.ServiceId).Distinct().ToList());

	            // Each matched service's Path is split on '|' into ids, which also brings in every
	            // id along that path. For example, a path "|1|4|9|" yields 1, 4 and 9. A
	            // non-numeric segment makes Convert.ToInt32 throw.
	            var serviceIds = dc.Services.Where(s => dc.SDF_SplitString(sids, ',').Where(ss => ss.part != null).Any(ss => ss.part == s.Id.ToString())).Select(s => s.Path).ToList()
		            .SelectMany(s => s.Split('|').Where(id => !string.IsNullOrWhiteSpace(id)).Select(id => Convert.ToInt32(id))).Distinct();

	            services = dc.Services.Where(s => serviceIds.Contains(s.Id)).OrderBy(s => s.OrderNumber);
				categories = dc.Categories.AsQueryable();
            }

            _taskFilter.Conditions.Add(new ServiceFilterConditionNew<Task>("Service.Path", HtmlHelper.Resource("Task.Service"), services, "service.ivp/Search"));

			_taskFilter.Conditions.Add(new ServiceOwnerFilterCondition<Task, User>("Service.ServiceOwners", "UserId", "ServiceId", HtmlHelper.Resource("Filter.ServiceOwner"), dc.Users.OrderBy(u => u.Name), Identity.Id, "user.ivp/findusers/", "user.ivp/select?reset=true&tb_mode=all&tb_serviceid=0"));

			_taskFilter.Conditions.Add(new ServiceOwnerDeputiesFilterCondition<Task, User>("Service.ServiceOwners", "UserId", "ServiceId", HtmlHelper.Resource("Filter.ServiceOwnerDeputies"), dc.Users.OrderBy(u => u.Name), Identity.Id, "user.ivp/findusers/", "user.ivp/select?reset=true&tb_mode=all&tb_serviceid=0"));

			var types = dc.TaskTypes.OrderBy(tt => tt.SortOrder);
			// The type condition is only offered when more than one task type exists.
			if (types.Count() > 1)
			{
				_taskFilter.Conditions.Add(new SelectFilterCondition<Task>("typeid", HtmlHelper.Resource("Task.Type"), types));
			}

            _taskFilter.Conditions.Add(new TaskCategoryFilterCondition("CategoryId", HtmlHelper.Resource("Task.Categories"), categories));

			_taskFilter.Conditions.Add(new UserRelationFilterCondition<Task, User>("TaskExecutors", "UserId", "TaskId", HtmlHelper.Resource("Task.Executors"), dc.Users.OrderBy(u => u.Name), Identity.Id, "service.ivp/findexecutors/0", "user.ivp/select?reset=true&tb_mode=executorsfilter&tb_serviceid=0", false));

            _taskFilter.Conditions.Add(new SelectFilterCondition<Task>("executorgroupid", HtmlHelper.Resource("Task.ExecutorGroup"), dc.ExecutorGroups.OrderByDescending(s => s.Name)));

			_taskFilter.Conditions.Add(new UserRelationCoordinationFilterCondition("TaskCoordinators", "UserId", "TaskId", HtmlHelper.Resource("Task.NeedCoordination"), dc.Users.OrderBy(u => u.Name), Identity.Id, "service.ivp/findcoordinators/0", "user.ivp/select?reset=true&tb_mode=coordinatorsfilter&tb_serviceid=0"));

            _taskFilter.Conditions.Add(new UserSelectFilterCondition<Task, User>("creatorid", HtmlHelper.Resource("Task.Opener"), dc.Users.OrderBy(u => u.Name), Identity.Id, "service.ivp/findparticipants/0", "user.ivp/select?reset=true&tb_mode=participantsfilter&tb_serviceid=0"));

            _taskFilter.Conditions.Add(new NumericFilterCondition<Task>("hours", HtmlHelper.Resource("Task.Hours"), true));

            _taskFilter.Conditions.Add(new DateFilterCondition<Task>("created", HtmlHelper.Resource("Task.CreatedDate"), timeZoneInfo, false));

            _taskFilter.Conditions.Add(new DateFilterCondition<Task>("changed", HtmlHelper.Resource("Task.DateChange"), timeZoneInfo));

			_taskFilter.Conditions.Add(new BoolFilterCondition<Task>("ResolutionOverdue", HtmlHelper.Resource("Task.ResolutionOverdue")));

			_taskFilter.Conditions.Add(new TaskAssetFilterCondition<Task>("TaskAssets", "AssetId", "TaskId", ResourceHelper.GeneralResource("Task.Actives"), render ? dc.Assets.OrderBy(a => a.Name) : null, Identity.Id, "asset.ivp/findassets", "assettable.ivp/select"));

            _taskFilter.Conditions.Add(new DateFilterCondition<Task>("closed", HtmlHelper.Resource("Task.ClosedDate"), Identity.GetTimeZoneInfo(), true, "additional"));

            var companies = dc.Companies.OrderBy(c => c.FullName);

            // Users with showusersall see the full company tree for both company conditions.
            if (Principal.IsInRole("showusersall"))
			{
                _taskFilter.Conditions.Add(new TaskExecutorCompanyFilterCondition("TaskExecutorCompany", HtmlHelper.Resource("Task.DivisionExecutive"), companies, "Path", "FullName", "additional"));
                _taskFilter.Conditions.Add(new TreeFilterCondition<Task>("Creator.Company.Path", HtmlHelper.Resource("Task.UnitApplicant"), dc.Companies.OrderBy(c => c.FullName).Select(c => new PathEntity() { Id = c.Id, Path = c.Path, FullName = c.FullName }), "Path", "FullName", "additional", "company.ivp/Search", "company.ivp/SelectList"));
			}
			else
			{
				// Without showusersall, the applicant-company condition is limited to the user's
				// own company and the companies whose Path starts with it. The condition is left
				// out if the user has no company.
				_taskFilter.Conditions.Add(new TaskExecutorCompanyFilterCondition("TaskExecutorCompany", HtmlHelper.Resource("Task.DivisionExecutive"), companies, "Path", "FullName", "additional", true, "company.ivp/Search"));
			    
                var user = dc.Users.FirstOrDefault(u => u.Id == Identity.Id);
			    if (user != null && user.Company != null)
			    {
			        _taskFilter.Conditions.Add(new TreeFilterCondition<Task>("Creator.Company.Path", HtmlHelper.Resource("Task.UnitApplicant"), 
                        dc.Companies.Where(c => c.Path.StartsWith(user.Company.Path)).OrderBy(c => c.FullName).Select(c => new PathEntity() { Id = c.Id, Path = c.Path, FullName = c.FullName }), "additional"));
			    }
			}

            _taskFilter.Conditions.Add(new UserRelationTaskCoordinatorsFilterCondition("TaskCoordinators", "UserId", "TaskId", HtmlHelper.Resource("Task.Coordinators"), dc.Users.OrderBy(u => u.Name), Identity.Id, "service.ivp/findcoordinators/0", "user.ivp/select?reset=true&tb_mode=coordinatorsfilter&tb_serviceid=0", "additional"));

            _taskFilter.Conditions.Add(new UserRelationFilterCondition<Task, User>("TaskParticipants", "UserId", "TaskId", HtmlHelper.Resource("Task.Observers"), dc.Users.OrderBy(u => u.Name), Identity.Id, "service.ivp/findparticipants/0", "user.ivp/select?reset=true&tb_mode=participantsfilter&tb_serviceid=0", "additional", false));

			_taskFilter.Conditions.Add(new NumericFilterCondition<Task>("price", HtmlHelper.Resource("Task.Price"), true, "additional"));

			_taskFilter.Conditions.Add(new TaskExpensesDateFilterCondition("expensesdate", HtmlHelper.Resource("Task.DateLabor"), "additional"));

			_taskFilter.Conditions.Add(new NumericFilterCondition<Task>("CompletionStatus", HtmlHelper.Resource("Task.Done") + ", %", "additional"));
			
			_taskFilter.Conditions.Add(new ExistsFilterCondition<Task>("TaskFiles", "TaskId", HtmlHelper.Resource("Task.Attachments"), "additional"));

            _taskFilter.Conditions.Add(new DateFilterCondition<Task>("LastStatusChangedDate", HtmlHelper.Resource("Task.LastStatusChangedDate"), Identity.GetTimeZoneInfo(), true, "additional"));

			_taskFilter.Conditions.Add(new BoolFilterCondition<Task>("Escalated", HtmlHelper.Resource("Task.WasEscalate"), "additional"));

			_taskFilter.Conditions.Add(new SelectFilterCondition<Task>("evaluationid", HtmlHelper.Resource("Task.Evaluation"), dc.Evaluations.Where(e => !e.isArchive).OrderBy(e => e.Number), "additional"));

			_taskFilter.Conditions.Add(new TaskViewFilterCondition("taskview", HtmlHelper.Resource("Task.TaskView"), Identity.Id, "additional"));

			_taskFilter.Conditions.Add(new DateFilterCondition<Task>("reactiondate", HtmlHelper.Resource("Task.ReactionDatePlan"), Identity.GetTimeZoneInfo(), true, "additional"));
			_taskFilter.Conditions.Add(new DateFilterCondition<Task>("reactiondatefact", HtmlHelper.Resource("Task.ReactionDateFact"), Identity.GetTimeZoneInfo(), true, "additional"));

			_taskFilter.Conditions.Add(new BoolFilterCondition<Task>("ReactionOverdue", HtmlHelper.Resource("Task.ReactionOverdue"), "additional"));

			_taskFilter.Conditions.Add(new ManualFilterCondition<Task>("manual", HtmlHelper.Resource("Task.More"), "additional"));

			// Each task type field marked ShowAdditionalFields gets a condition keyed
			// Data_<typeId>_<fieldId>, grouped under the type's name. Text fields use the string
			// condition, and other field types get none.
			foreach (var taskType in types)
			{
			    foreach (var field in
			        taskType.TaskTypeFields.Where(ttf => ttf.ShowAdditionalFields))
			    {
			        switch (field.FieldType)
			        {
                        case FieldType.Bool: _taskFilter.Conditions.Add(new XmlBoolFilterCondition(dc, "Data_" + taskType.Id + "_" + field.Id, field.Name, "additional filtertype") { GroupName = taskType.Name }); break;
                        case FieldType.Numeric: _taskFilter.Conditions.Add(new XmlNumericFilterCondition(dc, "Data_" + taskType.Id + "_" + field.Id, field.Name, "additional filtertype") { GroupName = taskType.Name }); break;
                        case FieldType.Date: _taskFilter.Conditions.Add(new XmlDateFilterCondition(dc, "Data_" + taskType.Id + "_" + field.Id, field.Name, timeZoneInfo, "additional filtertype") { GroupName = taskType.Name }); break;
                        case FieldType.Select: _taskFilter.Conditions.Add(new XmlSelectTreeFilterCondition(dc, "Data_" + taskType.Id + "_" + field.Id, field.Name, TaskTypeComboBox.GetActuals(dc).Where(x => x.TaskTypeFieldId == field.Id && x.ParentId == null), "additional filtertype") { GroupName = taskType.Name }); break;
                        case FieldType.String: _taskFilter.Conditions.Add(new XmlStringFilterCondition(dc, "Data_" + taskType.Id + "_" + field.Id, field.Name, "additional filtertype") { GroupName = taskType.Name }); break;
						case FieldType.Text: _taskFilter.Conditions.Add(new XmlStringFilterCondition(dc, "Data_" + taskType.Id + "_" + field.Id, field.Name, "additional filtertype") { GroupName = taskType.Name }); break;
			        }
			    }
			}
		}

        /// <summary>
        /// Fills the Files, Lifetime and ExecutorCompany columns when the table has them, reading
        /// task ids from the Id column. Excel exports get plain text, and the HTML view gets
        /// markup.
        /// </summary>
        protected override void PrepareDataTable(AlraNixDataContext dc, ref DataTable dt)
		{
			var version = SystemFields.GetCurrentVersion(dc);
			var currentUser = dc.Users.FirstOrDefault(u => u.Id == Identity.Id);

			// File names are filled only for Excel, ordered by creation date.
			if (dt.Columns.Contains("Files"))
			{
				foreach (DataRow row in dt.Rows)
				{
					var taskId = Convert.ToInt32(row["Id"]);

					if (ViewData.ContainsKey("excel"))
					{
						row["Files"] = string.Join(", ", dc.TaskFiles.Where(tf => tf.TaskId == taskId).OrderBy(tf => tf.Created).Select(tf => tf.Name).ToArray());
					}
				}
			}

		    // With neither column present, nothing more needs the task ids.
		    if (!dt.Columns.Contains("Lifetime") && !dt.Columns.Contains("ExecutorCompany"))
		    {
		        return;
		    }

		    var tids = new List<int>();

		    foreach (DataRow row in dt.Rows)
		    {
		        tids.Add(Convert.ToInt32(row["Id"]));
		    }

		    // The ids are joined with commas so that SDF_SplitString can match them in one
		    // database query.
		    var sids = string.Join(",", tids.Select(t => t.ToString()).ToArray());

		    if (dt.Columns.Contains("Lifetime"))
		    {
		        var taskLifetimes = dc.TaskLifetimes
		            .Where(tl => dc.SDF_SplitString(sids, ',').Where(ss => ss.part != null).Any(ss => ss.part == tl.TaskId.ToString()))
		            .ToList();

		        if (ViewData.ContainsKey("excel"))
		        {
		            // Both lifetime helpers return values indexed by task id, which each row then
		            // looks up.
		            var lifetimes = Task.GetLifetimesString(taskLifetimes, currentUser, tids.ToArray());

		            foreach (DataRow row in dt.Rows)
		            {
		                row["Lifetime"] = lifetimes[Convert.ToInt32(row["Id"])];
		            }
		        }
		        else
		        {
		            var lifetimes = Task.GetLifetimes(taskLifetimes, currentUser, tids.ToArray());

		            foreach (DataRow row in dt.Rows)
		            {
		                row["Lifetime"] = lifetimes[Convert.ToInt32(row["Id"])];
		            }
		        }
		    }

		    if (dt.Columns.Contains("ExecutorCompany"))
		    {
		        // All executors of the listed tasks are loaded in one query, then split per row in
		        // memory.
		        var executors = dc.TaskExecutors
		            .Where(te => dc.SDF_SplitString(sids, ',').Where(ss => ss.part != null).Any(ss => ss.part == te.TaskId.ToString()))
		            .ToList();

		        foreach (DataRow row in dt.Rows)
		        {
		            var taskId = Convert.ToInt32(row["Id"]);

		            if (ViewData.ContainsKey("excel"))
		            {
		                row["ExecutorCompany"] = string.Join(", ", executors.Where(te => te.TaskId == taskId).OrderBy(te => te.User.Name).Select(te => te.User.Company.FullName).ToArray());
		            }
		            else
		            {
		                // The HTML form shows the short company name, with the full name in the
		                // span's title.
		                row["ExecutorCompany"] = string.Join(", ", executors.Where(te => te.TaskId == taskId).OrderBy(te => te.User.Name).Select(te => string.Format("<span title=\"{1}\">{0}</span>", te.User.Company.Name, te.User.Company.FullName)).ToArray());
		            }
		        }
		    }
		}

		/// <summary>
		/// Loads the statuses on every state initialisation, so CreateColumns and
		/// ConvertQueryToResult have them. On a rebuild request, grouping keys that were not
		/// resubmitted are dropped and the state is saved.
		/// </summary>
		protected override void InitState(string[] excludeList = null)
		{
			base.InitState();

			var dc = new AlraNixDataContext();

			_statuses = dc.Status.Where(s => !s.IsFinal && !s.IsFixed).ToList();

			if (string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "rebuild")))
			{
				return;
			}

			// Keys starting with tb_gr_ that are missing from the request are removed, so
			// unchecked grouping options do not persist.
			foreach (var k in State.AllKeys.Where(k => k.StartsWith("tb_gr_") && !RequestHelper.AllKeys(Request).Contains(k)))
			{
				State.Remove(k);
			}

			// Stored under the controller name plus the action key for the current user.
			StateInitializer.SetState(Name + ActionKey, State, Identity.Id);
		}

		/// <summary>
		/// Renders the save-filter dialog without the layout, and only when SaveFilter is on.
		/// </summary>
		public override void ShowSaveState()
		{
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
		/// Writes the flattened table into an .xls workbook and sends it to the client. The first
		/// two DataTable columns hold grouping keys and are skipped, so DataTable column z becomes
		/// sheet column z - 2.
		/// </summary>
		protected override void ExportTable(DataTable table)
		{
			var tree = new List<TaskReportTree>();

			if (ViewData.Contains("ExcelTree"))
			{
				tree = (List<TaskReportTree>)ViewData["ExcelTree"];
			}

			// HSSF is NPOI's writer for the binary .xls format.
			HSSFWorkbook hssfworkbook = new HSSFWorkbook();
			HSSFSheet sheet = (HSSFSheet)hssfworkbook.CreateSheet("TaskReport");

			var styles = new ExcelCellStyles(ref hssfworkbook);

			var templateStyle = hssfworkbook.CreateCellStyle();
			templateStyle.BorderBottom = BorderStyle.Thin;
			templateStyle.BorderTop = BorderStyle.Thin;
			templateStyle.BorderRight = BorderStyle.Thin;
			templateStyle.BorderLeft = BorderStyle.Thin;
			templateStyle.Alignment = HorizontalAlignment.Left;

			var templateTimeStyle = hssfworkbook.CreateCellStyle();
			templateTimeStyle.BorderBottom = BorderStyle.Thin;
			templateTimeStyle.BorderTop = BorderStyle.Thin;
			templateTimeStyle.BorderRight = BorderStyle.Thin;
			templateTimeStyle.BorderLeft = BorderStyle.Thin;
			templateTimeStyle.Alignment = HorizontalAlignment.Right;

			sheet.CreateRow(0);

			// The header row is row 0. Captions have their HTML tags removed.
			var row = sheet.CreateRow(0);

			sheet.SetActive(true);

			for (var i = 2; i < table.Columns.Count; i++)
			{
				var column = table.Columns[i];

				var cell = row.CreateCell(i - 2);

				cell.SetCellValue(FormatHelper.RemoveTags(column.Caption));

				sheet.SetColumnWidth(i, 5000);

				cell.CellStyle = styles.Header;
				cell.CellStyle.WrapText = true;
			}

			int j = 1;
			// The table has two key columns, one name column and one column per visible column, so
			// z runs from 2 up to colCount + 2.
			var colCount = VisibleColumns.Count();

			foreach (DataRow dtrow in table.Rows)
			{
				var excelRow = sheet.CreateRow(j);

				for (int z = 2; z < colCount + 3; z++)
				{
					var cell = excelRow.CreateCell(z - 2);

					// Empty DataTable cells hold DBNull, whose ToString gives an empty string.
					var content = dtrow[z] != null ? dtrow[z].ToString() : string.Empty;
					cell.SetCellType(CellType.String);
					if (z == 2) // name
					{
						// The regex strips tags such as the expand link, the icon and the task
						// link, leaving the executor name or the task number.
						content = Regex.Replace(content, "<[^>]+>", "");

						// Child rows have an empty groupKey and a set parentGroupKey, so they are
						// indented by four spaces under their executor.
						if (string.IsNullOrEmpty(dtrow[0].ToString()) && !string.IsNullOrEmpty(dtrow[1].ToString()))
						{
							content = string.Format("    {0}", content);
						}

						cell.CellStyle = templateStyle;
					}
					else // timeduration
					{
						// Time cells stay strings in the formatted hours-and-minutes form and are
						// right-aligned.
						cell.CellStyle = templateTimeStyle;
					}
					cell.SetCellValue(content);
				}

				j++;
			}

			sheet.SetColumnWidth(0, 15000);

			sheet.ForceFormulaRecalculation = true;

			// The workbook is written to memory and passed to RenderExcel before the stream is
			// closed.
			var stream = new MemoryStream();
			hssfworkbook.Write(stream);

			RenderExcel(stream, null);

			stream.Close();
		}

		/// <summary>
		/// Formats minutes, adding a day count once the value reaches 24 hours. For example, 1530
		/// minutes is 25 h, so days = 1, 90 minutes remain, and the result is 1 day, 01:30. Under
		/// 24 h it uses MinutesToHoursMinutes, and null gives an empty string.
		/// </summary>
		private static string TimeFormatter(long? minutes)
		{
			if (!minutes.HasValue)
			{
				return string.Empty;
			}

			var hours = (int)Math.Floor((double)(minutes.Value) / (60));

			if (hours >= 24)
			{
				var days = (int)Math.Floor((double)(minutes.Value) / (60 * 24));

				minutes -= (days * 60 * 24);

				hours = (int)Math.Floor((double)(minutes.Value) / (60));

				var realMinutes = (int)minutes.Value - hours * 60;

				return string.Format("{0} {1} {2}:{3}",
											   days, HtmlHelper.Resource("Reports.TimeDays"),
											   FormatHelper.AddLeadingZero(hours, 2),
											   FormatHelper.AddLeadingZero(realMinutes, 2));
			}
			else
			{
				return FormatHelper.MinutesToHoursMinutes(minutes);
			}
		}

		/// <summary>
		/// Sums the time a task spent in a status from its history entries that have an old status,
		/// ordered by Changed. Each entry leaving the status adds Changed minus OldStatusDate. If
		/// the last entry entered the status, the time from it until the controller's construction
		/// time is added. With no such history, Last throws.
		/// </summary>
		private TimeSpan CalculateStatusLength(Task task, Status status)
		{
			var taskHistory = task.TaskHistories.Where(th => th.OldStatus != null).OrderBy(th => th.Changed).ToList();
			var lastStatusChange = taskHistory.Last();
			var timeSpent = default(TimeSpan);

			foreach (var statusDuration in taskHistory.Where(t => t.OldStatus.Id == status.Id))
			{
				timeSpent += statusDuration.Changed - statusDuration.OldStatusDate.GetValueOrDefault();
			}

			if (lastStatusChange.Status.Id == status.Id)
			{
				timeSpent += now - lastStatusChange.Changed;
			}

			return timeSpent;
		}

		/// <summary>
		/// Flattens executor rows and their child task rows into one DataTable. Two leading key
		/// columns link each child to its parent: the parent gets a new Guid in groupKey, and its
		/// children carry that Guid in parentGroupKey. The remaining columns follow the header, so
		/// a cell at index i goes to column i + 2.
		/// </summary>
		protected override DataTable CreateDataTable(AlraNixDataContext dc, IQueryable query)
		{
			var entities = query.Cast<StatusTimeSpentReportTableRow>();
			var header = (List<Tuple<string, string>>)ViewData["header"];

			var dataTable = new DataTable();

			dataTable.Columns.Add(new DataColumn("groupKey"));
			dataTable.Columns.Add(new DataColumn("parentGroupKey"));

			foreach (var item in header)
			{
				var col = new DataColumn(item.Item1);
				col.Caption = item.Item2;
				dataTable.Columns.Add(col);
			}

			foreach (var row in entities)
			{
				var childs = row.ChildRows;

				var dr = dataTable.NewRow();
				var guid = Guid.NewGuid();
				dr[0] = guid;

				for (int i = 0; i < row.Cells.Count; i++)
				{
					ReportTableCell cell = row.Cells[i];

					if (cell.IndicatorId == "Name")
					{
						// The executor name is wrapped in a link that calls expandTaskGroup in the
						// report script to show or hide the child rows.
						dr[i + 2] = string.Format("<a class=\"expand\" href=\"#\" onclick=\"return expandTaskGroup(this);\"><img src=\"img/tree/plus.gif\" class=\"expandico\">{0}</a>", cell.FormatedValue);
					}
					else
					{
						dr[i + 2] = cell.FormatedValue;
					}
				}

				dataTable.Rows.Add(dr);

				if (childs.Count > 0)
				{
					foreach (var t in childs)
					{
						dr = dataTable.NewRow();

						// Child rows leave groupKey empty. ExportTable relies on that to indent
						// them.
						dr[1] = guid;

						for (int i = 0; i < t.Cells.Count; i++)
						{
							ReportTableCell cell = t.Cells[i];

							dr[i + 2] = cell.FormatedValue;
						}

						dataTable.Rows.Add(dr);
					}
				}


			}

			return dataTable;
		}

		/// <summary>
		/// Returns the query unchanged, so paging does not cut the records the rows are built from.
		/// </summary>
		protected override IQueryable<TaskLifetime> Paginate(AlraNixDataContext dc, IQueryable<TaskLifetime> query)
		{
			return query;
		}

		/// <summary>
		/// Reloads state. When "from today" is on, it overwrites tb_enddate and tb_startreportdate
		/// with today, but only for keys that are already stored.
		/// </summary>
		private void InitSTatusTimeState()
		{
			InitState();
			if (State["tb_fromtoday"] != null && State["tb_fromtoday"].Contains("True"))
			{
				if (State["tb_enddate"] != null)
				{
				    State["tb_enddate"] = FormatHelper.ToDateString(DateTime.Now);
				}

                if (State["tb_startreportdate"] != null)
                {
                    State["tb_startreportdate"] = FormatHelper.ToDateString(DateTime.Now);
                }
			}
		}

		/// <summary>
		/// Same date preparation as EditColumns, run after the state is refreshed so that "from
		/// today" dates are current.
		/// </summary>
		public override void LoadColumns()
		{
			InitSTatusTimeState();

			var tb_fromtoday = false;
			if (State["tb_fromtoday"] != null)
			{
				tb_fromtoday = State["tb_fromtoday"].Contains("True");
			}
			ViewData["tb_fromtoday"] = tb_fromtoday;

			var startDate = State["tb_startdate"] ??
							DateTime.Now.Date.AddMonths(-3).ToDateStringInvariant();

			var startDateValue = startDate;
			var endDateValue = tb_fromtoday ? DateTime.Now.Date.ToDateStringInvariant() :
				(State["tb_enddate"] ?? DateTime.Now.Date.ToDateStringInvariant());

		    ViewData["tb_startdate"] = FormatHelper.ToDateTime(startDate).ToDateString();
			ViewData["tb_startdateInvariant"] = startDate;
			ViewData["tb_enddate"] = FormatHelper.ToDateTime(endDateValue).ToDateString();
			ViewData["tb_enddateInvariant"] = endDateValue;
			
			base.LoadColumns();
		}

		/// <summary>
		/// A row is empty when no cell other than Name holds a value that parses as a nonzero
		/// TimeSpan. Null and unparsable values count as empty.
		/// </summary>
		private static bool IsEmptyRow(StatusTimeSpentReportTableRow row)
		{
			var values = row.Cells.Where(x => x.IndicatorId != "Name" && x.RawValue != null).Select(x => x.RawValue);
			foreach (var value in values)
			{
				TimeSpan time;

				if (TimeSpan.TryParse(value.ToString(), out time))
				{
					if (time != default(TimeSpan))
					{
						return false;
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Clips the status interval to the period: the start is the later of the two starts and
		/// the end is the earlier of the two ends. The time is measured by the schedule when there
		/// is one, and is the plain difference otherwise. For example, with a period starting on
		/// the 1st at 00:00, a status from the 25th of the previous month at 10:00 until the 2nd at
		/// 10:00 counts 34 h. Null, zero or negative results, as for an interval wholly outside the
		/// period, become zero.
		/// </summary>
		private static TimeSpan GetStatusDuration(Interval<DateTime> interval, Schedule schedule, Interval<DateTime> statusDuration)
		{
			// ограничиваем диапазон периода
			var start = statusDuration.Min >= interval.Min ? statusDuration.Min : interval.Min;
			var end = statusDuration.Max <= interval.Max ? statusDuration.Max : interval.Max;

			var time = schedule != null ? schedule.GetEstimatedTime(start, end) : end - start;

			if (time == null || time.Value.TotalMinutes <= 0)
			{
				return default(TimeSpan);
			}

			return time.Value;
		}

		/// <summary>
		/// Computes the same clipped and schedule-aware duration as the three-argument overload;
		/// the time zone parameter is accepted here but not read.
		/// </summary>
		private static TimeSpan GetStatusDuration(Interval<DateTime> interval, Schedule schedule, Interval<DateTime> statusDuration, TimeZoneInfo timeZone)
		{
			// ограничиваем диапазон периода
			var start = statusDuration.Min >= interval.Min ? statusDuration.Min : interval.Min;
			var end = statusDuration.Max <= interval.Max ? statusDuration.Max : interval.Max;

			var time = schedule != null ? schedule.GetEstimatedTime(start, end) : end - start;

			if (time == null || time.Value.TotalMinutes <= 0)
			{
				return default(TimeSpan);
			}

			return time.Value;
		}

		/// <summary>
		/// Sorts rows in memory by the comma-separated tb_orderby conditions. Each condition is
		/// lowercased and split on spaces; the first word is a cell id and any second word selects
		/// descending order. The key is the smallest RawValue among the matching cells, and null
		/// when none match. An empty input list is returned as it is.
		/// </summary>
		private List<StatusTimeSpentReportTableRow> Order(List<StatusTimeSpentReportTableRow> rows, string[] conditions)
		{
			IOrderedEnumerable<StatusTimeSpentReportTableRow> definition = null;

			if (conditions.Length > 0)
			{
				var sortparams = conditions[0].ToLower().Split(' ');

				definition = sortparams.Length > 1
								? rows.OrderByDescending(r => r.Cells.Where(c => c.IndicatorId == sortparams[0]).Min(c => c.RawValue))
								: rows.OrderBy(r => r.Cells.Where(c => c.IndicatorId == sortparams[0]).Min(c => c.RawValue));
			}

			if (conditions.Length > 1)
			{
				for (int i = 1; i < conditions.Length; i++)
				{
					var sortparams = conditions[i].ToLower().Split(' ');

					definition =
						sortparams.Length > 1
							? definition.ThenByDescending(r => r.Cells.Where(c => c.IndicatorId == sortparams[0]).Min(c => c.RawValue))
							: definition.ThenBy(r => r.Cells.Where(c => c.IndicatorId == sortparams[0]).Min(c => c.RawValue));
				}
			}

			return definition != null && definition.Any() ? definition.ToList() : rows;
		}

		/// <summary>
		/// Returns the query unchanged because sorting is done on the built rows instead.
		/// </summary>
		protected override IQueryable<TaskLifetime> Order(AlraNixDataContext dc, IQueryable<TaskLifetime> query)
		{
			return query;
		}

		/// <summary>
		/// Runs the whole report. It logs the start and finish when a report is requested, opens
		/// the connection, and does all the reads in one ReadUncommitted transaction. Setup and
		/// query steps run in the order the later steps depend on. Excel requests are exported and
		/// return early, so no finish entry is written for them.
		/// </summary>
		protected override void ProcessTable()
		{
			// Same trigger as the early return in ConvertQueryToResult: a generateReport or
			// stateid request value, or an Excel export.
			var needPrepare = !string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "generateReport")) ||
				!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "stateid")) ||
				ViewData.ContainsKey("excel");

			var reportName = GetReportName();
			var userId = ((IAlraNixIdentity)Principal.Identity).Id;
			using (var dc = new AlraNixDataContext())
			{
				if (needPrepare)
				{
					logger.Log(new LogEventInfo()
					{
						Level = LogLevel.Info,
						Properties =
												{
													{"TypeId", (int)LogMessageType.UserAction},
													{"UserId", userId},
													{"CurrentUrl", RequestHelper.GetRawUrl(Request)},
													{"Timestamp", DateTime.Now},
													{"Message", string.Format("report '{0}' started", reportName)}
												}
					});
				}

				dc.CommandTimeout = 1024; // увеличенное время исполнения запроса
				dc.Database.GetDbConnection().Open();

				using (dc.Database.BeginTransaction(System.Data.IsolationLevel.ReadUncommitted)) // перводим запросы на чтение в нижний уровень блокировок
				{
					// InitState must run before CreateColumns, because it loads the statuses that
					// the columns are built from.
					InitState();
					CustomInit(dc);
					CreateColumns(dc);
					CreateFilterConditions(dc, false);
					InitColumns();
					InitFilter();
					InitPaging();

					var query = GenerateQuery(dc, needPrepare);
					IQueryable result;
					DataTable dataTable;

					try
					{
						query = CustomFilter(dc, query);
						query = FilterRows(dc, query);
						query = Search(query, dc);
						query = Order(dc, query);
						query = Paginate(dc, query);
					}
					catch (ParseException ex)
					{
						ViewData.Exceptions.Add(ex);
						State = DefaultState;
						StateInitializer.SetState(Name + ActionKey, State, Identity.Id);
						query = query.Where(q => false);
					}

					result = ConvertQueryToResult(dc, query);
					dataTable = CreateDataTable(dc, result);

					var allowPopupSave = _tableStateService.CanSaveFromPopup(Name, Action);
					ViewData["AllowPopupSave"] = allowPopupSave;

					if (ViewData.ContainsKey("excel"))
					{
						ExportTable(dataTable);

						return;
					}

					// A state changed in the popup is saved before the table renders.
					if (TableState.SaveFromPopup)
					{
						SaveState(true, TableState.SaveFromPopup);
					}

					ViewData["StateId"] = TableState.StateId;
					ViewData["Entities"] = query;
					ViewData["DataTable"] = dataTable;

					RenderTable(result);
				}

				if (needPrepare)
				{
					logger.Log(new LogEventInfo()
					{
						Level = LogLevel.Info,
						Properties =
											{
												{"TypeId", (int)LogMessageType.UserAction},
												{"UserId", userId},
												{"CurrentUrl", RequestHelper.GetRawUrl(Request)},
												{"Timestamp", DateTime.Now},
												{"Message", string.Format("report '{0}' finished", reportName)}
											}
					});
				}
			}
		}

		/// <summary>
		/// True for a tb_gr_ grouping key that is not present in the current request, the same test
		/// InitState uses to drop keys.
		/// </summary>
		private bool IsStaleGroupKey(string k) => k.StartsWith("tb_gr_") && !RequestHelper.AllKeys(Request).Contains(k);
	}
}

/*
 * Builds a report of task counts per category: when a filter has been applied or columns changed,
 * it filters the tasks and keeps the categories those tasks belong to, plus every category id
 * listed in their Path, ordered by Path. RowAdded then fills each category row from the shared
 * _tasks query with status counts, overdue counts, hours, money and quality columns.
 * PrepareDataTable turns each non-empty cell into a link to the task report, or into a redirect
 * string for Excel export. CustomFilter sets _tasks, which RowAdded reads. The conditions held in
 * _taskFilter drive both the counts and the links.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Common.State;
using AlraNix.Common.Table;
using AlraNix.Domain.Filters;
using AlraNix.Domain.Models;
using AlraNix.Domain.Services;
using AlraNix.Domain.ViewModels;
using AlraNix.Helpers;
using AlraNix.Security;
using AlraNix.Web.Toolkit;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace AlraNix.Mvc.Controllers
{
	[AllowedRole("viewreports")]
	public class CategoryReportController : ReportController<AlraNixDataContext, Category>
	{
		#region PROPERTIES

		protected sealed override string GetReportName()
		{
			return "Category Report";
		}

		protected ISettingsService SettingsService { get; set; }

		protected ITaskService TaskService { get; set; }

		protected ITaskFileService TaskFileService { get; set; }

        protected ITaskAutoAssignService TaskAutoAssignService { get; set; }

        #endregion

        #region FIELDS
        /// <summary>
        /// Tasks left after filtering. It is empty until CustomFilter runs with a filter applied,
        /// so RowAdded then finds no tasks for any category.
        /// </summary>
        private IQueryable<Task> _tasks;

		/// <summary>
		/// Task conditions for the report. They are loaded from the table state in InitFilter or
		/// from a saved filter in EditFilter, and are serialized again into every drill-down link.
		/// </summary>
		readonly Filter<Task> _taskFilter = new Filter<Task>();
		#endregion

		#region CONSTRUCTORS

		/// <summary>
		/// The services are built by hand rather than injected. TaskService takes the other three,
		/// so they must be created before it.
		/// </summary>
		public CategoryReportController()
		{
			ConfiguratorPath = "~/xml/reports/categoryreport.xml";
			SettingsService = new SettingsService();
			TaskFileService = new TaskFileService();
            TaskAutoAssignService = new TaskAutoAssignService();
            TaskService = new TaskService(SettingsService, TaskFileService, TaskAutoAssignService, AppServicesHelper.Services.GetService<AutoMapper.IMapper>());
			FilterTemplatePath = "~/views/categoryreport/filter.haml";
		}
		#endregion

		protected override void CreateFilterConditions(AlraNixDataContext dc, bool render)
		{
			CreateTaskFilterConditions(dc, _taskFilter, render);
		}

		protected override void InitFilter(bool isEmpty = false)
		{
			// The filter is restored from the current table state before it is handed to the view.
			_taskFilter.Init(State);
			ViewData["Filter"] = _taskFilter;
			using (var dc = new AlraNixDataContext())
			{
				// With no saved state, 0 is passed as the state id.
				ViewData["FilterName"] = HtmlHelper.EscapeQuotes(_tableStateService.GetStateName(dc, TableState.StateId ?? 0));
			}
			ViewData["EditFilterId"] = TableState.StateId;
		}

		protected override IQueryable<Category> CustomFilter(AlraNixDataContext dc, IQueryable<Category> query)
		{
			// An empty in-memory query by default, so that RowAdded can still query _tasks when no
			// filter is applied.
			_tasks = new List<Task>().AsQueryable();
			// Rows are produced only after the user applies a filter or changes columns; any other
			// request yields an empty report.
			if (ViewData.Contains("FilterApplied") || ViewData.Contains("ColumnsChanged"))
			{
				_tasks = dc.Tasks;
				// Users with this role see only the tasks that TaskService.FilterTasksByUser lets
				// them see.
				if (Principal.IsInRole("browsedatawithrightsinreports")) _tasks = TaskService.FilterTasksByUser(dc, _tasks, Identity, 0, false);
				_tasks = _taskFilter.ApplyFilter(_tasks);

				// Distinct ids of every category linked to at least one remaining task,
				// materialised so that they can be used in Contains.
				int[] cids = _tasks.SelectMany(x => x.TaskCategories).Select(x => x.CategoryId).Distinct().ToArray();
				// The unfiltered category query is kept so that the path categories can be
				// selected from it later.
				IQueryable<Category> allCategories = query;
				query = query.Where(c => cids.Contains(c.Id));

				// Each matching category's Path is split on '|' in the database and every part is
				// parsed as an id; a Path of "1|4|9" gives 1, 4 and 9, so all categories on that
				// path get a row.
				int[] rootCategories = query
					.SelectMany(c => dc.SDF_SplitString(c.Path, '|').Select(p => int.Parse(p.part)))
					.Distinct().ToArray();

				query = allCategories.Where(c => rootCategories.Contains(c.Id));
				return query;
			}
			else
			{
				// A predicate that is always false keeps the query's type while returning no rows.
				return query.Where(q => false);
			}
		}

		#region OVERRIDES

		protected override void CreateColumns(AlraNixDataContext dc)
		{
			base.CreateColumns(dc);
			CreateColumnGroups();
		}

		private void CreateColumnGroups()
		{
			// The spans must add up to the visible columns: one leading column, one per status
			// plus the total column, then two and two columns for the remaining groups.
			List<ColumnGroup> cGroup = new List<ColumnGroup>{
				new ColumnGroup("", 1),
				new ColumnGroup(ResourceHelper.GeneralResource("Reports.ApplicationsInStatuses"), Statuses.Count+1),
				new ColumnGroup(ResourceHelper.GeneralResource("Reports.BrokenTime"), 2),
				new ColumnGroup(ResourceHelper.GeneralResource("Reports.Stafftime"), 2)
			};

			ViewData["ColumnGroups"] = cGroup;
		}

		protected override void RowAdded(AlraNixDataContext dc, object entity /*T*/, ref DataRow dr)
		{
			Category category = entity as Category;
			if (category == null) return;

			DataTable dt = dr.Table;

			// Loaded into memory once per row. A task linked to several categories is counted in
			// each of their rows.
			List<Task> tasks = _tasks.Where(x => x.TaskCategories.Any(c => c.CategoryId == category.Id)).ToList();

			foreach (Status status in Statuses)
			{
				string columnName = "Status" + status.Id;
				if (dt.Columns.Contains(columnName))
				{
					// A zero count is stored as null, so the cell stays empty and gets no link
					// later.
					int? value = tasks.Count(x => x.StatusId == status.Id);
					dr[columnName] = value > 0 ? value : null;
				}
			}

			// Status-1 holds the total number of tasks in the category; AddLinksFromStatuses
			// parses its id as -1 and therefore adds no status condition to its link.
			if (dt.Columns.Contains("Status-1"))
			{
				dr["Status-1"] = !tasks.Any() ? (int?)null : tasks.Count();
			}

			if (dt.Columns.Contains("reactionoverdue"))
			{
				int? value = tasks.Count(x => x.ReactionOverdue == true);
				dr["reactionoverdue"] = value > 0 ? value : null;
			}

			if (dt.Columns.Contains("resolutionoverdue"))
			{
				int? value = tasks.Count(x => x.ResolutionOverdue == true);
				dr["resolutionoverdue"] = value > 0 ? value : null;
			}

			if (dt.Columns.Contains("hours"))
			{
				// SingleOrDefault throws if more than one active condition matches the column
				// name.
				var timeFilter = _taskFilter.Conditions.SingleOrDefault(c => c.Column == "manual" && c.Active) as ReportsManualFilter<Task>;
				var expensesDateFilter = _taskFilter.Conditions.SingleOrDefault(c => c.Column == "expensesdate" && c.Active) as TaskExpensesDateFilterCondition;

				// By default hours are the sum of the tasks' own Hours values.
				decimal? spentHours = tasks.Where(x => x.Hours.HasValue).Sum(x => x.Hours);
				// An active expenses-date condition replaces that total with the filtered expense
				// minutes over 60; 90 minutes gives 1.5 hours.
				if (expensesDateFilter != null)
				{
					IQueryable<TaskExpense> taskExpenses = expensesDateFilter.FilterExpenses(tasks.SelectMany(x => x.TaskExpenses).AsQueryable());
					spentHours = taskExpenses.Sum(x => x.Minutes / (decimal)60);
				}
				// The manual expression is unwrapped so that it applies to expense rows directly:
				// "TaskExpenses.Any(Minutes>30)" becomes "Minutes>30". Because this runs after the
				// date branch, it takes precedence when both are active.
				if (timeFilter != null && timeFilter.IsExpanses)
				{
					string taskExpressions = timeFilter.GetValue().Replace("TaskExpenses.Any(", "");
					if (taskExpressions[taskExpressions.Length - 1] == ')') taskExpressions = taskExpressions.Substring(0, taskExpressions.Length - 1);
					IQueryable<TaskExpense> taskExpenses = tasks.SelectMany(x => x.TaskExpenses).AsQueryable().Where(taskExpressions);
					spentHours = taskExpenses.Sum(x => x.Minutes / (decimal)60);

				}
				string formatHours = GetTimeFormat(spentHours);
				// Null or zero hours are shown as "0" instead of a formatted time.
				dr["hours"] = spentHours > (decimal)0 ? formatHours : "0";
			}

			if (dt.Columns.Contains("money"))
			{
				var moneyFilter = _taskFilter.Conditions.SingleOrDefault(c => c.Column == "manual" && c.Active) as ReportsManualFilter<Task>;
				var expensesDateFilter = _taskFilter.Conditions.SingleOrDefault(c => c.Column == "expensesdate" && c.Active) as TaskExpensesDateFilterCondition;

				// Money defaults to the sum of task prices. The expense branches below replace it
				// with minutes times rate over 60; 90 minutes at rate 40 gives 60.
				decimal? spentMoney = tasks.Where(x => x.Price.HasValue).Sum(e => e.Price);
				if (expensesDateFilter != null)
				{
					IQueryable<TaskExpense> taskExpenses = expensesDateFilter.FilterExpenses(tasks.SelectMany(x => x.TaskExpenses).AsQueryable());
					spentMoney = taskExpenses.Sum(x => x.Minutes * x.Rate / (decimal)60);
				}
				if (moneyFilter != null && moneyFilter.IsExpanses)
				{
					string taskExpressions = moneyFilter.GetValue().Replace("TaskExpenses.Any(", "");
					if (taskExpressions[taskExpressions.Length - 1] == ')') taskExpressions = taskExpressions.Substring(0, taskExpressions.Length - 1);
					IQueryable<TaskExpense> taskExpenses = tasks.SelectMany(x => x.TaskExpenses).AsQueryable().Where(taskExpressions);
					spentMoney = taskExpenses.Sum(x => x.Minutes * x.Rate / (decimal)60);
				}
				// A null or non-positive total is written as 0.
				dr["money"] = spentMoney > (decimal)0 ? spentMoney : (decimal)0;
			}

			AddQualityColumns(dc, dt, dr, tasks, _taskFilter);
		}

		protected override void PrepareDataTable(AlraNixDataContext dc, ref DataTable dt)
		{
			// Runs over the finished table, so the cells already hold the counts that become link
			// text.
			for (int i = 0; i < dt.Rows.Count; i++)
			{
				DataRow dr = dt.Rows[i];
				// The category Path is passed as the category filter value in every link, together
				// with fttCategoryId=3.
				string categoryPath = dr["Path"].ToString();

				AddLinksFromStatuses(dc, dr, categoryPath);
				AddLinksFromOverdueTasks(dc, dr, categoryPath);
				AddLinksFromQualitiesParamsTasks(dc, dr, categoryPath);
			}
		}

		protected override void AddLinksFromStatuses(AlraNixDataContext dc, DataRow dr, string categoryPath)
		{
			bool excel = ViewData.ContainsKey("excel");
			// The user is loaded only for Excel export, to build the redirect base path; First
			// throws if the identity has no user row.
			User user = excel ? dc.Users.First(u => u.Id == Identity.Id) : null;

			foreach (DataColumn dataColumn in dr.Table.Columns)
			{
				// Matches every per-status column and also Status-1.
				if (!dataColumn.ColumnName.StartsWith("Status")) continue;

				if (dr[dataColumn] != null && dr[dataColumn] != DBNull.Value)
				{
					// The id is taken from the column name: "Status7" gives 7 and "Status-1" gives
					// -1.
					int statusId = Convert.ToInt32(dataColumn.ColumnName.Substring("Status".Length));
					// The link sets the category, and the status when one applies, itself, so
					// those column names are passed to Serialize.
					string filterState = statusId > 0
						? _taskFilter.Serialize("statusid", "CategoryId")
						: _taskFilter.Serialize("CategoryId");
					string link = string.Format(
						"task/report?reset=true&fttCategoryId=3&fltCategoryId={0}&{1}{2}",
						categoryPath,
						filterState,
						statusId > 0
							? string.Format("&fttstatusid=1&fltstatusid={0}", statusId)
							: string.Empty);

					// Excel cells get "base/redirect.htm?page=link count"; HTML cells get an
					// anchor around the count with the post-href class.
					dr[dataColumn] = excel
						? string.Format("{0}/redirect.htm?page={1} {2}", user.GetServiceDeskPath().TrimEnd('/'), FormatHelper.ConvertLinkForExcel(link), dr[dataColumn])
						: "<a class=\"post-href\" href=\"" + link + "\">" + dr[dataColumn] + "</a>";
				}
			}
		}

		protected override void AddLinksFromOverdueTasks(AlraNixDataContext dc, DataRow dr, string categoryPath)
		{
			bool excel = ViewData.ContainsKey("excel");
			User user = excel ? dc.Users.First(u => u.Id == Identity.Id) : null;

			foreach (DataColumn dataColumn in dr.Table.Columns)
			{
				// Only the two overdue columns get links; ftt{column}=1 adds the overdue condition
				// for that column to the target report.
				if (dataColumn.ColumnName == "reactionoverdue" || dataColumn.ColumnName == "resolutionoverdue")
				{
					if (dr[dataColumn] != null && dr[dataColumn] != DBNull.Value)
					{
						string filterState = _taskFilter.Serialize("CategoryId", dataColumn.ColumnName);
						string link = string.Format(
							"task/report?reset=true&fttCategoryId=3&fltCategoryId={0}&{1}&ftt{2}=1",
							categoryPath,
							filterState,
							dataColumn.ColumnName
						);

						dr[dataColumn] = excel
							? string.Format("{0}/redirect.htm?page={1} {2}", user.GetServiceDeskPath().TrimEnd('/'), FormatHelper.ConvertLinkForExcel(link), dr[dataColumn])
							: "<a class=\"post-href\" href=\"" + link + "\">" + dr[dataColumn] + "</a>";
					}
				}
			}
		}

		/// <summary>
		/// Called from PrepareDataTable with the category Path, which is used as the category
		/// filter value.
		/// </summary>
		protected override void AddLinksFromQualitiesParamsTasks(AlraNixDataContext dc, DataRow dr, string creatorId)
		{
			bool excel = ViewData.ContainsKey("excel");
			User user = excel ? dc.Users.First(u => u.Id == Identity.Id) : null;

			string periodExcel = string.Empty;
			// The active resolution-date period condition, if any, is appended only to the two
			// completed-task links.
			TaskPeriodDateFilterCondition periodCondition = _taskFilter.Conditions.SingleOrDefault(c => c.GetType() == typeof(TaskPeriodDateFilterCondition) && c.Column == "ResolutionDateFact" && c.Active) as TaskPeriodDateFilterCondition;
			if (periodCondition != null) periodExcel = periodCondition.CustomToString();

			foreach (DataColumn dataColumn in dr.Table.Columns)
			{
				if ((dr[dataColumn] != null) && (dr[dataColumn] != DBNull.Value))
				{
					if (dataColumn.ColumnName == "completedontime")
					{
						// %26 is the URL encoding of &, so the manual expression carries &&
						// through the query string. This column serializes the whole filter, while
						// the others pass CategoryId.
						string filterState = _taskFilter.Serialize().Replace(" ", "") + periodExcel;
						filterState = AppendManualConditions(
							filterState,
							"Status.IsFixed%26%26(!ResolutionOverdue.HasValue||!ResolutionOverdue.Value)");
						string link = string.Format(
							"task/report?reset=true&fttCategoryId=3&fltCategoryId={0}&{1}",
							creatorId,
							filterState);

						dr[dataColumn] = excel
							? string.Format("{0}/redirect.htm?page={1} {2}", user.GetServiceDeskPath().TrimEnd('/'), FormatHelper.ConvertLinkForExcel(link), dr[dataColumn])
							: "<a class=\"post-href\" href=\"" + link + "\">" + dr[dataColumn] + "</a>";
					}
					if (dataColumn.ColumnName == "completedtotal")
					{
						string filterState = _taskFilter.Serialize("CategoryId").Replace(" ", "") + periodExcel;
						filterState = AppendManualConditions(
							filterState,
							"Status.IsFixed");
						string link = string.Format(
							"task/report?reset=true&fttCategoryId=3&fltCategoryId={0}&{1}",
							creatorId,
							filterState);

						dr[dataColumn] = excel
							? string.Format("{0}/redirect.htm?page={1} {2}", user.GetServiceDeskPath().TrimEnd('/'), FormatHelper.ConvertLinkForExcel(link), dr[dataColumn])
							: "<a class=\"post-href\" href=\"" + link + "\">" + dr[dataColumn] + "</a>";
					}
					// The in-progress overdue link takes no period condition.
					if (dataColumn.ColumnName == "inprogressoverdue")
					{
						string filterState = _taskFilter.Serialize("CategoryId").Replace(" ", "");
						filterState = AppendManualConditions(
							filterState,
							"(!Status.IsFinal%26%26!Status.IsFixed%26%26!Status.IsInitial)%26%26(ResolutionOverdue.HasValue%26%26ResolutionOverdue.Value)");
						string link = string.Format(
							"task/report?reset=true&fttCategoryId=3&fltCategoryId={0}&{1}",
							creatorId,
							filterState);

						dr[dataColumn] = excel
							? string.Format("{0}/redirect.htm?page={1} {2}", user.GetServiceDeskPath().TrimEnd('/'), FormatHelper.ConvertLinkForExcel(link), dr[dataColumn])
							: "<a class=\"post-href\" href=\"" + link + "\">" + dr[dataColumn] + "</a>";
					}

				}
			}
		}

		protected override NameValueCollection FormatRow(object entity)
		{
			// The cast throws for anything other than a Category.
			Category category = (Category)entity;
			NameValueCollection data = new NameValueCollection();

			foreach (Column column in VisibleColumns)
			{
				// For Excel export, ExcelFormat is used, or the "{@id}" placeholder when it is
				// null.
				if (ViewData.ContainsKey("excel"))
				{
					data[column.Id] = column.ExcelFormat ?? "{@" + column.Id + "}";
				}
				else
				{
					// The name is indented by Level times 15 pixels; a level 2 category gets a 30
					// pixel spacer and a child icon, and level 0 gets none.
					if (column.Id.ToUpperInvariant() == "NAME")
					{
						var spacer = category.Level == 0 ? "" : String.Format("<img src=\"img/_.gif\" width=\"{0}\" height=\"1\" /><img src=\"img/children.png\"/>", category.Level * 15);
						data[column.Id] = spacer + column.Format;
					}
					else
					{
						data[column.Id] = column.Format ?? "{@" + column.Id + "}";
					}
				}

			}
			foreach (Column column in SystemColumns)
			{
				if (ViewData.ContainsKey("excel"))
				{
					data[column.Id] = column.ExcelFormat ?? "{@" + column.Id + "}";
				}
				else
				{
					data[column.Id] = column.Format ?? "{@" + column.Id + "}";
				}
			}

			// The primary key is always emitted, even when its column is hidden.
			if (!string.IsNullOrEmpty(PrimaryKey) && VisibleColumns.All(vc => vc.Id != PrimaryKey))
			{
				data[PrimaryKey] = "{@" + PrimaryKey + "}";
			}

			if (HasRowClass)
			{
				data["RowClass"] = "{@RowClass}";
			}

			return data;
		}

		protected override void CustomInit(AlraNixDataContext dc)
		{
			var filterSettings = Request.Cookies["tb_taskfiltersetting"];
			// The last task filter setting is taken from the cookie when it is present, otherwise
			// an empty string is passed.
			Domain.Models.Filter.SetCurrentSetting(dc, ViewData, filterSettings != null, filterSettings != null ? filterSettings : string.Empty, Identity.Id, true);
		}

		public override void List()
		{
			TablePartialTemplatePath = "~/views/_reports/resizetable.haml";
			RegisterScript(new[] { "servicereport/list.js", "hiddenfilter.js" });
			RegisterStylesheet("hiddenfilter.css");
			base.List();
		}

		protected override IQueryable<Category> Order(AlraNixDataContext dc, IQueryable<Category> query)
		{
			// Ordering by the Path string puts each category after its parent, because a child's
			// path starts with the parent's. The comparison is textual, so "1|10" sorts before
			// "1|2".
			return query.OrderBy(q => q.Path);
		}

		#endregion

		public override void EditFilter()
		{
			using (AlraNixDataContext dc = new AlraNixDataContext())
			{
				// Renders only the filter popup, without a layout.
				if (string.IsNullOrEmpty(TemplatePath)) TemplatePath = FilterTemplatePath;
				LayoutPath = "none";
				string inState = RequestHelper.QueryForm(Request, "stateid");

				int stateId = 0;
				// A missing or non-numeric stateid leaves stateId at 0.
				int.TryParse(inState, out stateId);

				// Conditions are created before Init so that the deserialized state has conditions
				// to fill.
				CreateFilterConditions(dc, true);
				// A saved filter is found only if it is common (no UserId) or belongs to the
				// current user; otherwise the popup starts from an empty state.
				Filter filter = dc.Set<Filter>()
							.FirstOrDefault(f => f.Id == stateId && (f.UserId == null || f.UserId == Identity.Id));
				NameValueCollection state = StateHelper.DeserializeState(filter?.SerializeFilter ?? string.Empty);

				_taskFilter.Init(state);

				ViewData["FilterName"] = HtmlHelper.EscapeQuotes(filter?.Name ?? string.Empty);

				ViewData["Filter"] = _taskFilter;
				ViewData["EditFilterId"] = stateId;
				// With no saved filter, the popup is treated as a common filter.
				bool isCommonFilter = filter != null ? filter.UserId == null : true;
				// Saving is allowed for the user's own filter, or for a common filter when the
				// user holds editfilters, and in both cases only if the table state service allows
				// it for this controller and action.
				ViewData["CanSaveFromPopup"] = (!isCommonFilter || (isCommonFilter && Principal.IsInRole("editfilters"))) && _tableStateService.CanSaveFromPopup(TableState.ControllerName, TableState.ActionName);
				ViewData["IsCommonFilter"] = isCommonFilter.ToString();

				RenderView();
			}
		}
	}
}

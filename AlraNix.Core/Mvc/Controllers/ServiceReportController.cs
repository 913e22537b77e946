/*
 * Builds a tree report of services in which each row holds counts and totals over the tasks on
 * that service and its descendants. CustomFilter narrows tasks by the user's rights and the task
 * filter, and keeps only the services on those tasks' paths. Paginate then pages by root services
 * and keeps whole subtrees. RowAdded fills each row from the shared _tasks query. The AddLinks
 * methods turn filled cells into links to the task report that carry the serialized task filter,
 * so CustomFilter must run before RowAdded.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Security.Principal;
using System.Web;
using AlraNix.Common;
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Helpers;
using Microsoft.Extensions.DependencyInjection;
using AlraNix.Common.State;
using AlraNix.Common.Table;
using AlraNix.Domain.Filters;
using AlraNix.Domain.Models;
using AlraNix.Domain.Services;
using AlraNix.Domain.ViewModels;
using AlraNix.Security;
using AlraNix.Web.Toolkit;
using AngleSharp.Common;
using AlraNix.Domain;

namespace AlraNix.Mvc.Controllers
{
	[AllowedRole("viewreports")]
	public class ServiceReportController : ReportController<AlraNixDataContext, Service>
	{
		/// <summary>
		/// Static and shared by all instances; every constructor call reassigns it.
		/// </summary>
		private static NLog.Logger logger;
		
		#region ===================== ReqParant =============

		protected ISettingsService SettingsService { get; set; }

		protected ITaskService TaskService { get; set; }

		protected ITaskFileService TaskFileService { get; set; }

		protected ITaskAutoAssignService TaskAutoAssignService { get; set; }

		#endregion

		protected sealed override string GetReportName()
		{
			return "Service Report";
		}
		
		/// <summary>
		/// Tasks that passed the rights check and the task filter. CustomFilter sets it and
		/// RowAdded reads it for every row; when no filter was applied, it is an empty list and
		/// every row stays blank.
		/// </summary>
		private IQueryable<Domain.Models.Task> _tasks;
		/// <summary>
		/// Conditions are created by CreateFilterConditions and loaded by InitFilter or EditFilter.
		/// The same instance is serialized into every cell link, so links reproduce the report's
		/// filter.
		/// </summary>
		private readonly Filter<Domain.Models.Task> _taskFilter = new Filter<Domain.Models.Task>();

		/// <summary>
		/// Services are wired by hand; TaskService needs the other three plus the mapper resolved
		/// from the application service provider.
		/// </summary>
		public ServiceReportController()
		{
			logger = NLog.LogManager.GetCurrentClassLogger();
			ConfiguratorPath = "~/xml/reports/servicereport.xml";
			SettingsService = new SettingsService();
			TaskFileService = new TaskFileService();
			TaskAutoAssignService = new TaskAutoAssignService();
			TaskService = new TaskService(SettingsService, TaskFileService, TaskAutoAssignService, AppServicesHelper.Services.GetService<AutoMapper.IMapper>());
			FilterTemplatePath = "~/views/servicereport/filter.haml";
		}

		protected override void CreateFilterConditions(AlraNixDataContext dc, bool render)
		{
			CreateTaskFilterConditions(dc, _taskFilter, render);
		}

		/// <summary>
		/// A table state without a StateId is looked up as id 0 when resolving the filter name
		/// shown to the view.
		/// </summary>
		protected override void InitFilter(bool isEmpty = false)
		{
			_taskFilter.Init(State);
			ViewData["Filter"] = _taskFilter;

			using (var dc = new AlraNixDataContext())
			{
				ViewData["FilterName"] = HtmlHelper.EscapeQuotes(_tableStateService.GetStateName(dc, TableState.StateId ?? 0));
			}

			ViewData["EditFilterId"] = TableState.StateId;
		}

		/// <summary>
		/// Returns no services at all until FilterApplied or ColumnsChanged is present in ViewData,
		/// so opening the report does not query every task.
		/// </summary>
		protected override IQueryable<Service> CustomFilter(AlraNixDataContext dc, IQueryable<Service> query)
		{
			_tasks = new List<Domain.Models.Task>().AsQueryable();
			if (ViewData.Contains("FilterApplied") || ViewData.Contains("ColumnsChanged"))
			{
				_tasks = dc.Tasks;
				if (Principal.IsInRole("browsedatawithrightsinreports"))
				{
					// Фильтруем в любом случае, если пользователю запрещено просматривать все заявки без фильтра
					_tasks = TaskService.FilterTasksByUser(dc, _tasks, Identity);
				}

				_tasks = _taskFilter.ApplyFilter(_tasks);

				// Materialized to an array so that Contains can be translated into an IN list for
				// the service query.
				var sids = _tasks.Select(x => x.ServiceId).Distinct().ToArray();
				var serviceQuery = query.Where(s => sids.Contains(s.Id));

				// Every id listed in a matching service's Path is kept, so its ancestors appear as
				// tree rows. For example, a task on a service whose path lists 1, 4 and 9 keeps
				// services 1, 4 and 9.
				var rootServices = serviceQuery.SelectMany(s => dc.SDF_SplitString(s.Path, '|').Select(p => int.Parse(p.part))).Distinct().ToArray();
				query = query.Where(rs => rootServices.Contains(rs.Id));

				return query;
			}

			return query.Where(q => false);
		}

		protected override IQueryable<Service> Paginate(AlraNixDataContext dc, IQueryable<Service> query)
		{
			// Only root services (no ParentId) are counted, so paging works in whole trees. With
			// 45 roots and PageSize 20, PageCount = ceiling(2.25) = 3; when Count is at most
			// PageSize, PageCount keeps its earlier value.
			Count = query.Count(s => !s.ParentId.HasValue);
			if (!ViewData.ContainsKey("excel"))
			{
				if (Count > PageSize)
				{
					PageCount = (int) Math.Ceiling(Count/(double) PageSize);
				}

				if (Page > PageCount || Page <= 0)
				{
					Page = 1;
				}
			}
			else
			{
				// Excel export puts everything on one page, capped at 65500 root services.
				Page = 1;
				PageCount = 1;
				PageSize = 65500;
			}

			ViewData["Page"] = Page;
			ViewData["PageCount"] = PageCount;
			ViewData["Count"] = Count;
			ViewData["PageSize"] = PageSize;

			if (PageSize > 0)
			{
				// Picks the root ids for the current page (page 2 of size 20 skips 20 and takes
				// 20). Filtering on RootId then keeps each root's whole subtree with it.
				var rootServiceIds = query.Where(s => !s.ParentId.HasValue)
				                          .Skip((Page - 1)*PageSize)
				                          .Take(PageSize)
				                          .Select(s => s.Id)
				                          .ToArray();

				query = query.Where(s => rootServiceIds.Contains(s.RootId));
			}

			// Counts only roots, matching how Count was measured.
			ViewData["CountOnPage"] = query.Count(s => !s.ParentId.HasValue);
			return query;
		}

		protected override void CreateColumns(AlraNixDataContext dc)
		{
			base.CreateColumns(dc);
			CreateColumnGroups();
		}

		/// <summary>
		/// Each span must match the number of columns the configurator lays out under that header;
		/// Statuses.Count + 1 covers one column per status plus one more.
		/// </summary>
		protected void CreateColumnGroups()
		{
			var columnGroups = new List<ColumnGroup>
				{
					new ColumnGroup("", 2),
					new ColumnGroup(ResourceHelper.GeneralResource("Reports.ApplicationsInStatuses"), Statuses.Count + 1),
					new ColumnGroup(ResourceHelper.GeneralResource("Reports.BrokenTime"), 2),
					new ColumnGroup(ResourceHelper.GeneralResource("Reports.Stafftime"), 2),
					new ColumnGroup("", 1)
				};

			ViewData["ColumnGroups"] = columnGroups;
		}

		/// <summary>
		/// Each row aggregates tasks over the subtree: every service whose Path starts with this
		/// service's Path. This query runs once per row.
		/// </summary>
		protected override void RowAdded(AlraNixDataContext dc, object entity, ref DataRow dr)
		{
			var service = entity as Service;
			var dt = dr.Table;

			var serviceIds = dc.Services.Where(s => s.Path.StartsWith(service.Path)).Select(s => s.Id).ToArray();
            var tasks = _tasks.Where(x => serviceIds.Contains(x.ServiceId)).ToList();
            // Comma-joined task ids, split in SQL by SDF_SplitString to restrict expenses to this
            // subtree's tasks.
            var stids = string.Join(",", tasks.Select(st => st.Id.ToString(CultureInfo.InvariantCulture)).ToArray());

			foreach (var status in Statuses)
			{
				var columnName = "Status" + status.Id;
				if (dt.Columns.Contains(columnName))
				{
					int? taskCount = tasks.Count(x => x.StatusId == status.Id);
					// A zero count is stored as null so that the cell stays empty and
					// AddLinksFromStatuses adds no link to it.
					dr[columnName] = taskCount > 0 ? taskCount : null;
				}
			}

			if (dt.Columns.Contains("Status-1"))
			{
			    // Total task count for the subtree; the "-1" suffix makes AddLinksFromStatuses
			    // build a link without a status condition.
			    dr["Status-1"] = !tasks.Any() ? null : (int?)tasks.Count();
			}

			if (dt.Columns.Contains("reactionoverdue"))
			{
			    var reactionOverdueTasks = tasks.Count(x => x.ReactionOverdue.HasValue && x.ReactionOverdue.Value);
			    dr["reactionoverdue"] = reactionOverdueTasks > 0 ? (int?)reactionOverdueTasks : null;
			}

			if (dt.Columns.Contains("resolutionoverdue"))
			{
			    var resolutionOverdueTasks = tasks.Count(x => x.ResolutionOverdue.HasValue && x.ResolutionOverdue.Value);
			    dr["resolutionoverdue"] = resolutionOverdueTasks > 0 ? (int?)resolutionOverdueTasks : null;
			}

			if (dt.Columns.Contains("averageevaluation"))
			{
				decimal? evaluation = 0;
				if (tasks.Any(x => x.EvaluationId.HasValue))
				{
					// Each EvaluationId is mapped through Evalutions and the mapped values are
					// averaged: values 4 and 5 give 4.5. A non-positive result is shown as empty.
					evaluation = tasks.Where(x => x.EvaluationId.HasValue).Average(x => x.EvaluationId.HasValue ? this.Evalutions[x.EvaluationId.Value] : 0);
				}

			    dr["averageevaluation"] = evaluation > 0 ? (decimal?)Math.Round((decimal)evaluation, 2) : null;
			}

			if (dt.Columns.Contains("hours"))
			{
				// Hours default to the sum of task Hours. An active expensesdate condition
				// replaces that with expense minutes / 60, passed through that condition. An
				// expense-based manual condition overrides both and is applied last.
				var hm = _taskFilter.Conditions.SingleOrDefault(c => c.Column == "manual" && c.Active) as ReportsManualFilter<Domain.Models.Task>;
				var ef = _taskFilter.Conditions.SingleOrDefault(c => c.Column == "expensesdate" && c.Active) as TaskExpensesDateFilterCondition;

				decimal? hours = tasks.Where(x => x.Hours.HasValue).Sum(x => x.Hours ?? 0);
				if (ef != null)
				{
					hours = ef.FilterExpenses(dc.TaskExpenses.Where(te => dc.SDF_SplitString(stids, ',').Contains(new SDF_SplitStringResult { part = te.TaskId.ToString() }))).Sum(e => (decimal?)e.Minutes/60);
				}

				string time;
				if (hm != null && hm.IsExpanses)
				{
					// Strips the "TaskExpenses.Any(" wrapper and one trailing ")" so the inner
					// expression can be applied directly to expenses as a dynamic predicate:
					// "TaskExpenses.Any(Minutes > 30)" becomes "Minutes > 30".
					var val = hm.GetValue().Replace("TaskExpenses.Any(", "");
					if (val[val.Length - 1] == ')')
					{
						val = val.Substring(0, val.Length - 1);
					}

					hours = dc.TaskExpenses.Where(te => dc.SDF_SplitString(stids, ',').Contains(new SDF_SplitStringResult { part = te.TaskId.ToString() })).Where(val).Sum(e => (decimal?)e.Minutes/60);
				}

				time = GetTimeFormat(hours);

				// Null or non-positive hours are shown as "0" instead of the formatted time.
				dr["hours"] = (hours > 0) ? time : "0";
			}

			if (dt.Columns.Contains("money"))
			{
				decimal? money = 0;
				var hm = _taskFilter.Conditions.SingleOrDefault(c => c.Column == "manual" && c.Active) as ReportsManualFilter<Domain.Models.Task>;
				var ef = _taskFilter.Conditions.SingleOrDefault(c => c.Column == "expensesdate" && c.Active) as TaskExpensesDateFilterCondition;

				// Money follows the same precedence as hours. Price sums are used by default;
				// expense-based totals are minutes * Rate / 60, so 90 minutes at rate 100 gives
				// 150.
				money = tasks.Where(x => x.Price.HasValue).Sum(e => e.Price);
				if (ef != null)
				{
					money = ef.FilterExpenses(dc.TaskExpenses.Where(te => dc.SDF_SplitString(stids, ',').Contains(new SDF_SplitStringResult { part = te.TaskId.ToString() }))).Sum(e => ((decimal?)e.Minutes*e.Rate)/60);
				}

				if (hm != null && hm.IsExpanses)
				{
					var val = hm.GetValue().Replace("TaskExpenses.Any(", "");
					if (val[val.Length - 1] == ')')
					{
						val = val.Substring(0, val.Length - 1);
					}

					money = dc.TaskExpenses.Where(te => dc.SDF_SplitString(stids, ',').Contains(new SDF_SplitStringResult { part = te.TaskId.ToString() })).Where(val).Sum(e => ((decimal?)e.Minutes*e.Rate)/60);
				}

				// Null or non-positive totals are written as 0.
				dr["money"] = (money > 0) ? money : 0;
			}

			AddQualityColumns(dc, dt, dr, tasks, _taskFilter);
		}

		/// <summary>
		/// Every non-empty column whose name starts with "Status" must end in an integer, or
		/// Convert.ToInt32 throws.
		/// </summary>
		protected override void AddLinksFromStatuses(AlraNixDataContext dc, DataRow dr, string serviceId)
		{
			var isExcel = ViewData.ContainsKey("excel");
			var currentUser = isExcel ? dc.Users.First(u => u.Id == Identity.Id) : null;

			foreach (DataColumn column in dr.Table.Columns)
			{
				if (column.ColumnName.StartsWith("Status") && dr[column] != null && dr[column] != DBNull.Value)
				{
					var statusId = Convert.ToInt32(column.ColumnName.Substring("Status".Length));

					// For a specific status, the filter is serialized without its statusid part
					// and the cell's status is appended instead. For Status-1 (id -1), the full
					// filter is kept and no status is added.
					var except = statusId > 0 ? _taskFilter.Serialize("statusid") : _taskFilter.Serialize();

					var url = string.Format("task/report?reset=true&tb_serviceid={0}&{1}{2}", serviceId, except, (statusId > 0) ? string.Format("&fttstatusid=1&fltstatusid={0}", statusId) : string.Empty);
					// In Excel the cell becomes the user's service desk path plus redirect.htm
					// with the converted link, followed by the value. Otherwise it is an anchor
					// with the post-href class.
					dr[column] = isExcel
						? string.Format("{0}/redirect.htm?page={1} {2}", currentUser.GetServiceDeskPath().TrimEnd('/'), FormatHelper.ConvertLinkForExcel(url), dr[column])
						: string.Format("<a class=\"post-href\" href=\"{0}\">{1}</a>", url, dr[column]);
				}
			}
		}

		protected override void AddLinksFromOverdueTasks(AlraNixDataContext dc, DataRow dr, string serviceId)
		{
			var isExcel = ViewData.ContainsKey("excel");
			var currentUser = isExcel ? dc.Users.First(u => u.Id == Identity.Id) : null;

			foreach (DataColumn column in dr.Table.Columns)
			{
				if (column.ColumnName == "reactionoverdue" || column.ColumnName == "resolutionoverdue")
				{
					if (dr[column] != null && dr[column] != DBNull.Value)
					{
						// The link adds ftt{column}=1 to show overdue tasks. If the task filter
						// already has an active ReactionOverdue or ResolutionOverdue condition,
						// the matching link carries only the serialized filter instead.
						var except = _taskFilter.Serialize(column.ColumnName);
						var url = string.Format("task/report?reset=true&tb_serviceid={0}&{1}&ftt{2}=1", serviceId, except, column.ColumnName);
						if (_taskFilter.Conditions.Where(e => e.Column == "ReactionOverdue" & e.Active).Select(e => e.Column).Any() && column.ColumnName == "reactionoverdue")
						{
							url = string.Format("task/report?reset=true&tb_serviceid={0}&{1}", serviceId, except);
						}
						if (_taskFilter.Conditions.Where(e => e.Column == "ResolutionOverdue" & e.Active).Select(e => e.Column).Any() && column.ColumnName == "resolutionoverdue")
						{
							url = string.Format("task/report?reset=true&tb_serviceid={0}&{1}", serviceId, except);
						}
						dr[column] = isExcel
							? string.Format("{0}/redirect.htm?page={1} {2}", currentUser.GetServiceDeskPath().TrimEnd('/'), FormatHelper.ConvertLinkForExcel(url), dr[column])
							: string.Format("<a class=\"post-href\" href=\"{0}\">{1}</a>", url, dr[column]);
					}
				}
			}
		}

		protected override void AddLinksFromQualitiesParamsTasks(AlraNixDataContext dc, DataRow dr, string serviceId)
		{
			var isExcel = ViewData.ContainsKey("excel");
			var currentUser = isExcel ? dc.Users.First(u => u.Id == Identity.Id) : null;

			var period = string.Empty;
			// When an active ResolutionDateFact period condition exists, its text is appended to
			// completion links so they count tasks fixed in the same period.
			var tpf = _taskFilter.Conditions.SingleOrDefault(c => c.GetType() == typeof(TaskPeriodDateFilterCondition) && c.Column == "ResolutionDateFact" && c.Active) as TaskPeriodDateFilterCondition;
			if (tpf != null)
			{
				period = tpf.CustomToString();
			}

			foreach (DataColumn column in dr.Table.Columns)
			{
				if (dr[column] != null && dr[column] != DBNull.Value)
				{
					if (column.ColumnName == "completedontime")
					{
						// Spaces are removed from the serialized filter before the manual
						// condition is appended; %26%26 is the URL-encoded form of && inside that
						// condition.
						var except = _taskFilter.Serialize().Replace(" ", "") + period;

						except = AppendManualConditions(except, "Status.IsFixed%26%26(!ResolutionOverdue.HasValue||!ResolutionOverdue.Value)");
						var url = string.Format("task/report?reset=true&tb_serviceid={0}&{1}", serviceId, except);
						dr[column] = isExcel
							? string.Format("{0}/redirect.htm?page={1} {2}", currentUser.GetServiceDeskPath().TrimEnd('/'), FormatHelper.ConvertLinkForExcel(url), dr[column])
							: string.Format("<a class=\"post-href\" href=\"{0}\">{1}</a>", url, dr[column]);
					}

					if (column.ColumnName == "completedtotal")
					{
						var except = _taskFilter.Serialize().Replace(" ", "") + period;

						except = AppendManualConditions(except, "Status.IsFixed");

						var url = string.Format("task/report?reset=true&tb_serviceid={0}&{1}", serviceId, except);
						dr[column] = isExcel
							? string.Format("{0}/redirect.htm?page={1} {2}", currentUser.GetServiceDeskPath().TrimEnd('/'), FormatHelper.ConvertLinkForExcel(url), dr[column])
							: string.Format("<a class=\"post-href\" href=\"{0}\">{1}</a>", url, dr[column]);
					}

					if (column.ColumnName == "inprogressoverdue")
					{
						// No period is appended here, because tasks that are still in progress
						// have no fact resolution date.
						var except = _taskFilter.Serialize().Replace(" ", "");

						except = AppendManualConditions(except, "(!Status.IsFinal%26%26!Status.IsFixed%26%26!Status.IsInitial)%26%26(ResolutionOverdue.HasValue%26%26ResolutionOverdue.Value)");

						var url = string.Format("task/report?reset=true&tb_serviceid={0}&{1}", serviceId, except);
						dr[column] = isExcel
							? string.Format("{0}/redirect.htm?page={1} {2}", currentUser.GetServiceDeskPath().TrimEnd('/'), FormatHelper.ConvertLinkForExcel(url), dr[column])
							: string.Format("<a class=\"post-href\" href=\"{0}\">{1}</a>", url, dr[column]);
					}
				}
			}
		}

		protected override System.Collections.Specialized.NameValueCollection FormatRow(object rawEntity)
		{
			var sharedDocument = (Service)rawEntity;
			var formatRow = new System.Collections.Specialized.NameValueCollection();
			foreach (var column in VisibleColumns)
			{
				if (ViewData.ContainsKey("excel"))
				{
					formatRow[column.Id] = column.ExcelFormat ?? ("{@" + column.Id + "}");
				}
				else
				{
					var id = column.Id.ToUpperInvariant();
					if (id == "NAME")
					{
						// In HTML, child rows are indented by a spacer of Level * 15 pixels plus a
						// child icon (level 2 gives 30 pixels). Excel output gets no indent.
						var intendFormat = sharedDocument.Level == 0
							? ""
							: string.Format("<img src=\"img/_.gif\" width=\"{0}\" height=\"1\" /><img src=\"img/children.png\"/>", sharedDocument.Level*15);

						formatRow[column.Id] = intendFormat + column.Format;
					}
					else
					{
						formatRow[column.Id] = column.Format ?? ("{@" + column.Id + "}");
					}
				}
			}

			foreach (var column in SystemColumns)
			{
				if (ViewData.ContainsKey("excel"))
				{
					formatRow[column.Id] = column.ExcelFormat ?? ("{@" + column.Id + "}");
				}
				else
				{
					formatRow[column.Id] = column.Format ?? ("{@" + column.Id + "}");
				}
			}

			// The primary key is added even when it is not visible, so every row still carries its
			// id.
			if (!string.IsNullOrEmpty(PrimaryKey) && VisibleColumns.All(vc => vc.Id != PrimaryKey))
			{
				formatRow[PrimaryKey] = "{@" + PrimaryKey + "}";
			}

			if (HasRowClass)
			{
				formatRow["RowClass"] = "{@RowClass}";
			}

			return formatRow;
		}

		/// <summary>
		/// A child's Path begins with its parent's Path, so ordering by Path puts each service
		/// after its ancestors. OrderNumber only breaks ties between equal paths.
		/// </summary>
		protected override IQueryable<Service> Order(AlraNixDataContext dc, IQueryable<Service> query)
		{
			return query.OrderBy(x => x.Path).ThenBy(x => x.OrderNumber);
		}

		protected override void CustomInit(AlraNixDataContext dc)
		{
			var tb_taskfiltersetting = Request.Cookies["tb_taskfiltersetting"];
			// The cookie value is passed together with a flag telling whether the cookie exists,
			// so an absent cookie and an empty one can be told apart.
			Domain.Models.Filter.SetCurrentSetting(dc, ViewData, tb_taskfiltersetting != null, (tb_taskfiltersetting != null) ? tb_taskfiltersetting : string.Empty, Identity.Id, true);
		}

		public override void List()
		{
			TablePartialTemplatePath = "~/views/_reports/resizetable.haml";
			RegisterScript("servicereport/list.js", "hiddenfilter.js");
			RegisterStylesheet("hiddenfilter.css");
			base.List();
		}

		/// <summary>
		/// Limits services to those the user may view, excluding archived and deleted links. It
		/// then adds ancestors listed in their paths for which the user has no direct rights, so
		/// the tree keeps its roots: allowed service 9 with a path listing 1, 4 and 9 adds 1 and 4.
		/// It yields nothing when generateReport is false.
		/// </summary>
		private IQueryable<Service> GenerateQuery(AlraNixDataContext dc, bool generateReport)
		{
			if (generateReport)
			{
				var serviceQuery = base.GenerateQuery(dc);

				var userId = Identity.Id;
				var allowServices = dc.ServiceUserSimplyViews.Where(su => su.UserId == userId && !su.IsArchive && !su.ServiceIsArchive && !su.IsDeleted);

				// Службы на которые есть полноценные разрешения
				var allAllowServices = allowServices.Select(x => new {Id = x.ServiceId, Path = x.Service.Path}).ToList();

				// Сервисы верхнего уровня, которые одобрены
				var allAllowRootServicesIds = allAllowServices.SelectMany(x => x.Path.Split('|')).Where(s => s != string.Empty).Distinct().Select(s => Convert.ToInt32(s)).ToArray();

				var notAccessRootServiceIds = allAllowRootServicesIds.Where(id => allAllowServices.All(s => s.Id != id)).ToArray();

				if (notAccessRootServiceIds.Any())
				{
					allAllowServices.AddRange(dc.Services.Where(s => notAccessRootServiceIds.Contains(s.Id)).Select(x => new {Id = x.Id, Path = x.Path}));
				}

				var allAllowServiceIds = allAllowServices.Select(x => x.Id).Distinct().ToArray();

				return serviceQuery.Where(s => allAllowServiceIds.Contains(s.Id));
			}

			return dc.Services.Where(s => false);
		}

		public override void EditFilter()
		{
			using (var dc = new AlraNixDataContext())
			{
				if (string.IsNullOrEmpty(TemplatePath))
				{
					TemplatePath = FilterTemplatePath;
				}

				LayoutPath = "none";

				// An unparsable stateid becomes 0. The lookup then only matches a filter with that
				// id, and otherwise an empty state is used.
				var stateIdStr = Request.QueryForm("stateid");
				int stateId = 0;
				int.TryParse(stateIdStr, out stateId);

				CreateFilterConditions(dc, true);
				// Only common filters (UserId null) or the current user's own filters are loaded.
				var state = dc.Filters.FirstOrDefault(f => f.Id == stateId && (f.UserId == null || f.UserId == Identity.Id));
				var serializedState = (state != null ? state.SerializeFilter : string.Empty) ?? string.Empty;
				var filterState = StateHelper.DeserializeState(serializedState);
				_taskFilter.Init(filterState);
				ViewData["FilterName"] = HtmlHelper.EscapeQuotes(state?.Name ?? string.Empty);
				ViewData["Filter"] = _taskFilter;
				ViewData["EditFilterId"] = stateId;
				var userIdNotEmpty = state == null || state.UserId == null;
				// Personal filters can be saved by their owner. Common or new filters need the
				// editfilters role. Both also need the table state service to allow saving from
				// the popup for this controller action.
				ViewData["CanSaveFromPopup"] = (((!userIdNotEmpty || (userIdNotEmpty && Principal.IsInRole("editfilters"))) && _tableStateService.CanSaveFromPopup(TableState.ControllerName, TableState.ActionName)));
				ViewData["IsCommonFilter"] = userIdNotEmpty.ToString();

				RenderView();
			}
		}
	}
}

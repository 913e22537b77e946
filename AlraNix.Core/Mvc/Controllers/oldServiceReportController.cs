/*
 * Builds a hierarchical report of services, counting the tasks that match the user's task filter
 * within each service subtree and summing their hours and money. CustomFilter applies the task
 * filter once and keeps the matching tasks in _tasks. It then narrows the services to those tasks'
 * services and every service on their paths. Paginate pages by root services and keeps each page's
 * whole subtrees. RowAdded then fills each service row from _tasks, so CustomFilter must run
 * first, and the AddLinks methods turn the filled numbers into links to the task report or to
 * Excel redirect text.
 */
using AutoMapper;
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Filters;
using AlraNix.Domain.Models;
using AlraNix.Domain.Services;
using AlraNix.Domain.ViewModels;
using AlraNix.Helpers;
using AlraNix.Security;
using AlraNix.Common.State;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Microsoft.EntityFrameworkCore;
using AlraNix.Web.Toolkit;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using Microsoft.Extensions.Primitives;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using AlraNix.Mvc.Infrastructure;

namespace AlraNix.Mvc.Controllers
{
    [AllowedRole("viewreports")]
    public class oldServiceReportController : ReportController<AlraNixDataContext, Service>
    {
        /// <summary>
        /// Task filter shared by the filter popup, CustomFilter, RowAdded and every link builder;
        /// its serialized conditions are carried into the drill-down links.
        /// </summary>
        private readonly Filter<Domain.Models.Task> _taskFilter = new Filter<Domain.Models.Task>();
        /// <summary>
        /// Tasks matching the current filter, set by CustomFilter and read per row by RowAdded; it
        /// is empty until a filter is applied or the columns change.
        /// </summary>
        private IQueryable<Domain.Models.Task> _tasks;

        protected ISettingsService SettingsService { get; set; }

        protected ITaskService TaskService { get; set; }

        protected ITaskFileService TaskFileService { get; set; }

        protected ITaskAutoAssignService TaskAutoAssignService { get; set; }

        protected sealed override string GetReportName()
        {
            return "Service Report";
        }

        /// <summary>
        /// TaskService is built last because it takes the settings, file and auto-assign services
        /// created just before it.
        /// </summary>
        public oldServiceReportController()
        {
            logger = NLog.LogManager.GetCurrentClassLogger();
            ConfiguratorPath = "~/xml/reports/servicereport.xml";

            SettingsService = new SettingsService();
            TaskFileService = new TaskFileService();
            TaskAutoAssignService = new TaskAutoAssignService();
            TaskService = new TaskService(SettingsService, TaskFileService, TaskAutoAssignService, AppServicesHelper.Services.GetService<IMapper>());

            FilterTemplatePath = "~/views/servicereport/filter.haml";
        }

        protected override void CreateFilterConditions(AlraNixDataContext dc, bool render)
        {
            CreateTaskFilterConditions(dc, _taskFilter, render);
        }

        /// <summary>
        /// Loads the filter from the saved table state and exposes it to the view, along with the
        /// state's name escaped for quotes and its id; a missing StateId is looked up as 0.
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
        /// Starts from an empty task set, so unless the request carries FilterApplied or
        /// ColumnsChanged the report returns no services.
        /// </summary>
        protected override IQueryable<Service> CustomFilter(AlraNixDataContext dc, IQueryable<Service> query)
        {
            _tasks = new List<Domain.Models.Task>().AsQueryable();

            if (ViewData.Contains("FilterApplied") || ViewData.Contains("ColumnsChanged"))
            {
                _tasks = dc.Tasks;

                // Users with this role see only tasks that TaskService.FilterTasksByUser leaves
                // for their identity.
                if (Principal.IsInRole("browsedatawithrightsinreports"))
                {
                    _tasks = TaskService.FilterTasksByUser(dc, _tasks, Identity);
                }

                _tasks = _taskFilter.ApplyFilter(_tasks);

                // Each matching service's Path is split on '|' into ids, so its ancestors are kept
                // too and the tree stays connected; a task on a service whose Path lists 1, 4 and
                // 9 keeps services 1, 4 and 9.
                var sids = _tasks.Select(x => x.ServiceId).Distinct().ToArray();
                var rootServices = query.Where(s => sids.Contains(s.Id)).SelectMany(s => dc.SDF_SplitString(s.Path, '|').Select(p => Convert.ToInt32(p.part))).Distinct().ToArray();

                query = query.Where(rs => rootServices.Contains(rs.Id));

                return query;
            }

            return query.Where(q => false);
        }

        /// <summary>
        /// Counts only root services (no ParentId) for paging, so a page holds PageSize whole trees
        /// rather than PageSize rows.
        /// </summary>
        protected override IQueryable<Service> Paginate(AlraNixDataContext dc, IQueryable<Service> query)
        {
            Count = query.Count(s => !s.ParentId.HasValue);
            if (!ViewData.ContainsKey("excel"))
            {
                // With 45 roots and PageSize 20, PageCount becomes ceil(45/20) = 3; when Count
                // fits in one page PageCount keeps its existing value.
                if (Count > PageSize)
                {
                    PageCount = (int)Math.Ceiling((double)Count / (double)PageSize);
                }
                if (Page > PageCount || Page <= 0)
                {
                    Page = 1;
                }
            }
            else
            {
                // Excel export takes everything as a single page capped at 65500 root services.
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
                // Picks the ids of the roots on the current page, then keeps every service whose
                // RootId is one of them, which brings in their descendants.
                var rootServiceIds = query.Where(s => !s.ParentId.HasValue).Skip((Page - 1) * PageSize).Take(PageSize).Select(s => s.Id).ToArray();
                query = query.Where(s => rootServiceIds.Contains(s.RootId)); ;
            }

            ViewData["CountOnPage"] = query.Count(s => !s.ParentId.HasValue);

            return query;
        }

        protected override void CreateColumns(AlraNixDataContext dc)
        {
            base.CreateColumns(dc);
            CreateColumnGroups();
        }

        /// <summary>
        /// Header groups span 2 leading columns, one column per status plus the total, 2
        /// broken-time columns, 2 staff-time columns and 1 trailing column.
        /// </summary>
        protected void CreateColumnGroups()
        {
            var groups = new List<ColumnGroup>()
            {
                new ColumnGroup("", 2),
                new ColumnGroup(ResourceHelper.GeneralResource("Reports.ApplicationsInStatuses"), Statuses.Count + 1),
                new ColumnGroup(ResourceHelper.GeneralResource("Reports.BrokenTime"), 2),
                new ColumnGroup(ResourceHelper.GeneralResource("Reports.Stafftime"), 2),
                new ColumnGroup("", 1),
            };

            ViewData["ColumnGroups"] = groups;
        }

        /// <summary>
        /// Fills one service row from the tasks of the service and its whole subtree, found as
        /// services whose Path starts with this service's Path.
        /// </summary>
        protected override void RowAdded(AlraNixDataContext dc, object entity, ref DataRow dr)
        {
            var service = entity as Service;
            var table = dr.Table;
            var serviceIds = dc.Services.Where(s => s.Path.StartsWith(service.Path)).Select(s => s.Id).ToArray();

            var tasks = _tasks.Where(x => serviceIds.Contains(x.ServiceId)).ToList();

            // Comma-joined task ids, split again inside the database queries below to limit
            // expenses to these tasks.
            var stids = string.Join(",", tasks.Select(st => st.Id.ToString(CultureInfo.InvariantCulture)).ToArray());

            // Per-status counts go into "Status{id}" columns; zero is stored as null so the cell
            // is blank and gets no link later.
            foreach (var status in Statuses)
            {
                var columnName = "Status" + status.Id;
                if (table.Columns.Contains(columnName))
                {
                    int? value = tasks.Count(x => x.StatusId == status.Id);
                    dr[columnName] = value > 0 ? value : null;
                }
            }

            // "Status-1" holds the total task count across all statuses.
            if (table.Columns.Contains("Status-1"))
            {
                dr["Status-1"] = tasks.Any() ? tasks.Count : (int?)null;
            }

            if (table.Columns.Contains("reactionoverdue"))
            {
                var value = tasks.Count(x => x.ReactionOverdue.HasValue && x.ReactionOverdue.Value);
                dr["reactionoverdue"] = value > 0 ? value : (int?)null;
            }

            if (table.Columns.Contains("resolutionoverdue"))
            {
                var value = tasks.Count(x => x.ResolutionOverdue.HasValue && x.ResolutionOverdue.Value);
                dr["resolutionoverdue"] = value > 0 ? value : (int?)null;
            }

            if (table.Columns.Contains("averageevaluation"))
            {
                // Evaluation ids are mapped through Evalutions before averaging; the result is
                // rounded to 2 places and left blank when not positive.
                decimal? value = 0;
                if (tasks.Any(x => x.EvaluationId.HasValue))
                {
                    value = tasks.Where(x => x.EvaluationId.HasValue).Average(x => x.EvaluationId.HasValue ? Evalutions[x.EvaluationId.Value] : 0);
                }
                dr["averageevaluation"] = value > 0 ? Math.Round(value.Value, 2) : (decimal?)null;
            }

            // Hours default to the sum of task Hours. An active expenses-date filter replaces this
            // with filtered expense minutes / 60. An active manual expense filter then replaces it
            // again, so the manual filter takes precedence.
            if (table.Columns.Contains("hours"))
            {
                var manualFilter = _taskFilter.Conditions.SingleOrDefault(c => c.Column == "manual" && c.Active) as ReportsManualFilter<Domain.Models.Task>;
                var expenseDateFilter = _taskFilter.Conditions.SingleOrDefault(c => c.Column == "expensesdate" && c.Active) as TaskExpensesDateFilterCondition;
                decimal? value = tasks.Where(x => x.Hours.HasValue).Sum(x => x.Hours);
                if (expenseDateFilter != null)
                {
                    value = expenseDateFilter.FilterExpenses(dc.TaskExpenses.Where(te => dc.SDF_SplitString(stids, ',').Any(ss => ss.part == te.TaskId.ToString()))).Sum(e => e.Minutes / (decimal)60);
                }
                if (manualFilter != null && manualFilter.IsExpanses)
                {
                    // Unwraps the manual condition so its inner predicate applies straight to
                    // TaskExpenses rows through Dynamic LINQ: "TaskExpenses.Any(Minutes > 30)"
                    // becomes "Minutes > 30".
                    var where = manualFilter.GetValue().Replace("TaskExpenses.Any(", "");
                    if (where[where.Length - 1] == ')')
                    {
                        where = where.Substring(0, where.Length - 1);
                    }
                    value = dc.TaskExpenses.Where(te => dc.SDF_SplitString(stids, ',').Any(ss => ss.part == te.TaskId.ToString())).Where(where).Sum(e => e.Minutes / (decimal)60);
                }
                var hoursString = GetTimeFormat(value);
                dr["hours"] = value > 0 ? hoursString : "0";
            }

            // Money follows the same precedence as hours, with expense cost computed as minutes ×
            // rate / 60; 90 minutes at rate 40 gives 60.
            if (table.Columns.Contains("money"))
            {
                decimal? value = 0;
                var manualFilter = _taskFilter.Conditions.SingleOrDefault(c => c.Column == "manual" && c.Active) as ReportsManualFilter<Domain.Models.Task>;
                var expenseDateFilter = _taskFilter.Conditions.SingleOrDefault(c => c.Column == "expensesdate" && c.Active) as TaskExpensesDateFilterCondition;
                value = tasks.Where(x => x.Price.HasValue).Sum(e => e.Price);
                if (expenseDateFilter != null)
                {
                    value = expenseDateFilter.FilterExpenses(dc.TaskExpenses.Where(te => dc.SDF_SplitString(stids, ',').Any(ss => ss.part == te.TaskId.ToString()))).Sum(e => (decimal?)e.Minutes * e.Rate / 60);
                }
                if (manualFilter != null && manualFilter.IsExpanses)
                {
                    var where = manualFilter.GetValue().Replace("TaskExpenses.Any(", "");
                    if (where[where.Length - 1] == ')')
                    {
                        where = where.Substring(0, where.Length - 1);
                    }
                    value = dc.TaskExpenses.Where(te => dc.SDF_SplitString(stids, ',').Any(ss => ss.part == te.TaskId.ToString())).Where(where).Sum(e => (decimal?)e.Minutes * e.Rate / 60);
                }
                dr["money"] = value > 0 ? value : 0;
            }

            AddQualityColumns(dc, table, dr, tasks, _taskFilter);
        }

        /// <summary>
        /// Turns every non-empty Status column into a drill-down link to the task report scoped to
        /// this root service.
        /// </summary>
        protected override void AddLinksFromStatuses(AlraNixDataContext dc, DataRow dr, string serviceId)
        {
            var excel = ViewData.ContainsKey("excel");
            var user = excel ? dc.Users.First(u => u.Id == Identity.Id) : null;
            foreach (var col in dr.Table.Columns.Cast<DataColumn>())
            {
                if (col.ColumnName.StartsWith("Status") && dr[col] != null && dr[col] != DBNull.Value)
                {
                    // Strips the "Status" prefix, so "Status-1" yields -1, the total column.
                    var statusId = Convert.ToInt32(col.ColumnName.Substring(6));
                    // For a single status the filter is serialized without its statusid condition,
                    // and the link adds its own status condition instead; the total column keeps
                    // every condition.
                    var filters = statusId > 0 ? _taskFilter.Serialize("statusid") : _taskFilter.Serialize(new string[] { });
                    var link = string.Format("task/report?reset=true&tb_serviceid=0&tb_rootserviceid={0}&{1}{2}", serviceId, filters, statusId > 0 ? string.Format("&fttstatusid=1&fltstatusid={0}", statusId) : string.Empty);
                    // Excel gets plain text of the user's service desk path, a redirect page
                    // carrying the converted link, and the value; HTML gets an anchor with the
                    // post-href class.
                    dr[col] = excel
                        ? string.Format(@"{0}/redirect.htm?page={1} {2}", user.GetServiceDeskPath().TrimEnd('/'), FormatHelper.ConvertLinkForExcel(link), dr[col])
                        : string.Format(@"<a class=""post-href"" href=""{0}"">{1}</a>", link, dr[col]);
                }
            }
        }

        protected override void AddLinksFromOverdueTasks(AlraNixDataContext dc, DataRow dr, string serviceId)
        {
            var excel = ViewData.ContainsKey("excel");
            var user = excel ? dc.Users.First(u => u.Id == Identity.Id) : null;
            foreach (var col in dr.Table.Columns.Cast<DataColumn>())
            {
                if (col.ColumnName == "reactionoverdue" || col.ColumnName == "resolutionoverdue")
                {
                    if (dr[col] != null && dr[col] != DBNull.Value)
                    {
                        var filters = _taskFilter.Serialize(col.ColumnName);
                        // By default the link adds an ftt flag for the overdue column so the task
                        // report filters on it.
                        var link = string.Format("task/report?reset=true&tb_serviceid=0&tb_rootserviceid={0}&{1}&ftt{2}=1", serviceId, filters, col.ColumnName);
                        // When the filter already has an active overdue condition for this column,
                        // the link carries only the serialized filter and adds no extra flag.
                        if (_taskFilter.Conditions.Where(e => e.Column == "ReactionOverdue" & e.Active).Select(e => e.Column).Any() && col.ColumnName == "reactionoverdue")
                        {
                            link = string.Format("task/report?reset=true&tb_serviceid=0&tb_rootserviceid={0}&{1}", serviceId, filters);
                        }
                        if (_taskFilter.Conditions.Where(e => e.Column == "ResolutionOverdue" & e.Active).Select(e => e.Column).Any() && col.ColumnName == "resolutionoverdue")
                        {
                            link = string.Format("task/report?reset=true&tb_serviceid=0&tb_rootserviceid={0}&{1}", serviceId, filters);
                        }
                        dr[col] = excel
                            ? string.Format(@"{0}/redirect.htm?page={1} {2}", user.GetServiceDeskPath().TrimEnd('/'), FormatHelper.ConvertLinkForExcel(link), dr[col])
                            : string.Format(@"<a class=""post-href"" href=""{0}"">{1}</a>", link, dr[col]);
                    }
                }
            }
        }

        /// <summary>
        /// Links the quality columns to the task report with extra manual conditions; "%26%26" is
        /// the URL-encoded "&amp;&amp;" inside those conditions.
        /// </summary>
        protected override void AddLinksFromQualitiesParamsTasks(AlraNixDataContext dc, DataRow dr, string serviceId)
        {
            var excel = ViewData.ContainsKey("excel");
            var user = excel ? dc.Users.First(u => u.Id == Identity.Id) : null;
            var periodCondition = string.Empty;
            // An active resolution-date period condition is appended to the completed-task links
            // only, not to the in-progress overdue link.
            var periodFilter = _taskFilter.Conditions.SingleOrDefault(c => c.GetType() == typeof(TaskPeriodDateFilterCondition) && c.Column == "ResolutionDateFact" && c.Active) as TaskPeriodDateFilterCondition;
            if (periodFilter != null)
            {
                periodCondition = periodFilter.CustomToString();
            }
            foreach (var col in dr.Table.Columns.Cast<DataColumn>())
            {
                if (dr[col] != null && dr[col] != DBNull.Value)
                {
                    if (col.ColumnName == "completedontime")
                    {
                        var filters = _taskFilter.Serialize().Replace(" ", "") + periodCondition;
                        filters = AppendManualConditions(filters, "Status.IsFixed%26%26(!ResolutionOverdue.HasValue||!ResolutionOverdue.Value)");
                        var link = string.Format("task/report?reset=true&tb_serviceid=0&tb_rootserviceid={0}&{1}", serviceId, filters);
                        dr[col] = excel
                            ? string.Format(@"{0}/redirect.htm?page={1} {2}", user.GetServiceDeskPath().TrimEnd('/'), FormatHelper.ConvertLinkForExcel(link), dr[col])
                            : string.Format(@"<a class=""post-href"" href=""{0}"">{1}</a>", link, dr[col]);
                    }

                    if (col.ColumnName == "completedtotal")
                    {
                        var filters = _taskFilter.Serialize().Replace(" ", "") + periodCondition;
                        filters = AppendManualConditions(filters, "Status.IsFixed");
                        var link = string.Format("task/report?reset=true&tb_serviceid=0&tb_rootserviceid={0}&{1}", serviceId, filters);
                        dr[col] = excel
                            ? string.Format(@"{0}/redirect.htm?page={1} {2}", user.GetServiceDeskPath().TrimEnd('/'), FormatHelper.ConvertLinkForExcel(link), dr[col])
                            : string.Format(@"<a class=""post-href"" href=""{0}"">{1}</a>", link, dr[col]);
                    }

                    if (col.ColumnName == "inprogressoverdue")
                    {
                        var filters = _taskFilter.Serialize().Replace(" ", "");
                        filters = AppendManualConditions(filters, "(!Status.IsFinal%26%26!Status.IsFixed%26%26!Status.IsInitial)%26%26(ResolutionOverdue.HasValue%26%26ResolutionOverdue.Value)");
                        var link = string.Format("task/report?reset=true&tb_serviceid=0&tb_rootserviceid={0}&{1}", serviceId, filters);
                        dr[col] = excel
                            ? string.Format(@"{0}/redirect.htm?page={1} {2}", user.GetServiceDeskPath().TrimEnd('/'), FormatHelper.ConvertLinkForExcel(link), dr[col])
                            : string.Format(@"<a class=""post-href"" href=""{0}"">{1}</a>", link, dr[col]);
                    }
                }
            }
        }

        protected override NameValueCollection FormatRow(object rawEntity)
        {
            var service = (Service)rawEntity;

            var row = new NameValueCollection();

            foreach (var column in VisibleColumns)
            {
                if (ViewData.ContainsKey("excel"))
                {
                    row[column.Id] = column.ExcelFormat ?? "{@" + column.Id + "}";
                }
                else if (column.Id.ToUpperInvariant() == "NAME")
                {
                    // The name cell is indented by a spacer image of Level × 15 pixels plus a
                    // child icon; a level 2 service gets 30 pixels and a root gets none.
                    var formatted = service.Level == 0 ? "" : $"<img src=\"img/_.gif\" width=\"{service.Level * 15}\" height=\"1\" /><img src=\"img/children.png\"/>";
                    row[column.Id] = formatted + column.Format;
                }
                else
                {
                    row[column.Id] = column.Format ?? "{@" + column.Id + "}";
                }
            }

            foreach (var column in SystemColumns)
            {
                if (ViewData.ContainsKey("excel"))
                {
                    row[column.Id] = column.ExcelFormat ?? "{@" + column.Id + "}";
                }
                else
                {
                    row[column.Id] = column.Format ?? "{@" + column.Id + "}";
                }
            }

            // The primary key is always emitted, even when hidden, so the row keeps its
            // identifier.
            if (!String.IsNullOrEmpty(PrimaryKey) && VisibleColumns.All(vc => vc.Id != PrimaryKey))
            {
                row[PrimaryKey] = "{@" + PrimaryKey + "}";
            }

            if (HasRowClass)
            {
                row["RowClass"] = "{@RowClass}";
            }

            return row;
        }

        protected override IQueryable<Service> Order(AlraNixDataContext dc, IQueryable<Service> query)
        {
            // Sorting by Path lists each service after the service whose Path it extends, and
            // OrderNumber orders services with equal paths.
            return query.OrderBy(x => x.Path).ThenBy(x => x.OrderNumber);
        }

        protected override void CustomInit(AlraNixDataContext dc)
        {
            // The saved task-filter cookie is passed on together with a flag telling whether it
            // was present.
            var setting = Request.Cookies["tb_taskfiltersetting"];
            Domain.Models.Filter.SetCurrentSetting(dc, ViewData, setting != null, setting ?? string.Empty, Identity.Id, true);
        }

        public override void List()
        {
            TablePartialTemplatePath = "~/views/_reports/resizetable.haml";
            RegisterScript("servicereport/list.js", "hiddenfilter.js");
            RegisterStylesheet("hiddenfilter.css");
            base.List();
        }

        /// <summary>
        /// Limits the base query to services the user is linked to through non-archived,
        /// non-deleted links, plus every service on those services' paths, so ancestor rows appear
        /// even without their own link.
        /// </summary>
        private IQueryable<Service> GenerateQuery(AlraNixDataContext dc, bool generateReport)
        {
            if (generateReport)
            {
                var query = base.GenerateQuery(dc);

                //показываем отчеты только по разрешенным услугам
                var userId = Identity.Id;
                var allwedServicesViews = dc.ServiceUserSimplyViews.Where(su => su.UserId == userId && !su.IsArchive && !su.ServiceIsArchive && !su.IsDeleted);

                var allAllowServices = allwedServicesViews.Select(x => new { Id = x.ServiceId, Path = x.Service.Path }).ToList();
                // Splits each allowed Path on '|' and drops empty parts before converting, so
                // empty segments never reach Convert.ToInt32.
                var rootServiceIds = allAllowServices.SelectMany(x => x.Path.Split('|')).Where(s => s != string.Empty).Distinct().Select(s => Convert.ToInt32(s)).ToArray();
                var notAccessRootServiceIds = rootServiceIds.Where(id => allAllowServices.All(s => s.Id != id)).ToArray();
                if (notAccessRootServiceIds.Any())
                {
                    allAllowServices.AddRange(dc.Services.Where(s => notAccessRootServiceIds.Contains(s.Id)).Select(x => new { x.Id, x.Path }));
                }
                var allAllowServiceIds = allAllowServices.Select(x => x.Id).Distinct().ToArray();
                return query.Where(s => allAllowServiceIds.Contains(s.Id)); ;
            }

            // Without generateReport the query is deliberately empty.
            return dc.Services.Where(s => false);
        }

        public override void EditFilter()
        {
            using (var dc = new AlraNixDataContext())
            {
                if (string.IsNullOrEmpty(TemplatePath))
                    TemplatePath = FilterTemplatePath;
                LayoutPath = "none";
                var stateId = 0;
                // A missing or unparsable stateid leaves stateId at 0.
                int.TryParse(RequestHelper.QueryForm(Request, "stateid"), out stateId);

                CreateFilterConditions(dc, true);

                // Only a common filter (no UserId) or one owned by the current user can be loaded.
                var filter = dc.Set<Domain.Models.Filter>()
                .FirstOrDefault(f => f.Id == stateId && (f.UserId == null || f.UserId == Identity.Id));
                NameValueCollection filterCollection = StateHelper.DeserializeState(filter?.SerializeFilter ?? string.Empty);
                _taskFilter.Init(filterCollection);
                ViewData["FilterName"] = HtmlHelper.EscapeQuotes(filter?.Name ?? String.Empty);
                ViewData["Filter"] = _taskFilter;
                ViewData["EditFilterId"] = stateId;
                var isCommonFilter = filter != null ? !filter.UserId.HasValue : true;
                // Saving from the popup is allowed for personal filters, or for common ones when
                // the user has the editfilters role, and in both cases only if the table state
                // service allows it for this controller and action.
                ViewData["CanSaveFromPopup"] = (!isCommonFilter || (isCommonFilter && Principal.IsInRole("editfilters"))) && _tableStateService.CanSaveFromPopup(TableState.ControllerName, TableState.ActionName);
                ViewData["IsCommonFilter"] = isCommonFilter.ToString();

                RenderView();
            }
        }
    }
}

/*
 * Builds a report of time-expense entries per task and shows it as an HTML table or exports it as
 * an xls workbook. ProcessTable drives each request: it starts from all tasks, narrows them with
 * the task filter, and joins them to their expense records. It then narrows the task/expense pairs
 * with the expense filter and projects them into TaskExpenseReportModel objects.
 * ConvertQueryToResult sorts and pages those models in memory, turns them into rows of named
 * cells, and builds a separate totals row. CreateDataTable and ExportSheet then read the header
 * list and the totals that ConvertQueryToResult left in ViewData, so the calls must run in that
 * order. The two filter objects and totalRow are shared between these steps for the length of one
 * request.
 */
namespace AlraNix.Mvc.Controllers
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Linq.Dynamic.Core;
    using System.Linq.Dynamic.Core.Exceptions;
    using System.Linq.Expressions;
    using System.Net;
    using System.Reflection;
    using System.Text.RegularExpressions;
    using System.Web;
    using System.Xml.Linq;

    using AlraNix.Common;
    using AlraNix.Common.Domain;
    using AlraNix.Common.Filter;
    using AlraNix.Common.Helpers;
    using AlraNix.Common.State;
    using AlraNix.Common.Table;
    using AlraNix.Domain.Filters;
    using AlraNix.Domain.Helpers;
    using AlraNix.Domain.Models;
    using AlraNix.Domain.ReportModels;
    using AlraNix.Domain.Services;
    using AlraNix.Domain.ViewModels;
    using AlraNix.Mvc.FilterConditions;
    using AlraNix.Mvc.ViewModels;
    using AlraNix.Security;
    using AlraNix.Web.Infrastructure;
    using AlraNix.Web.Infrastructure.Controller;
    using AlraNix.Web.Infrastructure.State;
    using AlraNix.Web.Toolkit;

    using Microsoft.EntityFrameworkCore;
    using Microsoft.Extensions.DependencyInjection;

    using NPOI.HSSF.UserModel;
    using NPOI.SS.UserModel;
    using Settings = AlraNix.Common.Settings;

    /// <summary>
    /// Only users in the viewreports role can reach these actions. The class fills in the
    /// ReportBaseController hooks for filters, columns, row formatting and sheet export.
    /// </summary>
    [AllowedRole("viewreports")]
    public sealed class TaskExpensesReportController : ReportBaseController<AlraNixDataContext, Task>
        {
            #region Logging
            /// <summary>
            /// Static, yet every constructor call assigns it again. ProcessTable uses it to log
            /// report start and finish entries carrying the user, the URL and a timestamp.
            /// </summary>
            private static NLog.Logger logger;
    
            #endregion
            /// <summary>
            /// Conditions on Task columns. They are applied to the task query before it is joined
            /// to expenses, so they decide which tasks contribute any expense rows at all.
            /// </summary>
            private readonly Filter<Task> _taskFilter;
            /// <summary>
            /// Conditions whose columns start with TaskExpense. They run on the joined
            /// TaskExpensePair query after GenerateReportQuery, so they can drop single expense
            /// entries of a task that has passed the task filter.
            /// </summary>
            private readonly ExpensesFilter _taskExpensesFilter;
    
            #region Services 
            /// <summary>
            /// Created in the constructor and handed to TaskService, which CustomFilter uses to
            /// restrict tasks by the user's rights.
            /// </summary>
            private ISettingsService SettingsService { get; set; }
    
            private ITaskService TaskService { get; set; }
    
            private ITaskFileService TaskFileService { get; set; }
    
            /// <summary>
            /// Snapshot of all task types, read once per controller instance through a short-lived
            /// context in the constructor.
            /// </summary>
            private IEnumerable<TaskType> TaskTypes { get; set; }
    
            private IEnumerable<UserField> UserFields { get; set; }
            #endregion
    
            private IQueryable<Task> _baseQuery;
    
            /// <summary>
            /// Built by ConvertQueryToResult from the sums over all filtered expenses.
            /// CreateDataTable reads it when it builds the total line, so that method must run
            /// after the conversion.
            /// </summary>
            private TaskExpenseReportTableRow totalRow;
    
            private bool _displayRowsWithZeroValues;
            #region Constructors
            /// <summary>
            /// Used as the report name in the start and finish log messages written by
            /// ProcessTable.
            /// </summary>
            protected sealed override string GetReportName()
            {
                return "Task Expenses Report";
            }
            /// <summary>
            /// Sets the templates and the XML column configuration for the base report machinery,
            /// and swaps the generic report script for this report's own scripts. It creates the
            /// service chain by hand, with the mapper taken from the application service container,
            /// and loads task types and user fields before any action runs.
            /// </summary>
            public TaskExpensesReportController()
            {
                logger = NLog.LogManager.GetCurrentClassLogger();
                TablePartialTemplatePath = "~/views/taskexpensesreport/_tableselector.haml";
                ConfiguratorPath = "~/xml/reports/taskexpensesreport.xml";
                ColumnsTemplatePath = "~/views/taskexpensesreport/columns.haml";
                FilterTemplatePath = "~/views/taskexpensesreport/filter.haml";
                _taskFilter = new Filter<Task>();
                _taskExpensesFilter = new ExpensesFilter();
    
                // The generic report.js is removed before the report-specific script and the
                // hidden-filter assets are added, so the page loads only this report's script
                // handling.
                UnregisterScript("reports/report.js");
                RegisterScript(
                    "reports/taskexpensesreport.js",
                    "hiddenfilter.js");
                RegisterStylesheet(
                    "hiddenfilter.css");
    
                SettingsService = new SettingsService();
                TaskFileService = new TaskFileService();
                TaskService = new TaskService(SettingsService, TaskFileService, new TaskAutoAssignService(), AlraNix.Helpers.AppServicesHelper.Services.GetService<AutoMapper.IMapper>());
                // ToList runs both queries while the context is still open, so the lists remain
                // usable after it is disposed.
                using (var dc = new AlraNixDataContext())
                {
                    TaskTypes = dc.TaskTypes.ToList();
                    UserFields = dc.UserFields.ToList();
                }
            }

            #endregion
    
            /// <summary>
            /// Appends every filter condition to the two filter objects; each call adds to the
            /// existing lists, so each shown action calls it once. With render false the option
            /// lists that are only needed to draw the filter panel stay null: the service tree, the
            /// categories and the assets. The conditions still exist, so saved filter state can be
            /// applied to them. ProcessTable passes false, while EditFilter and LoadFilter pass
            /// true.
            /// </summary>
            protected override void CreateFilterConditions(AlraNixDataContext dc, bool render)
            {
                var orderedCompaniesQuery = dc.Companies.OrderBy(c => c.FullName);

                var timeZoneInfo = Identity.GetTimeZoneInfo();
                // The executor condition filters on the expense's own UserId, not on the task's
                // executor, and uses the current user's id as its default user.
                _taskExpensesFilter.Conditions.Add(new ExpensesExecutorFilterCondition("TaskExpense.UserId", HtmlHelper.Resource("Task.Executors"), dc.Users.OrderBy(u => u.Name), Identity.Id, "service.ivp/findexecutors/0", "user.ivp/select?reset=true&tb_mode=executorsfilter&tb_serviceid=0"));

                // Both branches build the executor-company condition from the same company list
                // ordered by full name. Only the trailing flag differs, depending on whether the
                // user holds the showusersall role.
                if (Principal.IsInRole("showusersall"))
                {
                    _taskExpensesFilter.Conditions.Add(new ExpensesTaskExecutorCompanyFilterCondition(
                        "TaskExpense.TaskExecutorCompany", 
                        HtmlHelper.Resource("Task.DivisionExecutive"), 
                        orderedCompaniesQuery, 
                        "Path", 
                        "FullName",
                        ""));
                }
                else
                {
                    _taskExpensesFilter.Conditions.Add(new ExpensesTaskExecutorCompanyFilterCondition(
                        "TaskExpense.TaskExecutorCompany", 
                        HtmlHelper.Resource("Task.DivisionExecutive"),
                        orderedCompaniesQuery,
                        "Path",
                        "FullName",
                        "",
                        true));
                }

                _taskExpensesFilter.Conditions.Add(new ExpensesDateFilterCondition("TaskExpense.Date", HtmlHelper.Resource("Task.DateLabor"), timeZoneInfo));
                // The Hours label is placed over the stored minutes column, and 60 is passed as
                // the scale between the two. The price condition below uses the same scale on
                // Minutes * Rate.
                _taskExpensesFilter.Conditions.Add(new ExpensesNumericFilterCondition("TaskExpense.Minutes", HtmlHelper.Resource("Task.Hours"), false, "", 60));
                _taskExpensesFilter.Conditions.Add(new ExpensesNumericFilterCondition("TaskExpense.Minutes * TaskExpense.Rate", HtmlHelper.Resource("Task.Price"), false, "", 60));
                // The manual condition goes into the additional group, the same group that many
                // task conditions further down use.
                _taskExpensesFilter.Conditions.Add(new ExpensesManualFilterCondition("manual", HtmlHelper.Resource("Task.More"), "additional"));

                
                // Column names are written as property names in varying case, such as statusid and
                // Service.Path. The filter conditions resolve them against Task.
                _taskFilter.Conditions.Add(new SelectFilterCondition<Task>("statusid", HtmlHelper.Resource("Task.Status"), dc.Status.OrderBy(s => s.SortOrder)));
                _taskFilter.Conditions.Add(new SelectFilterCondition<Task>("priorityid", HtmlHelper.Resource("Task.Priority"), dc.Priorities.OrderBy(p => p.SortOrder)));
                _taskFilter.Conditions.Add(new DateFilterCondition<Task>("deadline", HtmlHelper.Resource("Task.ExecuteTime"), timeZoneInfo, true));
                _taskFilter.Conditions.Add(new DateFilterCondition<Task>("ResolutionDateFact", HtmlHelper.Resource("Task.ResolutionDateFactShort"), timeZoneInfo, true));
                _taskFilter.Conditions.Add(new NumericFilterCondition<Task>("id", HtmlHelper.Resource("Task.Number")));
                _taskFilter.Conditions.Add(new StringFilterCondition<Task>("name", HtmlHelper.Resource("Task.Name")));
                _taskFilter.Conditions.Add(new StringFilterCondition<Task>("description", HtmlHelper.Resource("Task.Description")));

                // These stay null unless render is true, so building the filter only to apply it
                // never runs the membership and category queries.
                IQueryable<Service> service = null;
                IQueryable<Category> task = null;

                if (render)
                {
                    // Comma-joined, distinct ids of non-archived services in which the current
                    // user has an active, undeleted membership. For memberships in services 3 and
                    // 8 the result is "3,8".
                    var sids = string.Join(",", dc.ServiceUserSimplyViews
                        .Where(su => su.UserId == Identity.Id && !su.IsDeleted && su.ServiceIsArchive == false)
                        .Select(su => su.ServiceId).Distinct().ToList());
                    // SDF_SplitString splits the id list inside the database, and each service id
                    // is compared as text against the parts. Only the Path of each matching
                    // service comes back.
                    var paths = dc.Services
                        .Where(s => dc.SDF_SplitString(sids, ',').Any(ss => ss.part == s.Id.ToString())).Select(s => s.Path).ToList();
                    // Each Path is split on '|' and blank parts are dropped, so a path such as
                    // "|1|5|12|" gives 1, 5 and 12. Flattening and Distinct give the user's
                    // services together with every service above them, which lets the tree show
                    // their parents. A part that is not a number makes Convert.ToInt32 throw.
                    var serviceIds = paths.SelectMany(s => s.Split('|').Where(id => !string.IsNullOrWhiteSpace(id)).Select(id => Convert.ToInt32(id))).Distinct();
                        
                    // serviceIds is an in-memory sequence, so Contains becomes a list of constant
                    // ids in the SQL.
                    service = dc.Services.Where(s => serviceIds.Contains(s.Id)).OrderBy(s => s.OrderNumber);
                    task = dc.Categories.AsQueryable();
                }

                _taskFilter.Conditions.Add(new ServiceFilterConditionNew<Task>("Service.Path", HtmlHelper.Resource("Task.Service"), service, "service.ivp/Search"));
                _taskFilter.Conditions.Add(new ServiceOwnerFilterCondition<Task, User>(
                    "Service.ServiceOwners",
                    "UserId",
                    "ServiceId",
                    HtmlHelper.Resource("Filter.ServiceOwner"),
                    dc.Users.OrderBy(u => u.Name),
                    Identity.Id,
                    "user.ivp/findusers/",
                    "user.ivp/select?reset=true&tb_mode=all&tb_serviceid=0"));
    
                _taskFilter.Conditions.Add(new ServiceOwnerDeputiesFilterCondition<Task, User>(
                    "Service.ServiceOwners",
                    "UserId",
                    "ServiceId",
                    HtmlHelper.Resource("Filter.ServiceOwnerDeputies"),
                    dc.Users.OrderBy(u => u.Name),
                    Identity.Id,
                    "user.ivp/findusers/",
                    "user.ivp/select?reset=true&tb_mode=all&tb_serviceid=0"));

                // The type condition is offered only when more than one task type exists, because
                // a single type gives nothing to choose.
                var types = dc.TaskTypes.OrderBy(tt => tt.SortOrder);
                if (types.Count() > 1)
                {
                    _taskFilter.Conditions.Add(new SelectFilterCondition<Task>("typeid", HtmlHelper.Resource("Task.Type"), types));
                }
    
                _taskFilter.Conditions.Add(new TaskCategoryFilterCondition("CategoryId", HtmlHelper.Resource("Task.Categories"), task));
                _taskFilter.Conditions.Add(new SelectFilterCondition<Task>("executorgroupid", HtmlHelper.Resource("Task.ExecutorGroup"), dc.ExecutorGroups.OrderByDescending(s => s.Name)));
    
                _taskFilter.Conditions.Add(new UserRelationCoordinationFilterCondition(
                    "TaskCoordinators",
                    "UserId", 
                    "TaskId", HtmlHelper.Resource("Task.NeedCoordination"), dc.Users.OrderBy(u => u.Name),
                    Identity.Id,
                    "service.ivp/findcoordinators/0",
                    "user.ivp/select?reset=true&tb_mode=coordinatorsfilter&tb_serviceid=0"));
    
                _taskFilter.Conditions.Add(new UserSelectFilterCondition<Task, User>("creatorid", HtmlHelper.Resource("Task.Opener"), dc.Users.OrderBy(u => u.Name), Identity.Id, "service.ivp/findparticipants/0", "user.ivp/select?reset=true&tb_mode=participantsfilter&tb_serviceid=0"));

                _taskFilter.Conditions.Add(new DateFilterCondition<Task>("created", HtmlHelper.Resource("Task.CreatedDate"), Identity.GetTimeZoneInfo()));
                _taskFilter.Conditions.Add(new DateFilterCondition<Task>("changed", HtmlHelper.Resource("Task.DateChange"), Identity.GetTimeZoneInfo(), true));
                _taskFilter.Conditions.Add(new BoolFilterCondition<Task>("ResolutionOverdue", HtmlHelper.Resource("Task.ResolutionOverdue")));
                // The asset list is loaded only when rendering the panel; otherwise the condition
                // gets null, like the service and category lists.
                _taskFilter.Conditions.Add(new TaskAssetFilterCondition<Task>("TaskAssets", "AssetId", "TaskId", ResourceHelper.GeneralResource("Task.Actives"),                   render ? dc.Assets.OrderBy(a => a.Name) : null, Identity.Id, "asset.ivp/findassets", "assettable.ivp/select"));
                _taskFilter.Conditions.Add(new DateFilterCondition<Task>("closed", HtmlHelper.Resource("Task.ClosedDate"), Identity.GetTimeZoneInfo(), true, "additional"));

                // Users with showusersall can pick any company as the applicant's unit. Everyone
                // else gets only companies whose Path starts with the Path of their own company,
                // which is their own branch of the tree. If the user or the user's company cannot
                // be found, this condition is not added at all.
                if (Principal.IsInRole("showusersall"))
                {
                    _taskFilter.Conditions.Add(new TreeFilterCondition<Task>(
                        "Creator.Company.Path", 
                        HtmlHelper.Resource("Task.UnitApplicant"),
                        dc.Companies.OrderBy(c => c.FullName).Select(c => new PathEntity
                        {
                            Id = c.Id,
                            Path = c.Path,
                            FullName = c.FullName
                        }), "Path", "FullName","additional", "company.ivp/Search", "company.ivp/SelectList"));
                }
                else
                {
                    var user = dc.Users.FirstOrDefault(u => u.Id == Identity.Id); 
                    if (user != null && user.Company != null)
                    {
                        _taskFilter.Conditions.Add(new TreeFilterCondition<Task>(
                            "Creator.Company.Path", 
                            HtmlHelper.Resource("Task.UnitApplicant"), 
                            dc.Companies.Where(c => c.Path.StartsWith(user.Company.Path)).OrderBy(c => c.FullName).Select(c => new PathEntity
                            {
                                Id = c.Id,
                                Path = c.Path,
                                FullName = c.FullName
                            }), "Path", "FullName","additional",  "company.ivp/Search", "company.ivp/SelectList"));
                    }
                }
    
                _taskFilter.Conditions.Add(new UserRelationTaskCoordinatorsFilterCondition(
                    "TaskCoordinators", 
                    "UserId",
                    "TaskId",
                    HtmlHelper.Resource("Task.Coordinators"), dc.Users.OrderBy(u => u.Name),
                    Identity.Id,
                    "service.ivp/findcoordinators/0",
                    "user.ivp/select?reset=true&tb_mode=coordinatorsfilter&tb_serviceid=0",
                    "additional"));
                _taskFilter.Conditions.Add(new UserRelationFilterCondition<Task, User>("TaskParticipants", "UserId", "TaskId",HtmlHelper.Resource("Task.Observers"),dc.Users.OrderBy(u => u.Name), Identity.Id, "service.ivp/findparticipants/0", "user.ivp/select?reset=true&tb_mode=participantsfilter&tb_serviceid=0", "additional", false));
                _taskFilter.Conditions.Add(new NumericFilterCondition<Task>("CompletionStatus", HtmlHelper.Resource("Task.Done") + ", %", "additional"));

                _taskFilter.Conditions.Add(new ExistsFilterCondition<Task>("TaskFiles", "TaskId", HtmlHelper.Resource("Task.Attachments"), "additional"));

                _taskFilter.Conditions.Add(new DateFilterCondition<Task>("LastStatusChangedDate", HtmlHelper.Resource("Task.LastStatusChangedDate"), Identity.GetTimeZoneInfo(), true, "additional"));
    
    
                _taskFilter.Conditions.Add(new BoolFilterCondition<Task>("Escalated", HtmlHelper.Resource("Task.WasEscalate"), "additional"));
    
                // Archived evaluations are excluded from the choices, so saved filters that use
                // them cannot be chosen again here.
                _taskFilter.Conditions.Add(new SelectFilterCondition<Task>("evaluationid", HtmlHelper.Resource("Task.Evaluation"), dc.Evaluations.Where(e => e.isArchive == false).OrderBy(e => e.Number), "additional"));
    
                _taskFilter.Conditions.Add(new TaskViewFilterCondition("taskview", HtmlHelper.Resource("Task.TaskView"), Identity.Id, "additional"));
    
                _taskFilter.Conditions.Add(new DateFilterCondition<Task>("reactiondate", HtmlHelper.Resource("Task.ReactionDatePlan"), Identity.GetTimeZoneInfo(), true, "additional"));
                _taskFilter.Conditions.Add(new DateFilterCondition<Task>("reactiondatefact", HtmlHelper.Resource("Task.ReactionDateFact"), Identity.GetTimeZoneInfo(), true, "additional"));
                _taskFilter.Conditions.Add(new BoolFilterCondition<Task>("ReactionOverdue", HtmlHelper.Resource("Task.ReactionOverdue"), "additional"));

            }
    
    
    
            /// <summary>
            /// Loads the current State into both filters and exposes them to the view. When either
            /// filter exists, the saved state's id and its escaped name are published too. A null
            /// StateId is looked up as 0.
            /// </summary>
            protected override void InitFilter(bool isEmpty = false)
            {
                var filtersApplied = false;
    
                if (_taskFilter != null)
                {
                    _taskFilter.Init(State);
                    ViewData["Filter"] = _taskFilter;
                    filtersApplied = true;
                }
    
                if (_taskExpensesFilter != null)
                {
                    _taskExpensesFilter.Init(State);
                    ViewData["ExpensesFilter"] = _taskExpensesFilter;
                    filtersApplied = true;
                }
    
                if (filtersApplied)
                {
                    ViewData["EditFilterId"] = TableState.StateId;
                    using (var dc = new AlraNixDataContext())
                    {
                        ViewData["FilterName"] = HtmlHelper.EscapeQuotes(_tableStateService.GetStateName(dc, TableState.StateId ?? 0));
                    }
                }
            }
    
            #region Data processing
            /// <summary>
            /// Turns the filtered pair query into report rows. It first publishes the header from
            /// the visible columns, then materializes every matching pair as a
            /// TaskExpenseReportModel. Totals are summed over the whole unpaged query, and only
            /// then are the models ordered and paged. Each model that remains becomes a
            /// TaskExpenseReportTableRow with one cell per visible property, and the model itself
            /// is kept as Source for RowAdded.
            /// </summary>
            public IQueryable ConvertQueryToResult(AlraNixDataContext dc, IQueryable<TaskExpensePair> query)
            {
                // The header titles use the presence of the excel key, while the models receive
                // excel parsed from its value. A key holding "false" therefore strips hints from
                // the titles but passes false to the models.
                var isExcel = ViewData.ContainsKey("excel");

                #region Формируем загловки таблицы/excel
                var header = new List<Tuple<string, string>>();
                // The list is stored before it is filled. ViewData keeps the same reference, so
                // CreateDataTable later sees every column added here.
                ViewData["header"] = header;
                var excel = false;
                header.AddRange(VisibleColumns.Select(column => new Tuple<string, string>(
                    column.Id,
                    isExcel ? RemoveHint(column.Title) : column.Title)));

                if (ViewData.Contains("excel") && ViewData["excel"] != null)
                {
                    // TryParse leaves excel false when the stored value is not boolean text.
                    bool.TryParse(ViewData["excel"].ToString(), out excel);
                }
                #endregion
                #region извлечение записей из БД, ТОЛЬКО нужные индикаторы
    
                var entities = new List<TaskExpenseReportTableRow>();
                var minutes = 0;
                var price = 0m;
    
                var user = dc.Users.FirstOrDefault(u => u.Id == Identity.Id);
    
                IQueryable<TaskExpenseReportModel> data = null;
    
    
                // ToList runs the full filtered query here, so the ordering and paging below work
                // on objects in memory and never in the database.
                data = query.Select(d => new TaskExpenseReportModel(
                    d.TaskExpense, 
                    d.Task, 
                    Identity, 
                    excel,
                    null,
                    user)).ToList().AsQueryable();
    
                    // These sums are separate database queries over the unpaged query, so the
                    // totals cover every page. The Any check gives zero for an empty set instead
                    // of summing it.
                    minutes = query.Any() ? query.Sum(d => d.TaskExpense.Minutes) : 0;
                    // The rate applies per hour, so minutes are divided by 60. For example, 90
                    // minutes at rate 40 gives 90 * 40 / 60 = 60.00.
                    price = query.Any() ? query.Sum(d => d.TaskExpense.Minutes * d.TaskExpense.Rate / 60) : 0m;
    
                    try
                    {
                        // Ordering must come before paging so that each page is a slice of the
                        // sorted list. An invalid sort string stored in State raises
                        // ParseException from Dynamic LINQ.
                        data = Order(dc, data.AsQueryable()).AsQueryable();
                        data = Paginate(dc, data.AsQueryable()).AsQueryable();
                    }
                    catch (ParseException ex)
                    {
                        // After a parse failure the exception is shown, State is reset to the
                        // default, and the default is stored under this report's key for the user,
                        // so the next request does not meet the same sort string. The page then
                        // shows no rows.
                        ViewData.Exceptions.Add(ex);
                        State = DefaultState;
                        StateInitializer.SetState($"{Name}{ActionKey}", State, Identity.Id);
                        data = data.Where(q => false);
                    }
    
                    #region формируем total триггер вызова: отображаемые записи = на всех страница 
    
    
                    // Picks the model properties whose names equal a visible column id. This is a
                    // deferred query, so each loop below enumerates it again. Cells follow
                    // reflection order, and CreateDataTable places them by name rather than by
                    // position.
                    var piQuery = typeof(TaskExpenseReportModel).GetProperties().Where(pi => VisibleColumns.Any(vc => vc.Id == pi.Name));
                    // The totals row has a cell for every visible property, but only ExecutorName,
                    // Hours and Price get values; all other cells stay null. The id checks ignore
                    // case through ToUpper.
                    totalRow = new TaskExpenseReportTableRow();
    
                    foreach (var pi in piQuery)
                    {
                        var cell = new ReportTableCell
                        {
                            IndicatorId = pi.Name,
                        };
                        if (cell.IndicatorId.ToUpper() == "EXECUTORNAME")
                        {
                            cell.RawValue = ResourceHelper.GeneralResource("Table.Total");
                        }
                        if (cell.IndicatorId.ToUpper() == "HOURS")
                        {
                            cell.RawValue = FormatHelper.MinutesToHoursMinutes(minutes);
                        }
                        if (cell.IndicatorId.ToUpper() == "PRICE")
                        {
                            // The format "0.00" keeps two decimals and uses the current culture's
                            // decimal separator. For example, 60 becomes "60.00".
                            cell.RawValue = price.ToString("0.00");
                        }
                        totalRow.Cells.Add(cell);
                    }
    
                    #endregion 
    
                    // Only the paged models reach this loop, so the returned rows are the ones on
                    // the current page, or every row when exporting.
                    foreach (var d in data)
                    {
                        var row = new TaskExpenseReportTableRow();
    
                        foreach (var pi in piQuery)
                        {
                            var cell = new ReportTableCell
                            {
                                IndicatorId = pi.Name,
                                RawValue = pi.GetValue(d, null),
                            };
    
                            row.Cells.Add(cell);
                        }
    
                        row.Source = d;
                        entities.Add(row);
                }
                #endregion
                // Returned as an untyped IQueryable. CreateDataTable casts the items back to
                // TaskExpenseReportTableRow.
                return entities.AsQueryable();
            }
            #endregion
    
            #region Actions
            /// <summary>
            /// Renders the filter panel without a layout, filled from the saved filter whose id
            /// comes in stateid. The filter must be either common (no UserId) or owned by the
            /// current user. A missing or non-numeric stateid parses to 0, and if no filter
            /// matches, an empty state is deserialized so both filters start blank.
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
    
                    var stateIdS = RequestHelper.QueryForm(Request, "stateid");
                    int stateId = 0;
                    int.TryParse(stateIdS, out stateId);
    
                    CreateFilterConditions(dc, true);
    
                    var currentfilter = dc.Set<Filter>().FirstOrDefault(f => f.Id == stateId && (f.UserId == null || f.UserId == Identity.Id));
                    var filterState = StateHelper.DeserializeState(currentfilter?.SerializeFilter ?? string.Empty);
                    // Both filters read the same deserialized state. This works because
                    // CreateFilterConditions has already added their conditions.
                    _taskFilter.Init(filterState);
                    _taskExpensesFilter.Init(filterState);
                    ViewData["FilterName"] = HtmlHelper.EscapeQuotes(currentfilter?.Name ?? string.Empty);
                    ViewData["Filter"] = _taskFilter;
                    ViewData["ExpensesFilter"] = _taskExpensesFilter;
                    ViewData["EditFilterId"] = stateId;
    
                    // A missing filter counts as common. Saving is allowed for the user's own
                    // filters and, with the editfilters role, for common ones, and in both cases
                    // only where the state service allows saving from the popup.
                    var isCommonFilter = currentfilter == null || !currentfilter.UserId.HasValue;
                    ViewData["CanSaveFromPopup"] = (isCommonFilter == false || (isCommonFilter && Principal.IsInRole("editfilters"))) && _tableStateService.CanSaveFromPopup(TableState.ControllerName, TableState.ActionName);
                    ViewData["IsCommonFilter"] = isCommonFilter.ToString();
                    RenderView();
                }
            }
    
            /// <summary>
            /// Runs after each data row has been added and rewrites cells for Hours, Price, Name
            /// and Assets, but only for columns that are visible. Only the DataTable row changes;
            /// the cell values held in the report rows stay as they were.
            /// </summary>
            protected override void RowAdded(AlraNixDataContext dc, object _entity, ref DataRow dr)
            {
                var entity = (TaskExpenseReportModel)_entity;
                var timeZone = Settings.DBSettings["TimeZone"];
                var timeZoneId = Identity.TimeZoneId;

                if (VisibleColumns.Any(c => c.Id.ToUpper() == "HOURS"))
                {
                    // Replaces the raw minutes from the model with the hours-and-minutes text
                    // given by FormatHelper.
                    dr["hours"] = FormatHelper.MinutesToHoursMinutes(entity.Minutes);
                }
                if (VisibleColumns.Any(c => c.Id.ToUpper() == "PRICE"))
                {

                    // Uses the same per-hour formula as the totals, with two decimals. For
                    // example, 30 minutes at rate 50 gives 30 * 50 / 60 = 25.00.
                    dr["price"] = ((decimal)entity.Minutes * entity.Rate / 60).ToString("0.00");
                }
                if (VisibleColumns.Any(c => c.Id.ToUpper() == "NAME"))
                {
                    // The name is HTML-encoded for the table view. ExportSheet decodes every cell
                    // before writing it, so the workbook shows the original text.
                    dr["Name"] = WebUtility.HtmlEncode(entity.Name);
                }

                if(VisibleColumns.Any(c => c.Id.ToUpper() == "ASSETS"))
                {
                    // Rows whose Assets value is an empty string are left as they are. For the
                    // rest, a per-row database call to uf_GetTaskAssets returns XML; the Name
                    // attribute of each descendant element is stripped of tags, and the names are
                    // joined with commas.
                    if (entity.Assets != "")
                    {

                        var ta = dc.Tasks.Where(s => s.Id == entity.Id).Select(s => dc.uf_GetTaskAssets(s.Id)).FirstOrDefault();

                        dr["Assets"] = string.Join(",", ta.ToXElement()?.Descendants().Select(a => FormatHelper.RemoveTags(a.Attribute("Name").Value)));
                    }
                }
            }
    
            /// <summary>
            /// When no report was requested, it returns an empty in-memory query. The page can then
            /// be built with all its filters and columns without touching the tasks table.
            /// </summary>
            public IQueryable<Task> GenerateBaseQuery(AlraNixDataContext dc, bool generateReport)
            {
                if (generateReport)
                {
                    return dc.Tasks; 
                }
                return new List<Task>().AsQueryable();
            }
    
    
            /// <summary>
            /// An inner join on task id, so tasks without expenses drop out of the report. A task
            /// with three expense entries gives three pairs, each carrying the same task.
            /// </summary>
            public IQueryable<TaskExpensePair> GenerateReportQuery(AlraNixDataContext dc, IQueryable<Task> query, bool generateReport)
            {
                if (generateReport)
                {
                    var data = query.Join(
                        dc.TaskExpenses,
                        task => task.Id,
                        taskExpense => taskExpense.TaskId,
                        (task, taskExpense) => new TaskExpensePair
                        {
                            TaskExpense = taskExpense,
                            Task = task
                        });
    
                    return data;
                }
                return new List<TaskExpensePair>().AsQueryable();
            }
    
            /// <summary>
            /// Handles the main report request. A report is produced when the request carries
            /// generateReport or stateid, or when ViewData holds excel; otherwise every query stays
            /// empty. The initialization calls run in a fixed order: State must exist before
            /// columns and filters read it, and the conditions must exist before InitFilter loads
            /// them.
            /// </summary>
            protected override void ProcessTable()
            {
                var generateReport = !string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "generateReport")) || !string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "stateid")) || ViewData.ContainsKey("excel");
    
                var reportName = this.GetReportName();
                var userId = ((IAlraNixIdentity)Principal.Identity).Id;
    
                using (var dc = new AlraNixDataContext())
                {
                    if (generateReport)
                    {
                        logger.Log(new NLog.LogEventInfo
                        {
                            Level = NLog.LogLevel.Info,
                            Properties =
                            {
                                {"TypeId", (int)LogTypes.Reports},
                                {"UserId", userId},
                                {"CurrentUrl", RequestHelper.GetRawUrl(Request)},
                                {"Timestamp", DateTime.Now},
                                {"Message", string.Format("report '{0}' started", reportName)}
                            }
                        });
                    }
    
                    // A long command timeout and an explicitly opened connection, so that all
                    // queries of this request run on one connection inside the transaction below.
                    dc.CommandTimeout = 1024;
                    dc.Database.GetDbConnection().Open();
                    // Read-uncommitted lets the report read rows that other transactions hold
                    // locked, at the cost of possibly seeing uncommitted changes. Nothing is
                    // written inside it, and disposing it ends the transaction.
                    using (var tran = dc.Database.BeginTransaction(IsolationLevel.ReadUncommitted))
                    {
                        #region Инициализация классных переменных
                        InitState();
                        CustomInit(dc);
                        CreateColumns(dc);
                        CreateFilterConditions(dc, false);
                        InitColumns();
                        InitFilter(false);
                        InitPaging();
                        #endregion
    
                        // The task-level steps narrow Task rows in this order: rights and archive
                        // rules, the filter conditions, then free-text search. Only afterwards are
                        // the tasks joined to their expenses.
                        var query = GenerateBaseQuery(dc, generateReport);
                        query = CustomFilter(dc, query);
                        query = FilterRows(dc, query);
                        query = Search(query, dc);
    
                        var dataQuery = GenerateReportQuery(dc, query, generateReport);
                        dataQuery = FilterExpensePairRows(dc, dataQuery);
    
                        var entities = ConvertQueryToResult(dc, dataQuery);
                        var table = CreateDataTable(dc, entities);

                        var allowPopupSave = _tableStateService.CanSaveFromPopup(Name, Action);
                        ViewData["AllowPopupSave"] = allowPopupSave;
                        
                        // The export path writes the workbook and returns from inside the using
                        // block. The finished log entry is therefore written only when the table
                        // is rendered as HTML.
                        if (ViewData.ContainsKey("excel"))
                        {
                            ExportTable(table);
                            return;
                        }
                        else
                        {
                            // Entities holds the unexecuted pair query, while DataTable holds the
                            // formatted rows of the current page.
                            ViewData["Entities"] = dataQuery;
                            ViewData["DataTable"] = table;
                            ViewData["CountOnPage"] = table.Rows.Count;
    
                            // When the request asks for it, the current filter and columns are
                            // saved as the state chosen in the popup before the table is rendered.
                            if (TableState.SaveFromPopup)
                            {
                                SaveState(false, TableState.SaveFromPopup);
                            }
    
                            ViewData["StateId"] = TableState.StateId;
    
                            RenderTable(entities);
                        }
                    }
    
                    if (generateReport)
                    {
                        logger.Log(new NLog.LogEventInfo
                        {
                            Level = NLog.LogLevel.Info,
                            Properties =
                            {
                                {"TypeId", (int)LogTypes.Reports},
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
            /// Renders only the filter panel for the current table state, with the option lists
            /// loaded because it is drawn on screen. Save rights follow the same rule as in
            /// EditFilter, but the common/personal status comes from TableState instead of a stored
            /// filter.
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
                    InitFilter(false);
    
                    ViewData["CanSaveFromPopup"] = (TableState.IsCommonFilter == false || (TableState.IsCommonFilter && Principal.IsInRole("editfilters"))) && _tableStateService.CanSaveFromPopup(TableState.ControllerName, TableState.ActionName);
                    ViewData["IsCommonFilter"] = TableState.IsCommonFilter;
    
                    RenderView();
                }
            }
    
            /// <summary>
            /// Renders the column chooser. The zero-values flag counts as set when the stored state
            /// text contains "True", and is false when no value is stored.
            /// </summary>
            public override void LoadColumns()
            {
                using (var dc = new AlraNixDataContext())
                {
                    if (string.IsNullOrEmpty(TemplatePath))
                    {
                        TemplatePath = ColumnsTemplatePath;
                    }
    
                    LayoutPath = "none";
    
                    InitState();
                    CustomInit(dc);
                    CreateColumns(dc);
                    InitColumns();
                    InitPaging();
    
                    if (State["tb_displayRowsWithZeroValues"] != null)
                    {
                        ViewData["tb_displayRowsWithZeroValues"] = State["tb_displayRowsWithZeroValues"].Contains("True");
                    }
                    else
                    {
                        ViewData["tb_displayRowsWithZeroValues"] = false;
                    }
    
                    RenderView();
                }
            }
            #endregion
    
            #region Query
            /// <summary>
            /// Unless the request applied a filter or changed columns, no task passes, so opening
            /// the page shows an empty report. Users with browsedatawithrightsinreports are limited
            /// to the tasks TaskService lets them see. Tasks of archived services are excluded
            /// unless an active Service.Path condition selects services explicitly.
            /// </summary>
            protected override IQueryable<Task> CustomFilter(AlraNixDataContext dc, IQueryable<Task> query)
            {
                if (ViewData.Contains("FilterApplied") || ViewData.Contains("ColumnsChanged"))
                {
                    if (Principal.IsInRole("browsedatawithrightsinreports"))
                    {
                        query =  TaskService.FilterTasksByUser(dc, query, Identity, 0, false, null, 100);
                    }
    
                    return (_taskFilter.Conditions.Any(
                        c => c.Active && c.Column == "Service.Path")) ? query : query.Where(q => !q.Service.IsArchive);
                }
    
                return query.Where(q => false);
    
            }
    
            /// <summary>
            /// Applies every active task condition loaded from State. When _taskFilter is null, the
            /// query passes through unchanged.
            /// </summary>
            protected override IQueryable<Task> FilterRows(AlraNixDataContext dc, IQueryable<Task> query)
            {
                if (_taskFilter != null)
                {
                    query = _taskFilter.ApplyFilter(query);
                }
    
                return query;
            }
    
            /// <summary>
            /// Applies the expense conditions to the joined pairs after the task-level narrowing.
            /// This is where expense dates, executors, hours and price take effect.
            /// </summary>
            protected IQueryable<TaskExpensePair> FilterExpensePairRows(AlraNixDataContext dc, IQueryable<TaskExpensePair> query)
            {
                if (_taskFilter != null)
                {
                    query = _taskExpensesFilter.ApplyFilter(query);
                }
    
                return query;
            }
    
            /// <summary>
            /// Adds a Dynamic LINQ predicate built by LINQHelper from the TaskExpenseReportModel
            /// type, applied to the Task query. The search text, lower-cased and trimmed, is passed
            /// as its parameter. An empty search leaves the query unchanged.
            /// </summary>
            public IQueryable<Task> Search(IQueryable<Task> query, AlraNixDataContext dc)
            {
                if (!string.IsNullOrEmpty(State["tb_search"]))
                {
                    query = query.Where(LINQHelper.GenerateSearchString(typeof(TaskExpenseReportModel), null), State["tb_search"]?.ToLower().Trim());
                }
                return query;
            }
    
            /// <summary>
            /// tb_orderby is a Dynamic LINQ ordering string, for example "Name desc", applied to
            /// the materialized models. A string that does not parse throws ParseException, which
            /// ConvertQueryToResult catches.
            /// </summary>
            protected IQueryable<TaskExpenseReportModel> Order(AlraNixDataContext dc, IQueryable<TaskExpenseReportModel> query)
            {
                if (!string.IsNullOrEmpty(State["tb_orderby"]))
                {
                    var data = query.OrderBy(State["tb_orderby"]);
                    return data;
                }
                return query;
            }
    
            /// <summary>
            /// Counts the rows, fixes the page values and publishes them to ViewData, then takes
            /// one page. With 45 rows and a page size of 20, PageCount becomes ceil(45 / 20) = 3,
            /// and a requested page outside 1..3 falls back to 1. An export always takes a single
            /// page of up to 65500 rows, which keeps it below the xls sheet row limit. A page size
            /// of zero or less returns every row.
            /// </summary>
            protected IQueryable<TaskExpenseReportModel> Paginate(AlraNixDataContext dc, IQueryable<TaskExpenseReportModel> query)
            {
                Count = query.Select(q => q.Id).Count();
                if (!ViewData.ContainsKey("excel"))
                {
                    if (Count > PageSize)
                    {
                        PageCount = (int)Math.Ceiling((double)Count / PageSize);
                    }

                    if (Page > PageCount || Page <= 0)
                    {
                        Page = 1;
                    }
                }
                else
                {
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
                    query = query.Skip((Page - 1) * PageSize).Take(PageSize);
                }
                return query;
            }
            #endregion
    
            #region Utility methods
            /// <summary>
            /// Cleans column titles for the export header: tags are stripped and the "[?]" hint
            /// marker is removed. Null or blank titles come back unchanged.
            /// </summary>
            private static string RemoveHint(string title)
            {
                if (string.IsNullOrWhiteSpace(title))
                {
                    return title;
                }
                return FormatHelper.RemoveTags(title).Replace("[?]", string.Empty);
            }
            #endregion
    
            #region Excel
            /// <summary>
            /// Builds a DataTable whose columns are the header ids, in the order of VisibleColumns.
            /// ExportSheet relies on that order because it reads cells by index. Each cell is
            /// placed by its indicator id, is skipped when no such column exists, and goes through
            /// FormatCell; RowAdded then rewrites the calculated columns.
            /// </summary>
            protected override DataTable CreateDataTable(AlraNixDataContext dc, IQueryable query)
            {
                #region Инициализация
                var entities = query.Cast<TaskExpenseReportTableRow>();
    
                var header = (List<Tuple<string, string>>)ViewData["header"];
                #endregion
                #region Подготовка Таблицы или Excel
                var table = new DataTable();
    
                foreach (var column in header)
                {
                    table.Columns.Add(column.Item1);
                }
    
    
                foreach (var d in entities)
                {
                    var row = table.NewRow();
    
                    foreach (var cell in d.Cells)
                    {
                        if (table.Columns.Contains(cell.IndicatorId))
                        {
                            row[cell.IndicatorId] = FormatCell(cell);
                        }
                    }
                    table.Rows.Add(row);
                    RowAdded(dc, d.Source, ref row);
                }
                #region формирование строки с итогом 

                // The totals cover every filtered row, so the total line is produced only when
                // everything fits on one page. It is kept in ViewData["Total"] and not added to
                // the table, so the view and ExportSheet each place it themselves.
                if (PageCount <= 1)
                {
                    var totalDataRow = table.NewRow();
                    foreach (var cell in totalRow.Cells)
                    {
                        if (table.Columns.Contains(cell.IndicatorId))
                        {
                            totalDataRow[cell.IndicatorId] = FormatCell(cell);
                        }
                    }
                    ViewData["Total"] = totalDataRow;
                }
                #endregion
                #endregion



                return table;
            }
    
            /// <summary>
            /// Formats a cell by its indicator id, ignoring case. Dates become date strings and
            /// null stays null. Ids become a link to the task view in HTML but stay plain text in
            /// exports, so the sheet can turn them into numbers. Any other value passes through
            /// unchanged.
            /// </summary>
            private object FormatCell(ReportTableCell cell)
            {
                bool excel = ViewData.ContainsKey("excel");
    
                switch (cell.IndicatorId.ToUpper())
                {
                    case "EXPENSESDATE":
                        var date = cell.RawValue as DateTime?;
    
                        if (date == null)
                        {
                            return null;
                        }
    
                        return FormatHelper.ToDateString(date);
                    case "ID":
                        var num = cell.RawValue as int?;
    
                        if (num == null)
                        {
                            return null;
                        }
    
                        if (excel)
                        {
                            return num.ToString();
                        }
                        else
                        {
                            return $"<a id='taskid_{num}' href='Task/View/{num}'>{num}</a>";
                        }
                    default:
                        return cell.RawValue;
                }
            }
            #endregion
            #region Columns
            /// <summary>
            /// Loads the columns from the XML configuration and publishes a copy of them as the
            /// default set. The custom column dictionary is published empty, so the view receives
            /// no extra column groups.
            /// </summary>
            protected override void CreateColumns(AlraNixDataContext dc)
            {
                ViewData["HasCustomColumns"] = true;
                CreateColumnsFromXml();
                var customColumnsList = new Dictionary<string, List<Column>>();
                var defaultColumns = new List<Column>(Columns);
                ViewData["DefaultColumns"] = defaultColumns;
    
                var userFieldsKey = ResourceHelper.GeneralResource("Menu.AdditionalUserFields");
                var customColumns = new Dictionary<string, List<Column>>();
                var taskTypes = dc.TaskTypes.ToList();
                var userFields = dc.UserFields.ToList();
    
                ViewData["CustomColumnsList"] = customColumnsList;
            }
    
            #endregion

            /// <summary>
            /// Writes one sheet for each exported page, named PageN. Row 0 holds the cleaned titles
            /// of the visible columns, and a column without a title is given zero width. Data rows
            /// follow from row 1, and each cell is read by position, which relies on the DataTable
            /// columns matching VisibleColumns in order. Each cell's type and style come from the
            /// column's ExcelDataType.
            /// </summary>
            protected override void ExportSheet(IEnumerable<DataRow> rows, HSSFWorkbook workbook, int page)
            {
                var sheet = (HSSFSheet)workbook.CreateSheet(string.Format("Page{0}", page));
                var cellStyles = new ExcelCellStyles(ref workbook);

                sheet.CreateRow(0);
                var header = sheet.CreateRow(0);


                var column = 0;
                int row = 1;
                sheet.SetActive(true);
                foreach (var col in VisibleColumns)
                {
                    if (!string.IsNullOrEmpty(col.Title))
                    {
                        var cell = header.CreateCell(column);
                        cell.SetCellValue(FormatHelper.RemoveTags(col.Title));
                        cell.CellStyle = cellStyles.Header;
                        if (col.ExcelWidth > 0)
                        {
                            // ExcelWidth from the configuration is multiplied by 100 to give the
                            // sheet width units.
                            sheet.SetColumnWidth(column, col.ExcelWidth * 100);
                        }
                    }
                    else
                    {
                        sheet.SetColumnWidth(column, 0);
                    }
                    column++;
                }
                #region Данные
    
                // When a row throws, the catch moves on and finally still advances the row
                // counter. The failed row stays blank or partly filled, and later rows keep their
                // positions.
                foreach (DataRow dataRow in rows)
                {
                    try
                    {
                        var rowExcel = sheet.CreateRow(row);
    
                        for (var j = 0; j < column; j++)
                        {
                            if (!string.IsNullOrEmpty(VisibleColumns[j].Title))
                            {
                                var cell = rowExcel.CreateCell(j);
                                cell.CellStyle = cellStyles.Default;
    
                                var vc = VisibleColumns[j];
                                // Reverses the HTML encoding from RowAdded, so entities such as
                                // &amp; appear as plain characters in the sheet.
                                string v = WebUtility.HtmlDecode(dataRow[j].ToString());
    
                                switch (vc.ExcelDataType.ToUpper())
                                {
                                    case "NUMERIC":
                                        cell.SetCellType(CellType.Numeric);
                                        if (v.Contains('.'))
                                        {
                                            v = v.Replace(".", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
                                        }
                                        cell.SetCellValue(!string.IsNullOrEmpty(v) ? Convert.ToDouble(v) : Convert.ToDouble(0));
                                        cell.CellStyle = cellStyles.Numeric;
                                        break;
                                    case "ID":
                                        cell.SetCellType(CellType.Numeric);
                                        cell.SetCellValue(!string.IsNullOrEmpty(v) ? Convert.ToInt32(v) : Convert.ToInt32(0)
                                        );
                                        cell.CellStyle = cellStyles.Int;
                                        break;
                                    // The recognized true spellings, "True" and one localized
                                    // word, are written as the Common.Yes resource, and the
                                    // matching false spellings as Common.No. Any other text is
                                    // written unchanged.
                                    case "BOOLEAN":
                                        string key;
                                        if (!string.IsNullOrEmpty(vc.TdId))
                                        {
                                            switch (v)
                                            {
                                                case "True":
                                                case "Да":
                                                    key = ResourceHelper.GeneralResource("Common.Yes");
                                                    break;
                                                case "False":
                                                case "Нет":
                                                    key = ResourceHelper.GeneralResource("Common.No");
                                                    break;
                                                default:
                                                    key = v;
                                                    break;
                                            }
                                        }
                                        else
                                        {
                                            switch (v)
                                            {
                                                case "True":
                                                case "Да":
                                                    key = ResourceHelper.GeneralResource("Common.Yes");
                                                    break;
                                                case "False":
                                                case "Нет":
                                                    key = ResourceHelper.GeneralResource("Common.No");
                                                    break;
                                                default:
                                                    key = v;
                                                    break;
                                            }
                                        }
                                        cell.SetCellValue(key);
                                        cell.CellStyle = cellStyles.Boolean;
                                        break;
                                    case "DATETIME":
                                        // Dates that convert to a value after DateTime.MinValue
                                        // are written as dates; everything else is written as a
                                        // single space, still with the date style.
                                        var dateTime = FormatHelper.ToDateTime(v);
                                        if (dateTime > DateTime.MinValue)
                                        {
                                            cell.SetCellValue(dateTime);
                                        }
                                        else
                                        {
                                            cell.SetCellValue(" ");
                                        }
                                        cell.CellStyle = cellStyles.DateTime;
                                        break;
                                    case "TIME":
                                        var num = FormatHelper.ToExcelSerialNumber(v);
                                        cell.CellStyle = cellStyles.TimeOnly;
                                        cell.SetCellValue(Convert.ToDouble(num));
                                        break;
                                    case "LINK":
                                        if (string.IsNullOrEmpty(v))
                                        {
                                            break;
                                        }
    
                                        // The appended space lets the first pattern's lookahead,
                                        // which needs punctuation followed by whitespace, match a
                                        // link that ends the text.
                                        v += " ";
    
                                        var rg = new Regex(@"(http(s)?://([a-zA-Z0-9\-\.])+([a-zA-Z0-9\~\!\@\#\$\%\^\&amp;\*_\(\)\-\=\+\\\/\?\.\,\:\;\']*)(?=[\.\,\;\)]\s))", RegexOptions.IgnoreCase);
                                        var rg1 = new Regex(@"((?<![\""\>])http(s)?://([a-zA-Z0-9\-\.])+([a-zA-Z0-9\~\!\@\#\$\%\^\&amp;\*_\(\)\-\=\+\\\/\?\.\,\:\;\']*))", RegexOptions.IgnoreCase);
                                        var format = rg.Replace(v, "$1");
    
                                        // Takes the first http or https address that does not
                                        // follow a quote or '>'.
                                        var lstLink = rg1.Match(format).ToString();
    
                                        if (!string.IsNullOrEmpty(lstLink))
                                        {
                                            // A hyperlink is attached only for addresses shorter
                                            // than 255 characters. The address is removed from the
                                            // shown text only if other text remains; a cell
                                            // holding nothing but a link keeps it.
                                            if (lstLink.Length < 255)
                                            {
                                                var link = new HSSFHyperlink(HyperlinkType.Url) { Address = lstLink };
                                                cell.Hyperlink = link;
                                            }
                                            if (!string.IsNullOrEmpty(v.Replace(lstLink, "").Trim()))
                                            {
                                                v = v.Replace(lstLink, "");
                                            }
                                        }
    
                                        //Обработка случая когда ссылка превышает 255 символов, Excel d такие не работают
                                        cell.SetCellValue(v.Trim());
                                        cell.CellStyle = lstLink.Length < 255 ? cellStyles.Link : cellStyles.Default;
    
                                        break;
                                    case "EMAIL":
                                        if (string.IsNullOrEmpty(v))
                                        {
                                            break;
                                        }
    
                                        // The cell text becomes a mailto hyperlink, and the
                                        // address is shown as the cell value.
                                        string sAdr = string.Format("mailto:" + v + "");
                                        var email = new HSSFHyperlink(HyperlinkType.Url) { Address = sAdr };
                                        cell.Hyperlink = email;
                                        cell.SetCellValue(v);
                                        cell.CellStyle = cellStyles.Link;
                                        break;
                                    // Extracts a link the same way as LINK. The remaining text is
                                    // written as an integer when it parses and as text otherwise,
                                    // so a task number stays numeric while still carrying its
                                    // link.
                                    case "LINKID":
                                        if (string.IsNullOrEmpty(v))
                                        {
                                            break;
                                        }
    
                                        v += " ";
    
                                        var rgx = new Regex(@"(http(s)?://([a-zA-Z0-9\-\.])+([a-zA-Z0-9\~\!\@\#\$\%\^\&amp;\*_\(\)\-\=\+\\\/\?\.\,\:\;\']*)(?=[\.\,\;\)]\s))", RegexOptions.IgnoreCase);
                                        var rgx1 = new Regex(@"((?<![\""\>])http(s)?://([a-zA-Z0-9\-\.])+([a-zA-Z0-9\~\!\@\#\$\%\^\&amp;\*_\(\)\-\=\+\\\/\?\.\,\:\;\']*))", RegexOptions.IgnoreCase);
                                        var format1 = rgx.Replace(v, "$1");
    
                                        var lstLink1 = rgx1.Match(format1).ToString();
    
                                        if (!string.IsNullOrEmpty(lstLink1))
                                        {
                                            if (lstLink1.Length < 255)
                                            {
                                                var link = new HSSFHyperlink(HyperlinkType.Url) { Address = lstLink1 };
                                                cell.Hyperlink = link;
                                            }
                                            if (!string.IsNullOrEmpty(v.Replace(lstLink1, "").Trim()))
                                            {
                                                v = v.Replace(lstLink1, "");
                                            }
                                        }
    
                                        try
                                        {
                                            cell.SetCellValue(Convert.ToInt32(v));
                                        }
                                        catch
                                        {
                                            cell.SetCellValue(v);
                                        }
                                        cell.CellStyle = lstLink1.Length < 255 ? cellStyles.LinkInt : cellStyles.Default;
                                        break;
                                    case "WRAP":
                                        // Text is cut to its first 32750 characters, below the
                                        // per-cell text limit of the xls format, and shown with
                                        // wrapping.
                                        cell.SetCellValue(FormatHelper.GetFirstSubstring(v, 32750));
                                        cell.CellStyle = cellStyles.Wrap;
                                        break;
                                    case "MONEY":
                                        cell.SetCellType(CellType.Numeric);
                                        if (v.Contains('.'))
                                        {
                                            v = v.Replace(".", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
                                        }
                                        cell.SetCellValue(!string.IsNullOrEmpty(v) ? Convert.ToDouble(v) : Convert.ToDouble(0));
                                        cell.CellStyle = cellStyles.Money;
                                        break;
                                    // Unlike NUMERIC, an empty value is written as an empty string
                                    // instead of 0, so blank cells stay blank.
                                    case "NUMERICEMPTY":
                                        cell.SetCellType(CellType.Numeric);
                                        if (v.Contains('.'))
                                        {
                                            v = v.Replace(".", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
                                        }
                                        if (!string.IsNullOrEmpty(v))
                                        {
                                            cell.SetCellValue(Convert.ToDouble(v));
                                        }
                                        else
                                        {
                                            cell.SetCellValue("");
                                        }
                                        cell.CellStyle = cellStyles.Numeric;
                                        break;
                                    default:
                                        cell.SetCellValue(FormatHelper.GetFirstSubstring(v, 32750));
                                        break;
                                }
                            }
                        }
                    }

                    catch { continue; }
                    finally { row++; }
                }
                #endregion
                #region Итоговая строка
                // The total line is added only when CreateDataTable stored one, which happens when
                // all rows fit on one page. It goes directly below the last data row and uses the
                // total styles.
                if (ViewData.ContainsKey("Total"))
                {
                    var rowExcel = sheet.CreateRow(row);
    
                    var totalRow = ViewData["Total"] as DataRow;
    
                    if (totalRow != null)
                    {
                        for (var j = 0; j < column; j++)
                        {
                            var vc = VisibleColumns[j];
                            var cell = rowExcel.CreateCell(j);
    
                            // Numeric and id kinds of total cells are converted from their text,
                            // and empty text counts as 0. Cells of other kinds, such as the label
                            // and the hours text, are written as text in the header style.
                            var v = totalRow[j].ToString();
    
                            switch (vc.ExcelDataType.ToUpper())
                            {
                                case "NUMERICEMPTY":
                                case "NUMERIC":
                                case "LINKNUMERIC":
                                    cell.SetCellType(CellType.Numeric);
                                    cell.SetCellValue(string.IsNullOrEmpty(v) ? Convert.ToDouble(0) : Convert.ToDouble(v));
                                    cell.CellStyle = cellStyles.TotalNumeric;
                                    break;
                                case "ID":
                                case "LINKID":
                                    cell.SetCellType(CellType.Numeric);
                                    cell.SetCellValue(string.IsNullOrEmpty(v) ? Convert.ToInt32(0) : Convert.ToInt32(v));
                                    cell.CellStyle = cellStyles.TotalInt;
                                    break;
                                case "MONEY":
                                    cell.SetCellType(CellType.Numeric);
                                    if (v.Contains('.'))
                                    {
                                        v = v.Replace(".", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
                                    }
                                    cell.SetCellValue(!string.IsNullOrEmpty(v) ? Convert.ToDouble(v) : Convert.ToDouble(0));
                                    cell.CellStyle = cellStyles.TotalMoney;
                                    break;
                                default:
                                    cell.SetCellValue(v);
                                    cell.CellStyle = cellStyles.Header;
                                    break;
    
                            }
    
                        }
                    }
                }
                #endregion
                // Makes the spreadsheet program recalculate any formulas when the file is opened.
                sheet.ForceFormulaRecalculation = true;
            }
        }
}

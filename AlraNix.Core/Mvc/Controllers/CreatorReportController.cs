/*
 * Builds a report with one row per non-archived user who created tasks matching the task filter,
 * counting those tasks by status, overdue flags, hours, money and quality columns. CustomFilter
 * runs the task filter, narrowed to the viewer's rights when the role requires it, keeps the
 * matching tasks in _tasks and turns their distinct creator ids into the user query.
 * ConvertQueryToResult projects each user to id and name, and RowAdded fills the numbers from that
 * user's share of _tasks. The AddLinks methods then replace filled cells with links, or Excel
 * redirect text, to the task report pre-filtered to the same creator and condition. _taskFilter is
 * shared by all of them: its active conditions drive both counting and link building.
 */
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Common.State;
using AlraNix.Domain.Filters;
using AlraNix.Domain.Models;
using AlraNix.Domain.Services;
using AlraNix.Helpers;
using AlraNix.Security;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using System.Linq.Dynamic.Core;

using AlraNix.Domain.Exceptions;
using AlraNix.Web.Toolkit;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System.Linq.Expressions;

namespace AlraNix.Mvc.Controllers
{
    /// <summary>
    /// Отчет по заявителям
    /// </summary>
    [AllowedRole("viewreports")]
    public class CreatorReportController : ReportController<AlraNixDataContext, User>
    {
        /// <summary>
        /// Tasks that passed the filter in CustomFilter; RowAdded counts each creator's share from
        /// it, so it relies on CustomFilter having run earlier in the same request.
        /// </summary>
        IQueryable<Task> _tasks;

        protected ISettingsService SettingsService { get; set; }

        protected ITaskService TaskService { get; set; }

        protected ITaskFileService TaskFileService { get; set; }

        protected ITaskAutoAssignService TaskAutoAssignService { get; set; }

        /// <summary>
        /// Название отчета 
        /// </summary>       
        protected sealed override string GetReportName()
        {
            return "Creator Report";
        }

        /// <summary>
        /// Фильтр заявок
        /// </summary>
        readonly Filter<Task> _taskFilter = new Filter<Task>();

        public CreatorReportController() : base()
        {
            // The filter template set here is also the fallback TemplatePath used by EditFilter.
            ConfiguratorPath = "~/xml/reports/creatorreport.xml";
            SettingsService = new SettingsService();
            TaskFileService = new TaskFileService();
            TaskAutoAssignService = new TaskAutoAssignService();
            // TaskService is built from the three services created just above, so they must exist
            // first; the mapper is resolved from the application service provider.
            TaskService = new TaskService(SettingsService, TaskFileService, TaskAutoAssignService, AppServicesHelper.Services.GetService<AutoMapper.IMapper>());            
            FilterTemplatePath = "~/views/creatorreport/filter.haml";
        }

        /// <summary>
        /// Создание условий фильтрации
        /// </summary>
        /// <param name="dc">Контекст БД</param>
        protected override void CreateFilterConditions(AlraNixDataContext dc, bool render)
        {            
            // All conditions are placed on the single _taskFilter that counting and link building
            // later read; render is passed through unchanged.
            CreateTaskFilterConditions(dc, _taskFilter, render);
        }

        /// <summary>
        /// Инициализация фильтра заявок
        /// </summary>
        /// <param name="isEmpty"></param>
        protected override void InitFilter(bool isEmpty = false)
        {
            // Values come from the current table state; when the state has no id, 0 is used for
            // the name lookup, and the name is quote-escaped for the view.
            _taskFilter.Init(State);
            ViewData["Filter"] = _taskFilter;
            using (var dc = new AlraNixDataContext())
            {
                ViewData["FilterName"] = _tableStateService.GetStateName(dc, TableState.StateId.GetValueOrDefault(0)).EscapeQuotes();
            }
            ViewData["EditFilterId"] = TableState.StateId;
        }

        /// <summary>
        /// Дополнительная фильтрация
        /// </summary>
        /// <param name="dc">Контекст БД</param>
        /// <param name="query">IQueryable типа запроса к БД</param>
        protected override IQueryable<User> CustomFilter(AlraNixDataContext dc, IQueryable<User> query)
        {
            // Starts as an empty list so RowAdded always has a set to query, even when no filter
            // has been applied.
            _tasks = new List<Task>().AsQueryable();

            // Tasks are only queried once the filter is applied or the columns change; until then
            // the report stays empty.
            if (ViewData.Contains("FilterApplied") || ViewData.Contains("ColumnsChanged"))
            {
                _tasks = dc.Tasks;

                // Если роль просматриваем только с правами, то
                // фильруем заявки согласно правам пользователя
                if (Principal.IsInRole("browsedatawithrightsinreports"))
                {
                    // Rights narrowing happens before the user's filter, so the filter only ever
                    // sees tasks the viewer may browse.
                    _tasks = TaskService.FilterTasksByUser(dc, _tasks, Identity);
                }                        

                // Получаем и фильтруем заявки из фильтра                
                _tasks = _taskFilter.ApplyFilter(_tasks);

                // Получение заявителей и преобразование их в пользователей подразделения
                IQueryable<int> creatorIds = _tasks.Select(t => t.CreatorId).Distinct();
                // Users are rebuilt from dc.Users rather than the incoming query, keeping
                // non-archived users whose id is among the distinct creator ids, passed to InRange
                // together with 2000, ordered by name.
                query = dc.Users.Where(u => !u.IsArchive)
                    .InRange(u => u.Id, 2000, creatorIds)
                    .OrderBy(u => u.Name).AsQueryable();
            }
            else
            {
                // Where(false) keeps the query type while returning no rows, so the unfiltered
                // page shows an empty table.
                query = query.Where(q => false);
            }
            return query;
        }
        /// <summary>
        /// Создание колонок в таблице
        /// </summary>
        /// <param name="dc">Контекст БД</param>
        protected override void CreateColumns(AlraNixDataContext dc)
        {
            // Base columns are created before the groups that span them.
            base.CreateColumns(dc);
            CreateColumnGroups();
        }

        /// <summary>
        /// Создание групп колонок
        /// </summary>
        void CreateColumnGroups()
        {
            // Group spans must follow the column order: one leading column, Statuses.Count + 1
            // columns for the status group, then two columns each for the next two groups. With 5
            // statuses the status group spans 6 columns.
            List<ColumnGroup> columnGroups = new List<ColumnGroup>()
            {
                new ColumnGroup("", 1),
                new ColumnGroup(ResourceHelper.GeneralResource("Reports.ApplicationsInStatuses"), Statuses.Count + 1),
                new ColumnGroup(ResourceHelper.GeneralResource("Reports.BrokenTime"), 2),
                new ColumnGroup(ResourceHelper.GeneralResource("Reports.Stafftime"), 2),
            };
            ViewData["ColumnGroups"] = columnGroups;
        }

        /// <summary>
        /// Конвертирование запроса в результат
        /// </summary>
        /// <param name="dc">Контекст БД</param>
        /// <param name="query">IQueryable типа запроса к БД</param>
        protected override IQueryable ConvertQueryToResult(AlraNixDataContext dc, IQueryable<User> query)
        {
            // Only id and name are projected; every number in the row is filled later in RowAdded.
            return query
                .OrderBy(u => u.Name)
                .Select(u => new CreatorReportUser
                {
                    Id = u.Id,
                    Name = u.Name
                });
        }

        /// <summary>
        /// Обработка добавленной строки
        /// </summary>
        /// <param name="dc">Контекст БД</param>
        /// <param name="entity">Сущность строки</param>
        /// <param name="dr">Строка</param>
        protected override void RowAdded(AlraNixDataContext dc, object entity, ref DataRow dr)
        {            
            // Entities come from ConvertQueryToResult, so each one is a CreatorReportUser.
            CreatorReportUser creator = entity as CreatorReportUser;

            DataTable table = dr.Table;

            // ToList loads the creator's tasks once, so all the counts below run in memory on that
            // list instead of issuing separate queries.
            var creatorTasks = _tasks.Where(x => x.CreatorId == creator.Id).ToList();
            foreach (var status in Statuses)
            {
                string key = "Status" + status.Id;
                if (table.Columns.Contains(key))
                {
                    // A zero count is stored as null, leaving the cell blank; the link methods
                    // skip blank cells, so only nonzero counts become links. Example: 3 tasks in
                    // this status give 3, none gives a blank cell.
                    int? count = creatorTasks.Count(x => x.StatusId == status.Id);
                    dr[key] = (count > 0) ? count : null;
                }
            }

            // Status-1 holds the creator's total number of tasks, blank when there are none.
            if (table.Columns.Contains("Status-1"))
            {
                dr["Status-1"] = creatorTasks.Any() ? creatorTasks.Count() : (int?)null;
            }

            // Количество просроченых заявок
            if (table.Columns.Contains("reactionoverdue"))
            {
                // Only tasks whose flag is explicitly true are counted; null flags are left out.
                int? reactionOverdue = creatorTasks.Count(x => x.ReactionOverdue == true); 
                dr["reactionoverdue"] = (reactionOverdue > 0) ? reactionOverdue : null;
            }
            if (table.Columns.Contains("resolutionoverdue"))
            {
                int? resolutionOverdue = creatorTasks.Count(x => x.ResolutionOverdue == true);
                dr["resolutionoverdue"] = (resolutionOverdue > 0) ? resolutionOverdue : null;
            }

            if (table.Columns.Contains("hours"))
            {
                // SingleOrDefault throws if more than one active condition shares the column name;
                // a condition of another type makes the as-cast yield null.
                var manual = _taskFilter.Conditions.SingleOrDefault(c => c.Column == "manual" && c.Active) as ReportsManualFilter<Task>;
                var manualDate = _taskFilter.Conditions.SingleOrDefault(c => c.Column == "expensesdate" && c.Active) as TaskExpensesDateFilterCondition;
                // Default is the sum of task Hours; an active expenses-date condition replaces it
                // with the minutes of the expenses that condition keeps, and an expenses manual
                // filter replaces both. Example: expenses of 90 and 30 minutes give 2 hours.
                decimal? hours = creatorTasks.Where(x => x.Hours.HasValue).Sum(x => x.Hours);
                if (manualDate != null)
                {
                    hours = manualDate.FilterExpenses(creatorTasks.SelectMany(x => x.TaskExpenses).AsQueryable())
                        .Sum(e => e.Minutes / (decimal?)60);
                }
                if (manual != null && manual.IsExpanses)
                {
                    // The manual value wraps an expense predicate in TaskExpenses.Any(...);
                    // removing that prefix and one trailing ')' leaves a predicate applied to each
                    // expense through System.Linq.Dynamic.Core. Example:
                    // TaskExpenses.Any(Minutes>30) becomes Minutes>30.
                    string whereClause = manual.GetValue().Replace("TaskExpenses.Any(", "");
                    if (whereClause[whereClause.Length - 1] == ')')
                    {
                        whereClause = whereClause.Substring(0, whereClause.Length - 1);
                    }
                    hours = creatorTasks.SelectMany(x => x.TaskExpenses).AsQueryable()
                        .Where(whereClause)
                        .Sum(e => e.Minutes / (decimal?)60);
                }
                string hoursStr = GetTimeFormat(hours);
                // Null or zero hours are written as the string 0 instead of the formatted time.
                dr["hours"] = hours > (decimal?)0 ? hoursStr : "0";
            }

            if (table.Columns.Contains("money"))
            {
                var manual = _taskFilter.Conditions.SingleOrDefault(c => c.Column == "manual" && c.Active) as ReportsManualFilter<Task>;
                var manualDate = _taskFilter.Conditions.SingleOrDefault(c => c.Column == "expensesdate" && c.Active) as TaskExpensesDateFilterCondition;
                // Same precedence as hours, but expense cost is minutes in hours times the rate:
                // 90 minutes at rate 200 give 300.
                decimal? money = creatorTasks.Where(x => x.Price.HasValue).Sum(e => e.Price);
                if (manualDate != null)
                {
                    money = manualDate.FilterExpenses(creatorTasks.SelectMany(x => x.TaskExpenses).AsQueryable())
                        .Sum(e => e.Minutes / (decimal?)60 * e.Rate);
                }
                if (manual != null && manual.IsExpanses)
                {
                    string whereClause = manual.GetValue().Replace("TaskExpenses.Any(", "");
                    if (whereClause[whereClause.Length - 1] == ')')
                    {
                        whereClause = whereClause.Substring(0, whereClause.Length - 1);
                    }
                    money = creatorTasks.SelectMany(x => x.TaskExpenses).AsQueryable()
                        .Where(whereClause)
                        .Sum(e => e.Minutes / (decimal?)60 * e.Rate);
                }
                // Null or non-positive money is written as 0.
                dr["money"] = money > (decimal?)0 ? money : 0;
            }

            // Quality columns are filled from the same loaded task list and filter.
            AddQualityColumns(dc, table, dr, creatorTasks, _taskFilter);
        }

        /// <summary>
        /// Ссылка на фильтр заявок для колонок в статусами
        /// </summary>
        /// <param name="dc">Контекст БД</param>
        /// <param name="dr">Строка</param>
        /// <param name="creatorId">Идентификатор заявителя</param>
        protected override void AddLinksFromStatuses(AlraNixDataContext dc, DataRow dr, string creatorId)
        {
            // In Excel mode the current user is loaded once to build absolute redirect paths;
            // First throws if no such user exists.
            bool isExcel = ViewData.ContainsKey("excel");
            User user = isExcel ? dc.Users.First(u => u.Id == Identity.Id) : null;
            foreach (DataColumn column in dr.Table.Columns)
            {
                // Matches every column whose name starts with Status, including Status-1, and only
                // cells RowAdded actually filled.
                if (column.ColumnName.StartsWith("Status") && dr[column] != null && dr[column] != DBNull.Value)
                {
                    // Status-1 parses to -1, so statusId > 0 is false and no single status is
                    // added to the link, giving the creator's total; Status7 parses to 7 and adds
                    // fltstatusid=7.
                    int statusId = Convert.ToInt32(column.ColumnName.Substring("Status".Length));
                    string filterParameters;
                    // Restricts the linked task list to this creator; it ends up as the manual
                    // filter part of the link.
                    string localFilter = $"CreatorId=={creatorId}";
                    string serializedFilter = _taskFilter.SerializeFilterColumns("manual");

                    if (!string.IsNullOrEmpty(serializedFilter))
                    {
                        string tmpFilter = statusId > 0 ? _taskFilter.Serialize("manual", "statusid") : _taskFilter.Serialize("manual");
                        // The serialized filter, the manual columns without their last character
                        // and the creator restriction are joined with %26%26, the URL-encoded form
                        // of &&.
                        filterParameters = $"({tmpFilter}{serializedFilter.Substring(0, serializedFilter.Length - 1)})%26%26({localFilter})";
                    }
                    else
                    {
                        filterParameters = statusId > 0 ? _taskFilter.Serialize("statusid") : _taskFilter.Serialize();
                        filterParameters += $"fltmanual={localFilter}";
                    }

                    // reset=true is always sent; a specific status also adds fttstatusid=1 and its
                    // fltstatusid value.
                    string url = $"task/report?reset=true&{filterParameters}{(statusId > 0 ? $"&fttstatusid=1&fltstatusid={statusId}" : string.Empty)}";

                    // Excel gets a redirect.htm address under the user's service desk path
                    // followed by the value; the page gets a post-href anchor around the value.
                    dr[column] = isExcel ?
                        $"{user.GetServiceDeskPath().TrimEnd('/')}/redirect.htm?page={FormatHelper.ConvertLinkForExcel(url)} {dr[column]}" :
                        $"<a class=\"post-href\" href=\"{url}\">{dr[column]}</a>";
                }
            }
        }

        /// <summary>
        /// Ссылка на фильтр заявок для колонок просроченных заявок
        /// </summary>
        /// <param name="dc">Контекст БД</param>
        /// <param name="dr">Строка</param>
        /// <param name="creatorId">Идентификатор заявителя</param>
        protected override void AddLinksFromOverdueTasks(AlraNixDataContext dc, DataRow dr, string creatorId)
        {
            bool isExcel = ViewData.ContainsKey("excel");
            User user = isExcel ? dc.Users.First(u => u.Id == Identity.Id) : null;
            foreach (DataColumn column in dr.Table.Columns)
            {
                // The column name is used both as the serialized key and as the ftt flag, so
                // reactionoverdue produces &fttreactionoverdue=1.
                if (column.ColumnName == "reactionoverdue" || column.ColumnName == "resolutionoverdue")
                {
                    // Blank cells, where RowAdded found no overdue tasks, stay unlinked.
                    if (dr[column] != null && dr[column] != DBNull.Value)
                    {
                        string filterParameters;
                        string localFilter = $"CreatorId=={creatorId}";
                        string serializedFilter = _taskFilter.SerializeFilterColumns("manual");
                        if (!string.IsNullOrEmpty(serializedFilter))
                        {
                            filterParameters = $"({_taskFilter.Serialize("manual", column.ColumnName)}{serializedFilter.Substring(0, serializedFilter.Length - 1)})%26%26({localFilter})";
                        }
                        else
                        {
                            filterParameters = _taskFilter.Serialize(column.ColumnName);
                            filterParameters += $"fltmanual={localFilter}";
                        }
                        string url = $"task/report?reset=true&{filterParameters}&ftt{column.ColumnName}=1";

                        dr[column] = isExcel ?
                             $"{user.GetServiceDeskPath().TrimEnd('/')}/redirect.htm?page={FormatHelper.ConvertLinkForExcel(url)} {dr[column]}" :
                             $"<a class=\"post-href\" href=\"{url}\">{dr[column]}</a>";
                    }
                }
            }
        }

        /// <summary>
        /// Ссылка на фильтр заявок для колонок с показателями качества для заявок
        /// </summary>
        /// <param name="dc">Контекст БД</param>
        /// <param name="dr">Строка</param>
        /// <param name="creatorId">Идентификатор заявителя</param>
        protected override void AddLinksFromQualitiesParamsTasks(AlraNixDataContext dc, DataRow dr, string creatorId)
        {
            bool isExcel = ViewData.ContainsKey("excel");
            User user = isExcel ? dc.Users.First(u => u.Id == Identity.Id) : null;
            string periodsFilter = string.Empty;
            // Only an active TaskPeriodDateFilterCondition on ResolutionDateFact is used; its
            // CustomToString text is appended after the serialized filter, and SingleOrDefault
            // throws if two such conditions are active.
            TaskPeriodDateFilterCondition periodPredicate = (TaskPeriodDateFilterCondition)_taskFilter.Conditions.SingleOrDefault(c => c.GetType() == typeof(TaskPeriodDateFilterCondition) && c.Column == "ResolutionDateFact" && c.Active);
            if (periodPredicate != null)
            {
                periodsFilter = periodPredicate.CustomToString();
            }
            foreach (DataColumn column in dr.Table.Columns)
            {
                if (dr[column] != null && dr[column] != DBNull.Value)
                {
                    if (column.ColumnName == "completedontime")
                    {

                        string filterParameters;
                        // Adds a fixed status and no true resolution-overdue flag to the creator
                        // restriction, matching the completed-on-time count.
                        string localFilter = $"CreatorId=={creatorId}%26%26" + "Status.IsFixed%26%26(!ResolutionOverdue.HasValue||!ResolutionOverdue.Value)";
                        string serializedFilter = _taskFilter.SerializeFilterColumns("manual");
                        if (!string.IsNullOrEmpty(serializedFilter))
                        {
                            // Spaces are removed from the serialized filter before the period text
                            // is appended.
                            filterParameters = $"({_taskFilter.Serialize("manual").Replace(" ", "") + periodsFilter}{serializedFilter.Substring(0, serializedFilter.Length - 1)})%26%26({localFilter})";
                        }
                        else
                        {
                            filterParameters = _taskFilter.Serialize().Replace(" ", "") + periodsFilter + "fltmanual=" + localFilter;
                        }

                        string url = $"task/report?reset=true&{filterParameters}";

                        dr[column] = isExcel ?
                            $"{user.GetServiceDeskPath().TrimEnd('/')}/redirect.htm?page={FormatHelper.ConvertLinkForExcel(url)} {dr[column]}" :
                            $"<a class=\"post-href\" href=\"{url}\">{dr[column]}</a>";
                    }
                    if (column.ColumnName == "completedtotal")
                    {
                        string filterParameters;
                        // Completed total only requires a fixed status, with no overdue condition.
                        string localFilter = $"CreatorId=={creatorId}%26%26" + "Status.IsFixed";
                        string serializedFilter = _taskFilter.SerializeFilterColumns("manual");

                        if (!string.IsNullOrEmpty(serializedFilter))
                        {
                            filterParameters = $"({_taskFilter.Serialize("manual").Replace(" ", "") + periodsFilter}{serializedFilter.Substring(0, serializedFilter.Length - 1)})%26%26({localFilter})";
                        }
                        else
                        {
                            filterParameters = _taskFilter.Serialize().Replace(" ", "") + periodsFilter + "fltmanual=" + localFilter;
                        }

                        string url = $"task/report?reset=true&{filterParameters}";

                        dr[column] = isExcel ?
                             $"{user.GetServiceDeskPath().TrimEnd('/')}/redirect.htm?page={FormatHelper.ConvertLinkForExcel(url)} {dr[column]}" :
                             $"<a class=\"post-href\" href=\"{url}\">{dr[column]}</a>";
                    }
                    if (column.ColumnName == "inprogressoverdue")
                    {
                        string filterParameters;
                        // Requires a status that is neither final, fixed nor initial, and a
                        // resolution-overdue flag that is set and true.
                        string localFilter = $"CreatorId=={creatorId}%26%26" + "(!Status.IsFinal%26%26!Status.IsFixed%26%26!Status.IsInitial)%26%26(ResolutionOverdue.HasValue%26%26ResolutionOverdue.Value)";
                        string serializedFilter = _taskFilter.SerializeFilterColumns("manual");

                        if (!string.IsNullOrEmpty(serializedFilter))
                        {
                            filterParameters = $"({_taskFilter.Serialize("manual").Replace(" ", "") + periodsFilter}{serializedFilter.Substring(0, serializedFilter.Length - 1)})%26%26({localFilter})";
                        }
                        else
                        {
                            filterParameters = _taskFilter.Serialize().Replace(" ", "") + "fltmanual=" + localFilter;
                        }

                        string url = $"task/report?reset=true&{filterParameters}";

                        dr[column] = isExcel ?
                            $"{user.GetServiceDeskPath().TrimEnd('/')}/redirect.htm?page={FormatHelper.ConvertLinkForExcel(url)} {dr[column]}" :
                            $"<a class=\"post-href\" href=\"{url}\">{dr[column]}</a>";
                    }
                }

            }
        }

        /// <summary>
        /// Кастомная инициализация
        /// </summary>
        /// <param name="dc">Контекст БД</param>
        protected override void CustomInit(AlraNixDataContext dc)
        {
            // The cookie's presence is passed as a flag, and its value, or an empty string when
            // absent, as the setting.
            string settingsCookie = Request.Cookies["tb_taskfiltersetting"];
            Domain.Models.Filter.SetCurrentSetting(dc, ViewData, settingsCookie != null, settingsCookie ?? string.Empty, Identity.Id, true);
        }

        /// <summary>
        /// Список
        /// </summary>
        public override void List()
        {
            // Template, scripts and stylesheet are set before base.List so the listing runs with
            // them in place.
            TablePartialTemplatePath = "~/views/_reports/resizetable.haml";
            RegisterScript("servicereport/list.js", "hiddenfilter.js");
            RegisterStylesheet("hiddenfilter.css");
            base.List();
        }

        /// <summary>
        /// Редактирование фильтра
        /// </summary>
        public override void EditFilter()
        {
            using (AlraNixDataContext dc = new AlraNixDataContext())
            {
                if (string.IsNullOrEmpty(TemplatePath))
                {
                    TemplatePath = FilterTemplatePath;
                }
                LayoutPath = "none";
                // A missing or unparsable stateid leaves stateId at 0.
                string stateIdStr = RequestHelper.QueryForm(Request, "stateid");
                int stateId = 0;
                Int32.TryParse(stateIdStr, out stateId);
                // Conditions are created before the saved state is loaded into them with Init.
                CreateFilterConditions(dc, true);
                // A saved filter is used only if it is common, with no UserId, or belongs to the
                // current user; otherwise the form opens from an empty state.
                Filter currentFilter = dc.Set<Filter>().FirstOrDefault(f => f.Id == stateId && (f.UserId == null || f.UserId == Identity.Id));
                NameValueCollection tmpTableState = StateHelper.DeserializeState(currentFilter?.SerializeFilter ?? string.Empty);
                _taskFilter.Init(tmpTableState);
                ViewData["FilterName"] = (currentFilter?.Name ?? string.Empty).EscapeQuotes();
                ViewData["Filter"] = _taskFilter;
                ViewData["EditFilterId"] = stateId;

                // Если фильтр пуст, то это "Обший фильтр"
                bool commonFilter = currentFilter != null ? currentFilter.UserId == null : true;

                // Возможность сохранить только из общего фильтра или со ссылкой
                ViewData["CanSaveFromPopup"] = ((commonFilter || (!commonFilter && Principal.IsInRole("editfilters")))
                    && _tableStateService.CanSaveFromPopup(TableState.ControllerName, TableState.ActionName));
                // Saving from the popup needs a common filter or the editfilters role, plus the
                // table state service's permission for this controller and action; IsCommonFilter
                // is passed as the text True or False.
                ViewData["IsCommonFilter"] = commonFilter.ToString();
                RenderView();
            }
        }
    }
}

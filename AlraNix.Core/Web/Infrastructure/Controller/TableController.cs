/*
 * Drives a paged, filterable, sortable data grid for one entity type and can export it as an .xls
 * workbook. List and Excel call ProcessTable. Inside one read-committed transaction it binds
 * TableState from the request and stored filters and lets subclasses add columns and filter
 * conditions. It then passes an IQueryable through CustomFilter, FilterRows, Search, Order and
 * Paginate, and flattens the result into a DataTable of formatted strings. Most properties are
 * thin views onto the shared TableState, so any step that replaces TableState changes what every
 * later step sees. Other actions render the filter, column and saved-filter popups, save or delete
 * Filter rows, and persist column widths and order through StateInitializer.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Data.Common;
using SqlException = System.Data.Common.DbException;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Dynamic.Core.Exceptions;
using System.Linq.Expressions;
using System.Net;
using System.Reflection;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using AlraNix.Common;
using AlraNix.Common.ActionResult;
using AlraNix.Common.Domain;
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Common.State;
using AlraNix.Common.Table;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.Services;
using AlraNix.Domain.ViewModels;
using AlraNix.Helpers;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.State;
using AlraNix.Web.Toolkit;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.Primitives;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using System.Security.Principal;

namespace AlraNix.Web.Infrastructure.Controller
{
    /// <summary>
    /// Base for grid controllers. TDataContext needs new() because every action opens its own
    /// context with new TDataContext(). TEntity must be a class so dc.Set&lt;TEntity&gt;() can
    /// serve as the starting query.
    /// </summary>
    public abstract class TableController<TDataContext, TEntity> : EntityListController<TEntity, TDataContext>
        where TDataContext : AlraNixDataContext, ISubmitChanges, new()
        where TEntity : class, IEntity, new()
    {
        //Задается в наследных классах
        protected readonly ITableStateService _tableStateService;
        /// <summary>
        /// Passed to the state service whenever a default, configured or bound state is loaded.
        /// Nothing in this class assigns it.
        /// </summary>
        protected string ConfiguratorPath;
        /// <summary>
        /// XML source read by CreateColumnsFromXml. When it is null, no columns come from XML and
        /// Columns holds only what subclasses or the bound state provide.
        /// </summary>
        protected XmlDocument Configurator;

        /// <summary>
        /// Returns TableState's own list rather than a copy, so Columns.Add in CreateColumnsFromXml
        /// mutates the current TableState. Once BindModel or GetConfiguredTableState replaces
        /// TableState, columns added to the old one are no longer seen.
        /// </summary>
        public List<Column> Columns
        {
            get { return TableState.Columns; }
        }

        /// <summary>
        /// When null, InitFilter and FilterRows skip filtering. EditFilter calls Filter.Init
        /// without a null check, so for that action CreateFilterConditions must have assigned it.
        /// </summary>
        public Filter<TEntity> Filter { get; set; }

        /// <summary>
        /// Fallback view paths. Each popup or list action uses its own only while TemplatePath is
        /// still empty, so a subclass that sets TemplatePath first wins.
        /// </summary>
        protected string TablePartialTemplatePath = "~/views/_table/table.haml";
        protected string FilterTemplatePath = "~/views/_table/filter.haml";
        protected string ColumnsTemplatePath = "~/views/_table/columns.haml";
        protected string SavedStatesTemplatePath = "~/views/_table/savedstates.haml";

        /// <summary>
        /// Filled by InitSavedStates from the state service and also published as
        /// ViewData["SavedStates"].
        /// </summary>
        public List<SavedState> SavedStates { get; set; }

        /// <summary>
        /// Name/value grid state, for example tb_search, tb_orderby, tb_columns, tb_widthcolumns,
        /// tb_stateid and the FLT/FTT filter keys. Reads and writes go to the current TableState,
        /// so a value set here is lost when TableState is replaced.
        /// </summary>
        public NameValueCollection State
        {
            get { return TableState.State; }
            set { TableState.State = value; }
        }

        public TableState TableState { get; set; }

        public Column[] VisibleColumns
        {
            get { return TableState.VisibleColumns; }
        }

        public Column[] SystemColumns
        {
            get { return TableState.SystemColumns; }
        }

        /// <summary>
        /// Total number of rows after filtering and search. Paginate sets it; BindModel seeds it
        /// from the count request parameter.
        /// </summary>
        protected int Count
        {
            get { return TableState.Count; }
            set { TableState.Count = value; }
        }

        protected int Page
        {
            get { return TableState.Page; }
            set { TableState.Page = value; }
        }

        /// <summary>
        /// Held in the controller, not in TableState. It stays at 1 unless Paginate finds more rows
        /// than PageSize.
        /// </summary>
        protected int PageCount = 1;

        protected int PageSize
        {
            get { return TableState.PageSize; }
            set { TableState.PageSize = value; }
        }

        protected bool HasExcel
        {
            get { return TableState.HasExcel; }
            set { TableState.HasExcel = value; }
        }

        protected bool SaveFilter
        {
            get { return TableState.SaveFilter; }
            set { TableState.SaveFilter = value; }
        }

        protected string PrimaryKey
        {
            get { return TableState.PrimaryKey; }
            set { TableState.PrimaryKey = value; }
        }

        protected bool HasRowClass
        {
            get { return TableState.HasRowClass; }
            set { TableState.HasRowClass = value; }
        }

        /// <summary>
        /// The getter returns a fresh copy through ToList, so adding to the returned list leaves
        /// TableState unchanged; assign the property instead. LoadState copies the current values
        /// of these keys into a loaded saved filter, so they survive switching filters.
        /// </summary>
        protected List<string> FilterIndependentKeys
        {
            get { return TableState.FilterIndependentKeys.ToList(); }
            set { TableState.FilterIndependentKeys = value; }
        }

        /// <summary>
        /// Resolution order: a session value stored under Name + "_ActionKey" wins, then the action
        /// request parameter, then the current Action. The null-conditional reads let the getter
        /// fall back to Action when Session or Request is null.
        /// </summary>
        protected string ActionKey
        {
            get
            {
                if (Session?.GetString(Name + "_ActionKey") == null)
                {
                    if (string.IsNullOrEmpty(Request?.QueryForm("action")))
                        return Action;

                    return Request.QueryForm("action");
                }
                else
                {
                    return Convert.ToString(Session.GetString(Name + "_ActionKey"), CultureInfo.InvariantCulture);
                }

            }
            // Writes straight into the session. List stores "list" here, so later requests for the
            // same controller name resolve to "list" even when they carry another action
            // parameter.
            set
            {
                Session.SetString(Name + "_ActionKey", value);
            }
        }

        /// <summary>
        /// Handed to StateHelper.SerializeState together with State whenever a filter is saved. It
        /// holds the page key tb_page by default.
        /// </summary>
        protected List<string> ExcludeStateKeys = new List<string>
            {
                "tb_page"
            };

        /// <summary>
        /// Replaced on every InitState call. FilterApplied and ColumnsChanged compare the bound
        /// state against it to decide whether the user departed from the configured default.
        /// </summary>
        protected NameValueCollection DefaultState = new NameValueCollection();

        /// <summary>
        /// TableState is created here from Name and ActionKey, so the wrapper properties work
        /// before any action runs. InitState later replaces it with the bound state.
        /// </summary>
        protected TableController()
        {
            SavedStates = new List<SavedState>();
            TableState = new TableState(Name, ActionKey);
            _tableStateService = new TableStateService();
        }

        /// <summary>
        /// The default action renders the grid exactly as List does.
        /// </summary>
        public override void Default()
        {
            List();
        }

        public override void List()
        {
            // A non-empty nolayout parameter selects the bare table partial and leaves LayoutPath
            // empty, so only the grid markup is rendered. Otherwise the view is
            // ~/views/{Name}/list.haml inside the page layout. Paths already set by a subclass or
            // by Excel are kept.
            if (string.IsNullOrEmpty(TemplatePath))
            {
                if (!string.IsNullOrEmpty(Request.QueryForm("nolayout")))
                {
                    TemplatePath = TablePartialTemplatePath;
                }
                else
                {
                    TemplatePath = "~/views/" + Name + "/" + "list.haml";
                }
            }

            if (string.IsNullOrEmpty(LayoutPath))
            {
                if (string.IsNullOrEmpty(Request.QueryForm("nolayout")))
                {
                    LayoutPath = "~/views/layouts/page.haml";
                }
            }
            RegisterTableScripts();
            RegisterTableStylesheet();
            // ActionKey is written before ProcessTable, so InitState, CreateColumnsFromXml and the
            // state service all look up the "list" configuration. The write also stores "list" in
            // the session for later requests.
            ActionKey = "list";
            ViewData["Action"] = "list";
            ProcessTable();
        }

        /// <summary>
        /// Выгрузка в EXCEL без пагинации по API
        /// </summary>
        public virtual void Excel()
        {
            // Sets its own template and layout before List so that List keeps them. The excel
            // ViewData flag then changes several steps: Paginate returns one page of up to 65500
            // rows, FormatRow uses ExcelFormat, CreateDataTable skips HTML cleanup, and
            // ProcessTable calls ExportTable instead of RenderTable.
            TemplatePath = "~/views/_table/excel.haml";
            LayoutPath = "~/views/layouts/excelpage.haml";
            ViewData["excel"] = true;
            List();
        }

        /// <summary>
        /// Отработка таблицы
        /// </summary>
        protected virtual void ProcessTable()
        {
            // The connection is opened explicitly before BeginTransaction, so every query of this
            // request runs on one connection under ReadCommitted. That includes any enumeration of
            // ViewData["Entities"] the view performs, because RenderTable runs before the commit.
            using (TDataContext dc = new TDataContext())
            {
                dc.Database.GetDbConnection().Open();
                using (IDbContextTransaction tran = dc.Database.BeginTransaction(IsolationLevel.ReadCommitted))
                {
                    // Order matters here. InitState must bind TableState first because Columns,
                    // VisibleColumns and every wrapper property read from it. CreateColumns must
                    // run before InitColumns so the service marks visibility on the columns that
                    // now exist. InitFilter needs Filter, which CreateFilterConditions may create.
                    InitState();
                    CustomInit(dc);
                    CreateColumns(dc);
                    CreateFilterConditions(dc, false);
                    InitColumns();
                    ViewData["Columns"] = Columns;
                    ViewData["VisibleColumns"] = VisibleColumns;
                    InitFilter();
                    InitPaging();
                    IQueryable<TEntity> q = GenerateQuery(dc); //Получить запрос
                    IQueryable result;

                    // Each stage receives and returns the query, so a subclass can override one
                    // without touching the others. Paginate runs last because it counts the
                    // filtered and searched rows before applying Skip and Take, and it executes
                    // the first database queries of the pipeline.
                    try
                    {
                        q = CustomFilter(dc, q);
                        q = FilterRows(dc, q);
                        q = Search(q, dc);
                        q = Order(dc, q);
                        q = Paginate(dc, q);
                    }
                    catch (ParseException ex) //Не валидная строка поиска (см. LINQHelper.GenerateOrderString, SearchType.Where)
                    {
                        // A malformed search or order expression makes Dynamic LINQ throw
                        // ParseException while the query is being composed. The error is recorded
                        // for the view and Where(false) turns the result into zero rows instead of
                        // failing the request. Paginate is skipped in that case, so Page,
                        // PageCount and Count are not written to ViewData.
                        ViewData.Exceptions.Add(ex);
                        q = q.Where(x => false);
                    }
                    // The base version returns q unchanged. An override may project to another
                    // element type, which is why CreateDataTable and RenderTable take a
                    // non-generic IQueryable.
                    result = ConvertQueryToResult(dc, q); //Конвертация запроса

                    // Holds only the current page, or for export all rows up to the 65500 cap set
                    // in Paginate. Building it enumerates the query, and CalculateTotal enumerates
                    // it again.
                    DataTable dt = CreateDataTable(dc, result); //Конвертация запроса во временную таблицу

                    //Проверка прав на сохранение состояния для пользователя (Роли) обратившегося к таблице
                    var allowPopupSave = _tableStateService.CanSaveFromPopup(Name, Action);
                    ViewData["AllowPopupSave"] = allowPopupSave;

                    //Формируем и запускаем экспорт в Excel
                    if (ViewData.ContainsKey("excel"))
                    {
                        ExportTable(dt);
                        return;
                    }

                    // When the bound state asks for it, the current state is saved as a named
                    // filter in the same request, using the popup field names. SaveState calls
                    // InitState again, which replaces TableState. The StateId read next therefore
                    // comes from that rebound state, which SaveState sets to the saved filter's id
                    // on success.
                    if (TableState.SaveFromPopup)
                    {
                        SaveState(false, TableState.SaveFromPopup);
                    }

                    ViewData["StateId"] = TableState.StateId;
                    ViewData["Entities"] = q;
                    ViewData["DataTable"] = dt;

                    // Receives the converted result; the base implementation only renders the
                    // view, which reads Entities, DataTable and the other ViewData entries set
                    // above.
                    RenderTable(result);

                    tran.Commit();
                }
            }
        }

        protected virtual void CreateColumns(TDataContext dc)
        {
            // Override to add columns in code, with dc available for lookups. The base version
            // appends the columns described in the XML configurator.
            CreateColumnsFromXml();
        }

        /// <summary>
        /// Subclasses override this to build Filter and its conditions. render is false when called
        /// from ProcessTable and true from LoadFilter and EditFilter, which render the filter
        /// popup.
        /// </summary>
        protected virtual void CreateFilterConditions(TDataContext dc, bool render)
        {
        }

        /// <summary>
        /// Генерация колонок из XML конфигуратора
        /// </summary>
        protected virtual void CreateColumnsFromXml()
        {
            // Looks for a table element whose action attribute equals ActionKey, and otherwise
            // falls back to the first table element, so one configurator can hold per-action
            // tables with a shared default. Columns are appended to the current list, not
            // replacing it. Any failure, including a configurator with no table element at all, is
            // caught and added to ViewData.Exceptions, and the columns added before the error are
            // kept.
            if (Configurator != null)
            {
                try
                {
                    var xn = Configurator.SelectSingleNode("/configurator/table[@action='" + ActionKey + "']") ??
                             Configurator.SelectSingleNode("/configurator/table");
                    foreach (XmlElement xe in xn.SelectNodes("column"))
                    {
                        Column c = new Column();
                        c.InitFromXml(xe);
                        Columns.Add(c);
                    }
                }
                catch (Exception ex)
                {
                    ViewData.Exceptions.Add(ex);
                }
            }
        }

        /// <summary>
        /// Получаем состояние таблицы по умолчанию
        /// </summary>
        protected virtual void InitDefaultState()
        {
            // Clear acts on the old collection, and the assignment then replaces it. DefaultState
            // ends up as whatever GetDefaultState returns for ConfiguratorPath, Name and Action.
            DefaultState.Clear();
            DefaultState = _tableStateService.GetDefaultState(ConfiguratorPath, Name, Action);
        }

        protected virtual void InitState(string[] excludeList = null)
        {
            // The default state must be loaded before BindModel, because FilterApplied and
            // ColumnsChanged below compare the freshly bound State against it.
            InitDefaultState();

            // Published before binding. LoadState later reads ViewData["ActionKey"] to build the
            // key of the user's stored state.
            ViewData["ActionKey"] = ActionKey;

            // Replaces TableState wholesale. Every wrapper property below, such as SaveFilter,
            // HasExcel and PrimaryKey, now reads the bound state, not the one created in the
            // constructor.
            TableState = BindModel();

            // Saved filters are listed and the current state id is exposed only when the
            // configuration allows saving filters.
            if (SaveFilter)
            {
                InitSavedStates();
                if (State != null)
                    ViewData["StateId"] = State["tb_stateid"];
                ViewData["AllowSavedStates"] = SaveFilter;
            }

            if (HasExcel)
            {
                ViewData["HasExcel"] = true;
            }

            if (State != null)
                ViewData["Search"] = State["tb_search"];

            if (!string.IsNullOrEmpty(PrimaryKey))
                ViewData["PrimaryKey"] = PrimaryKey;

            // Drives the filter-applied and columns-changed flags in the view. Both compare
            // against the DefaultState loaded at the start of this method.
            if (FilterApplied(State))
                ViewData["FilterApplied"] = true;

            if (ColumnsChanged(State))
                ViewData["ColumnsChanged"] = true;
        }

        protected virtual void InitColumns()
        {
            // Инициализиурем колонки и заполняем массивы скрытых и видимых колонок
            //Если есть состояние, то колонки будут инициализированны,
            //иначе то же самое состояние найдется по умолчанию, и их настройке будет перезаписана
            _tableStateService.InitColumns(TableState.Columns, TableState.State);
            // The ViewData entries are set again because the service may change which columns are
            // visible, and the arrays published earlier in ProcessTable would then be stale.
            ViewData["Columns"] = Columns;
            ViewData["VisibleColumns"] = VisibleColumns;
        }

        protected virtual void ColumnsInitialized() { }

        protected virtual void InitFilter(bool isEmpty = false)
        {
            // Filter.Init receives the bound State. The saved filter's display name is read
            // through a separate AlraNixDataContext, with state id 0 when none is bound, and
            // passed through HtmlHelper.EscapeQuotes before it reaches ViewData.
            if (Filter != null)
            {
                Filter.Init(State);
                // получаем имя из БД
                using (var dc = new AlraNixDataContext())
                {
                    ViewData["FilterName"] = HtmlHelper.EscapeQuotes(_tableStateService.GetStateName(dc, TableState.StateId ?? 0));
                }
                ViewData["Filter"] = Filter;
                ViewData["EditFilterId"] = TableState.StateId;
            }
        }

        protected virtual void InitSavedStates()
        {
            using (AlraNixDataContext dc = new AlraNixDataContext())
            {
                // The role decides which saved filters are offered. With no tb_serviceid in the
                // state, or a service id of 0 or less, the user's own role is used. Otherwise the
                // role the user holds in that service is looked up in ServiceUserSimplyViews. For
                // example, tb_serviceid "-1" yields -1 from GetServiceId and falls back to the
                // user's role.
                var rawServiceId = TableState.State["tb_serviceid"];
                var serviceId = GetServiceId(dc, rawServiceId, false, Identity);

                Role role = (serviceId <= 0 || rawServiceId == null)
                    ? dc.Roles.FirstOrDefault(r => r.Id == Identity.RoleId)
                    : dc.ServiceUserSimplyViews.Where(su => su.ServiceId == serviceId && su.UserId == Identity.Id)
                        .Select(x => x.Role)
                        .FirstOrDefault();
                // When no role is found, a placeholder role with Id 0 is passed, so GetSavedStates
                // still runs with the user id and role id 0.
                if (role == null)
                {
                    role = new Role();
                    role.Id = 0;
                }

                SavedStates = _tableStateService.GetSavedStates(dc, TableState.ControllerName, Identity.Id, role.Id)
                    .ToList<SavedState>();

                ViewData["SavedStates"] = SavedStates;
            }
        }

        private int GetServiceId(AlraNixDataContext dc, string rawServiceId, bool checkService, IAlraNixIdentity identity)
        {
            // rawServiceId goes through Convert.ToInt32, so non-numeric text throws
            // FormatException. When it is absent, the user's DefaultServiceId is used. Neither
            // giving a value returns 0, and -1 passes through unchanged. With checkService true,
            // an id missing from Services also returns 0. Example: raw null and DefaultServiceId 7
            // give 7.
            int? serviceId = rawServiceId == null ? (int?)null : Convert.ToInt32(rawServiceId);
            serviceId = serviceId ?? (dc.Users.Where(u => u.Id == identity.Id).Select(x => x.DefaultServiceId).FirstOrDefault());
            if (!serviceId.HasValue)
                return 0;
            if (serviceId == -1)
                return serviceId.Value;
            if (checkService)
            {
                if (!dc.Services.Any(s => s.Id == serviceId.Value))
                    return 0;
            }
            return serviceId.GetValueOrDefault();
        }

        protected virtual void InitPaging()
        {
            // Only PageSize is published here. Page, PageCount and Count are published later by
            // Paginate, once the row count is known.
            ViewData["PageSize"] = PageSize;
        }

        /// <summary>
        /// Hook run right after InitState in ProcessTable, LoadFilter and LoadColumns, with the
        /// request's data context. The base version does nothing.
        /// </summary>
        protected virtual void CustomInit(TDataContext dc) { }

        protected virtual IQueryable<TEntity> GenerateQuery(TDataContext dc)
        {
            // Starting point of the pipeline: the whole entity set. Later stages narrow it, and
            // nothing is executed until Paginate counts it.
            return dc.Set<TEntity>();
        }

        protected virtual IQueryable<TEntity> GenerateQuery(TDataContext dc, bool generateReport)
        {
            // With generateReport false this returns a query that matches no rows, so the caller
            // gets the right element type without loading data.
            return generateReport ? dc.Set<TEntity>() : dc.Set<TEntity>().Where(x => false);
        }

        protected virtual IQueryable<TEntity> FilterRows(TDataContext dc, IQueryable<TEntity> query)
        {
            // Filter.ApplyFilter composes the filter conditions onto the query. When Filter is
            // null, the query passes through untouched.
            if (Filter != null)
            {
                // выставляем фильтр на запрос LINQ
                query = Filter.ApplyFilter(query);
            }
            return query;
        }

        protected virtual IQueryable<TEntity> Search(IQueryable<TEntity> query, DbContext dc)
        {
            // LINQHelper builds a Dynamic LINQ predicate string for TEntity, and the search text
            // is passed as its parameter after ToLower and Trim, so "  Foo " is searched as "foo".
            // A predicate that cannot be parsed surfaces as ParseException, which ProcessTable
            // handles. State must be bound before this runs.
            if (!string.IsNullOrEmpty(State["tb_search"]))
            {
                query = query.Where(LINQHelper.GenerateSearchString(typeof(TEntity)), State["tb_search"].ToLower().Trim());
            }
            return query;
        }

        protected virtual IQueryable<TEntity> Order(TDataContext dc, IQueryable<TEntity> query)
        {
            // tb_orderby is handed directly to Dynamic LINQ OrderBy. It must be a valid ordering
            // expression for TEntity, such as a property name optionally followed by desc; an
            // invalid one throws ParseException.
            if (!string.IsNullOrEmpty(State["tb_orderby"]))
            {
                IQueryable<TEntity> ordered = query.OrderBy(State["tb_orderby"]);
                return ordered;
            }
            return query;
        }

        protected virtual IQueryable<TEntity> Order(IQueryable<TEntity> query)
        {
            // Passes a null context. The base Order never reads dc, but an override that uses it
            // must handle null when called through this overload.
            return Order(default(TDataContext), query);
        }

        protected virtual IQueryable<TEntity> Paginate(TDataContext dc, IQueryable<TEntity> query)
        {
            // Runs a COUNT over the filtered query, before paging. Example: 95 rows with PageSize
            // 20 give PageCount ceil(4.75) = 5. A requested Page of 7, or 0 and below, is reset to
            // 1. When the count does not exceed PageSize, PageCount keeps its field value,
            // initially 1.
            Count = query.Count();

            if (!ViewData.ContainsKey("excel"))
            {
                if (Count > PageSize)
                {
                    PageCount = (int)Math.Ceiling((double)Count / (double)PageSize);
                }
                if ((Page) > PageCount || Page <= 0)
                {
                    Page = 1;
                }
            }
            else
            {
                // Export ignores the requested page and takes one page of up to 65500 rows. Any
                // rows beyond that are not exported.
                Page = 1;
                PageCount = 1;
                PageSize = 65500;
            }
            ViewData["Page"] = Page;
            ViewData["PageCount"] = PageCount;
            ViewData["Count"] = Count;
            ViewData["PageSize"] = PageSize;
            // A PageSize of 0 or less leaves the query unpaged, so every matching row is returned.
            // Otherwise page 3 with size 20 gives Skip(40).Take(20).
            if (PageSize > 0)
            {
                query = query.Skip((Page - 1) * PageSize).Take(PageSize);
            }
            // A second query counts the rows actually on this page. For example, the last page of
            // 95 rows at 20 per page holds 15.
            ViewData["CountOnPage"] = query.Count();
            return query;
        }

        protected virtual IQueryable ConvertQueryToResult(TDataContext dc, IQueryable<TEntity> query)
        {
            // Identity conversion. Subclasses override it to project or join before rows are
            // formatted.
            return query;
        }

        protected virtual DataTable CreateDataTable(TDataContext dc, IQueryable query)
        {
            // Column order in the DataTable is fixed: visible columns, then system columns, then
            // the primary key only if it is not already visible, then RowClass. A system column
            // whose Id repeats a visible one makes Columns.Add throw DuplicateNameException.
            DataTable dt = new DataTable();
            foreach (Column column in VisibleColumns)
            {
                dt.Columns.Add(column.Id);
            }

            foreach (Column column in SystemColumns)
            {
                dt.Columns.Add(column.Id);
            }

            if (!string.IsNullOrEmpty(PrimaryKey))
            {
                if (VisibleColumns.All(vc => vc.Id != PrimaryKey))
                {
                    dt.Columns.Add(PrimaryKey);
                }
            }

            if (HasRowClass)
            {
                dt.Columns.Add("RowClass");
            }

            // Enumerating the query executes it against the database.
            foreach (object o in query)
            {
                DataRow dataRow = dt.NewRow();

                // FormatRow adds its keys in exactly the same order as the columns above, and
                // values are written by position i. The two methods must therefore stay in step,
                // or values land in the wrong columns.
                NameValueCollection row = FormatRow(o);
                int i = 0;

                foreach (string key in row.Keys)
                {
                    //Выбираем столбец по имени
                    var rowKey = row[key];

                    var col = VisibleColumns.FirstOrDefault(p => p.Id == key) ??
                              SystemColumns.FirstOrDefault(p => p.Id == key);
                    // The column's template from FormatRow is turned into the cell text for entity
                    // o by LINQHelper.ParseFormat.
                    var value = LINQHelper.ParseFormat(rowKey, o);
                    // For on-screen tables, columns marked IsReplaceHtml go through ReplaceBr and
                    // lose their &nbsp; entities. Export keeps the formatted value as is.
                    if (col != null && col.IsReplaceHtml && !ViewData.ContainsKey("excel"))
                    {
                        value = EntityFormAttributeGroupHelpers.ReplaceBr(value).Replace("&nbsp;", "");
                    }

                    dataRow[i] = value;
                    i++;
                }

                dt.Rows.Add(dataRow);

                // Called after Rows.Add, so the hook gets a row already in the table and can still
                // change its cells. Reassigning the ref variable does not swap the row that was
                // added.
                RowAdded(dc, o, ref dataRow);
            }
            // Both hooks run after all rows exist. CalculateTotal enumerates the query once more
            // per total column, and PrepareDataTable gives subclasses the finished table.
            CalculateTotal(query, dt);
            PrepareDataTable(dc, ref dt);
            return dt;
        }

        protected virtual void CalculateTotal(IQueryable query, System.Data.DataTable dt)
        {
            //Шаблон вычисления totalrow
            Dictionary<string, decimal> total = new Dictionary<string, decimal>();
            // Declared outside the column loop, so it collects values only for the column named
            // averageevaluation.
            decimal averageEvaluationCount = 0;
            // For each visible column with CountTotal, the values are summed over the rows of the
            // query, which means the current page or the whole export.
            Column[] totalcols = VisibleColumns.Where(col => col.CountTotal).ToArray();
            foreach (var col in totalcols)
            {
                PropertyInfo propertyInfo = null;
                decimal sum = 0;
                int counter = 0;
                int evaluationCount = 0;
                foreach (var item in query)
                {
                    if (counter == 0 && propertyInfo == null)
                    {
                        // The property is resolved once, from the first item, by the column Id. If
                        // the result type has no such property, every value is read from the
                        // DataTable cell with the same row index instead. That relies on the query
                        // returning rows in the same order as when the table was filled.
                        propertyInfo = item.GetType().GetProperty(col.Id);
                    }
                    var val = propertyInfo != null ? propertyInfo.GetValue(item, null) : dt.Rows[counter][col.Id];
                    if (val != null && val != DBNull.Value)
                    {
                        // Null and DBNull are skipped. Other values are converted with
                        // Convert.ToDecimal, which parses DataTable strings in the current
                        // culture.
                        sum += Convert.ToDecimal(val);
                        if (col.Id == "averageevaluation")
                        {
                            evaluationCount++;
                            averageEvaluationCount += Convert.ToDecimal(val);
                        }
                    }
                    counter++;
                }
                // averageevaluation gets a mean instead of a sum. Values 4, 5 and null give 9 / 2
                // = 4.5. A single value is its own total, and no values give 0.
                if (col.Id != "averageevaluation")
                    total[col.Id] = sum;
                else
                    total[col.Id] = evaluationCount > 1 ? averageEvaluationCount / evaluationCount : averageEvaluationCount;
            }
            // Totals are published only when at least one is positive. When every total is zero or
            // negative, no total row appears on screen or in the export.
            if (total.Any(t => t.Value > 0))
            {
                ViewData["Total"] = total;
            }
        }

        /// <summary>
        /// Hook that receives the finished DataTable after totals are computed. The ref lets an
        /// override replace the table that ProcessTable stores in ViewData.
        /// </summary>
        protected virtual void PrepareDataTable(TDataContext dc, ref DataTable dt) { }

        protected virtual void RowAdded(TDataContext dc, object entity, ref DataRow dr) { }

        /// <summary>
        /// Override to render differently. The base version ignores query and renders the view set
        /// up by List or a subclass.
        /// </summary>
        protected virtual void RenderTable(IQueryable query)
        {
            RenderView();
        }

        /// <summary>
        /// Создание шаблона форматирования для строки таблицы
        /// </summary>
        /// <param name="entity">Запись</param>
        /// <returns></returns>
        protected virtual NameValueCollection FormatRow(object entity)
        {
            // Each value is a template keyed by column Id. A column without its own Format, or
            // ExcelFormat during export, gets the placeholder {@Id}, so the cell shows that
            // member's raw value. Keys must be added in the same order CreateDataTable adds
            // columns.
            NameValueCollection row = new NameValueCollection();
            foreach (Column column in VisibleColumns)
            {
                if (ViewData.ContainsKey("excel"))
                    row[column.Id] = column.ExcelFormat ?? "{@" + column.Id + "}";
                else
                    row[column.Id] = column.Format ?? "{@" + column.Id + "}";
            }

            foreach (Column column in SystemColumns)
            {
                if (ViewData.ContainsKey("excel"))
                    row[column.Id] = column.ExcelFormat ?? "{@" + column.Id + "}";
                else
                    row[column.Id] = column.Format ?? "{@" + column.Id + "}";
            }

            // The primary key gets its own entry only when it is not a visible column, mirroring
            // the extra column CreateDataTable adds under the same condition.
            if (!string.IsNullOrEmpty(PrimaryKey) && VisibleColumns.All(vc => vc.Id != PrimaryKey))
            {
                row[PrimaryKey] = "{@" + PrimaryKey + "}";
            }

            if (HasRowClass)
            {
                row["RowClass"] = "{@RowClass}";
            }

            return row;
        }

        protected virtual void ExportTable(DataTable dt)
        {
            try
            {
                HSSFWorkbook workbook = new HSSFWorkbook();

                // Rows are split into sheets of 65000 named Page1, Page2 and so on. 130001 rows
                // give ceil(2.00002) = 3 sheets. With no rows, one sheet with only headers and
                // totals is written. Since Paginate caps an export at 65500 rows, the base
                // pipeline produces at most two sheets.
                int currentStep = 1;
                var pagesCount = dt.Rows.Count > 0
                    ? (int)Math.Ceiling(dt.Rows.Count / 65000d)
                    : 1;
                var rows = dt.Rows.Cast<DataRow>();
                while (currentStep <= pagesCount)
                {
                    var start = (currentStep - 1) * 65000;
                    var pageRows = rows.Skip(start).Take(65000);
                    ExportSheet(pageRows, workbook, currentStep++);
                }

                // The workbook is written to memory and streamed by RenderExcel, which takes over
                // the stream and disposes it.
                var ms = new System.IO.MemoryStream();
                workbook.Write(ms);
                RenderExcel(ms, "export");
            }
            catch (Exception)
            {
                // If anything fails, only the content type and attachment header are set. The
                // response carries no workbook data beyond what RenderExcel may already have
                // written.
                Response.ContentType = "application/vnd.ms-excel";
                Response.Headers.Add("Content-Disposition", "attachment;filename=\"export.xls\"");
            }
        }

        protected virtual void ExportSheet(IEnumerable<DataRow> rows, HSSFWorkbook workbook, int page)
        {
            HSSFSheet sheet = (HSSFSheet)workbook.CreateSheet(string.Format("Page{0}", page));

            // Styles are created per sheet from the workbook, so each sheet gets its own style
            // objects.
            ExcelCellStyles styles = new ExcelCellStyles(ref workbook);

            sheet.CreateRow(0); //Создание строки с размерами колонок

            IRow _row = sheet.CreateRow(0);
            var visibleColsCount = 0;
            int rowCount = 1;
            sheet.SetActive(true);

            // A header cell sits at the same index as its column in VisibleColumns. A column with
            // an empty Title gets no header and width 0, which hides it while later columns stay
            // aligned with DataTable positions. ExcelWidth is scaled by 100 into POI width units
            // of 1/256 character, so 40 becomes 4000.
            foreach (Column col in VisibleColumns)
            {
                if (!string.IsNullOrEmpty(col.Title))
                {
                    ICell nCell = _row.CreateCell(visibleColsCount);

                    nCell.SetCellValue(FormatHelper.RemoveTags(col.Title));
                    nCell.CellStyle = styles.Header;

                    if (col.ExcelWidth > 0)
                    {
                        sheet.SetColumnWidth(visibleColsCount, col.ExcelWidth * 100);
                    }
                }
                else
                {
                    sheet.SetColumnWidth(visibleColsCount, 0);
                }
                visibleColsCount++;
            }

            foreach (DataRow row in rows)
            {
                try
                {
                    IRow dataRow = sheet.CreateRow(rowCount);

                    // Cell i reads DataTable column i. This works only because CreateDataTable
                    // puts the visible columns first and in the same order.
                    for (int i = 0; i < visibleColsCount; i++)
                    {
                        if (!string.IsNullOrEmpty(VisibleColumns[i].Title))
                        {
                            ICell cell = dataRow.CreateCell(i);
                            cell.CellStyle = styles.Default;
                            var columnInfo = VisibleColumns[i];
                            // Values are HTML-decoded because formatted templates may contain
                            // entities. ExcelDataType must not be null, since ToUpper is called on
                            // it.
                            var rowValue = WebUtility.HtmlDecode(row[i].ToString());
                            switch (columnInfo.ExcelDataType.ToUpper())
                            {
                                case "NUMERIC":
                                    cell.SetCellType(CellType.Numeric);

                                    if (rowValue.Contains("."))
                                    {
                                        rowValue = rowValue.Replace(".", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
                                    }

                                    cell.SetCellValue(!string.IsNullOrEmpty(rowValue)
                                        ? Convert.ToDouble(rowValue)
                                        : Convert.ToDouble(0));
                                    cell.CellStyle = styles.Numeric;
                                    break;

                                case "ID":
                                    cell.SetCellType(CellType.Numeric);
                                    // Convert.ToInt32 accepts only whole numbers with optional
                                    // surrounding spaces. "12.5" throws, and the catch below drops
                                    // the rest of the row.
                                    cell.SetCellValue(!string.IsNullOrEmpty(rowValue)
                                        ? Convert.ToInt32(rowValue)
                                        : Convert.ToInt32(0));
                                    cell.CellStyle = styles.Int;
                                    break;

                                case "BOOLEAN":
                                    string value;
                                    // Whether or not TdId is set, "True" or "Да" becomes the
                                    // localized Common.Yes and "False" or "Нет" becomes Common.No.
                                    // Any other text is copied unchanged.
                                    if (!string.IsNullOrEmpty(columnInfo.TdId))
                                    {
                                        switch (rowValue)
                                        {
                                            case "True":
                                            case "Да":
                                                value = ResourceHelper.GeneralResource("Common.Yes");
                                                break;

                                            case "False":
                                            case "Нет":
                                                value = ResourceHelper.GeneralResource("Common.No");
                                                break;

                                            default:
                                                value = rowValue;
                                                break;
                                        }
                                    }
                                    else
                                    {
                                        switch (rowValue)
                                        {
                                            case "True":
                                            case "Да":
                                                value = ResourceHelper.GeneralResource("Common.Yes");
                                                break;

                                            case "False":
                                            case "Нет":
                                                value = ResourceHelper.GeneralResource("Common.No");
                                                break;

                                            default:
                                                value = rowValue;
                                                break;
                                        }
                                    }
                                    cell.SetCellValue(value);
                                    cell.CellStyle = styles.Boolean;
                                    break;

                                case "DATETIME":
                                    var tmpDT = FormatHelper.ToDateTime(rowValue);

                                    // A parsed value not later than DateTime.MinValue is written
                                    // as a single space, so the cell keeps the date style but
                                    // shows no date.
                                    if (tmpDT > DateTime.MinValue)
                                    {
                                        cell.SetCellValue(tmpDT);
                                    }
                                    else
                                    {
                                        cell.SetCellValue(" ");
                                    }
                                    cell.CellStyle = styles.DateTime;
                                    break;

                                case "TIME":
                                    // The text is converted by FormatHelper.ToExcelSerialNumber
                                    // and stored as a number. The time-only style makes Excel
                                    // display that number as a time.
                                    var tmpT = FormatHelper.ToExcelSerialNumber(rowValue);
                                    cell.CellStyle = styles.TimeOnly;
                                    cell.SetCellValue(Convert.ToDouble(tmpT));
                                    break;

                                case "LINK":
                                    {
                                        // continue here moves to the next column of the for loop,
                                        // leaving an empty cell with the default style.
                                        if (string.IsNullOrEmpty(rowValue)) continue;
                                        // A trailing space is appended before matching. linkRegex
                                        // then takes the first http or https URL that is not
                                        // directly preceded by a double quote or '>'. The URL
                                        // becomes the hyperlink, and it is removed from the shown
                                        // text only when other text remains. A value that is only
                                        // a URL keeps the URL as its text.
                                        rowValue = rowValue + " ";
                                        Regex middleLinkRegex = new Regex(@"(http(s)?:\/\/([a-zA-Z0-9\-\.])+([a-zA-Z0-9\~\!\@\#\$\%\^\&amp;\*_\(\)\-\=\+\\\/\?\.\,\:\;\']*)(?=[\.\,\;\)]\s))", RegexOptions.IgnoreCase);
                                        Regex linkRegex = new Regex(@"((?<![\""\>])http(s)?:\/\/([a-zA-Z0-9\-\.])+([a-zA-Z0-9\~\!\@\#\$\%\^\&amp;\*_\(\)\-\=\+\\\/\?\.\,\:\;\']*))", RegexOptions.IgnoreCase);
                                        var fixedText = middleLinkRegex.Replace(rowValue, "$1");
                                        string urlFromSourceString = linkRegex.Match(fixedText).ToString();
                                        if(!string.IsNullOrEmpty(urlFromSourceString))
                                        {
                                            HSSFHyperlink link = new HSSFHyperlink(HyperlinkType.Url);
                                            link.Address = urlFromSourceString;
                                            cell.Hyperlink = link as IHyperlink;     
                                            if(!string.IsNullOrEmpty(rowValue.Replace(urlFromSourceString,"").Trim()))
                                            {
                                                rowValue = rowValue.Replace(urlFromSourceString, "");
                                            }
                                        }
                                        
                                        cell.SetCellValue(rowValue.Trim());

                                        cell.CellStyle = styles.Link;
                                        break;
                                    }

                                case "EMAIL":
                                    {
                                        if (string.IsNullOrEmpty(rowValue)) continue;
                                        // Empty values are skipped with continue. Any other value
                                        // becomes a mailto: hyperlink, and the address stays as
                                        // the cell text.
                                        string url = string.Format("mailto:" + rowValue);
                                        HSSFHyperlink link = new HSSFHyperlink(HyperlinkType.Url);
                                        link.Address = url;
                                        cell.Hyperlink = link as IHyperlink; ;
                                        cell.SetCellValue(rowValue);
                                        cell.CellStyle = styles.Link;
                                        break;
                                    }
                                case "LINKID":
                                    {
                                        // Links are handled as in the LINK case. The remaining
                                        // text is stored as an integer when Convert.ToInt32
                                        // accepts it, so "123 " becomes 123, and as text
                                        // otherwise.
                                        if (string.IsNullOrEmpty(rowValue)) continue;
                                        rowValue = rowValue + " ";
                                        Regex middleLinkRegex = new Regex(@"(http(s)?:\/\/([a-zA-Z0-9\-\.])+([a-zA-Z0-9\~\!\@\#\$\%\^\&amp;\*_\(\)\-\=\+\\\/\?\.\,\:\;\']*)(?=[\.\,\;\)]\s))", RegexOptions.IgnoreCase);
                                        Regex linkRegex = new Regex(@"((?<![\""\>])http(s)?:\/\/([a-zA-Z0-9\-\.])+([a-zA-Z0-9\~\!\@\#\$\%\^\&amp;\*_\(\)\-\=\+\\\/\?\.\,\:\;\']*))", RegexOptions.IgnoreCase);
                                        var fixedText = middleLinkRegex.Replace(rowValue, "$1");
                                        string urlFromSourceString = linkRegex.Match(fixedText).ToString();
                                        if(!string.IsNullOrEmpty(urlFromSourceString))
                                        {
                                            HSSFHyperlink link = new HSSFHyperlink(HyperlinkType.Url);
                                            link.Address = urlFromSourceString;
                                            cell.Hyperlink = link as IHyperlink;     
                                            if(!string.IsNullOrEmpty(rowValue.Replace(urlFromSourceString,"").Trim()))
                                            {
                                                rowValue = rowValue.Replace(urlFromSourceString, "");
                                            }
                                        }
                                        
                                        try
                                        {
                                            cell.SetCellValue(Convert.ToInt32(rowValue)); 
                                        }
                                        catch
                                        {
                                            cell.SetCellValue(rowValue);
                                        }

                                        cell.CellStyle = styles.LinkInt;
                                        break;
                                    }
                                case "WRAP":
                                    // Text is cut to 32750 characters, under the 32767-character
                                    // limit of an Excel cell, and shown with wrapping.
                                    cell.SetCellValue(FormatHelper.GetFirstSubstring(rowValue, 32750));
                                    cell.CellStyle = styles.Wrap;
                                    break;

                                case "MONEY":
                                    cell.SetCellType(CellType.Numeric);
                                    // Same conversion as NUMERIC, including empty text becoming 0,
                                    // but with the money style.
                                    if (rowValue.Contains("."))
                                    {
                                        rowValue = rowValue.Replace(".", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
                                    }

                                    cell.SetCellValue(!string.IsNullOrEmpty(rowValue)
                                        ? Convert.ToDouble(rowValue)
                                        : Convert.ToDouble(0));
                                    cell.CellStyle = styles.Money;
                                    break;

                                case "NUMERICEMPTY":
                                    cell.SetCellType(CellType.Numeric);
                                    if (rowValue.Contains("."))
                                    {
                                        rowValue = rowValue.Replace(".", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
                                    }

                                    // Unlike NUMERIC, empty text stays an empty cell instead of 0.
                                    if (!string.IsNullOrEmpty(rowValue))
                                    {
                                        cell.SetCellValue(Convert.ToDouble(rowValue));
                                    }
                                    else
                                    {
                                        cell.SetCellValue("");
                                    }

                                    cell.CellStyle = styles.Numeric;
                                    break;

                                default:
                                    // Any other type is written as text, cut to the cell length
                                    // limit, with the default style set above.
                                    cell.SetCellValue(FormatHelper.GetFirstSubstring(rowValue, 32750));
                                    break;

                            }

                        }
                    }
                }
                catch
                {
                    continue;
                }
                finally
                {
                    rowCount++;
                }
            }

            // Written one row below the last data row, and only when CalculateTotal published
            // totals. Each visible CountTotal column has an entry, because CalculateTotal adds one
            // per such column. Column 0, when it has no total of its own, gets the localized
            // Task.Total label, and other cells get a space.
            if (ViewData.ContainsKey("Total"))
            {
                IRow totalRow = sheet.CreateRow(rowCount);
                Dictionary<string, decimal> tempTotal = ViewData["Total"] as Dictionary<string, decimal>;
                if (tempTotal != null)
                    for (int i = 0; i < visibleColsCount; i++)
                    {
                        Column col = VisibleColumns[i];
                        ICell tmpTotalValueCell = totalRow.CreateCell(i);
                        if (col.CountTotal && !string.IsNullOrEmpty(col.Title))
                        {
                            // An hours total is formatted as a time string by
                            // FormatHelper.FormatDecimalToTime. Every other total uses
                            // decimal.ToString in the current culture before being parsed again
                            // according to ExcelDataType.
                            string totalCalValue = col.Id == "hours" ? FormatHelper.FormatDecimalToTime(tempTotal[col.Id], false) : tempTotal[col.Id].ToString();
                            switch (col.ExcelDataType.ToUpper())
                            {
                                case "NUMERIC":
                                case "LINKNUMERIC":
                                case "NUMERICEMPTY":
                                    tmpTotalValueCell.SetCellType(CellType.Numeric);
                                    tmpTotalValueCell.SetCellValue(!string.IsNullOrEmpty(totalCalValue) ? Convert.ToDouble(totalCalValue) : Convert.ToDouble(0));
                                    tmpTotalValueCell.CellStyle = styles.TotalNumeric;
                                    break;

                                case "ID":
                                case "LINKID":

                                    tmpTotalValueCell.SetCellType(CellType.Numeric);
                                    tmpTotalValueCell.SetCellValue(!string.IsNullOrEmpty(totalCalValue) ? Convert.ToInt32(totalCalValue) : Convert.ToInt32(0));
                                    tmpTotalValueCell.CellStyle = styles.TotalInt;
                                    break;

                                case "MONEY":
                                    tmpTotalValueCell.SetCellType(CellType.Numeric);

                                    if (totalCalValue.Contains("."))
                                    {
                                        totalCalValue = totalCalValue.Replace(".", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
                                    }

                                    tmpTotalValueCell.SetCellValue(!string.IsNullOrEmpty(totalCalValue)
                                        ? Convert.ToDouble(totalCalValue)
                                        : Convert.ToDouble(0));
                                    tmpTotalValueCell.CellStyle = styles.TotalMoney;
                                    break;

                                default:
                                    tmpTotalValueCell.SetCellValue(totalCalValue);
                                    tmpTotalValueCell.CellStyle = styles.Header;
                                    break;

                            }
                        }
                        else if (i == 0)
                        {
                            tmpTotalValueCell.SetCellValue(ResourceHelper.GeneralResource("Task.Total"));
                            tmpTotalValueCell.CellStyle = styles.Header;
                        }
                        else
                        {
                            tmpTotalValueCell.SetCellValue(" ");
                        }
                    }
            }

            // авторасчет формул при открытии
            sheet.ForceFormulaRecalculation = true;
        }

        public void RenderExcel(System.IO.MemoryStream ms, string filename)
        {
            // An empty name becomes tempfile. Content type and attachment header are set only if
            // no Content-Disposition header exists, so an earlier header keeps its file name.
            if (string.IsNullOrEmpty(filename))
            {
                filename = "tempfile";
            }
            if (!Response.Headers.ContainsKey("Content-Disposition"))
            {
                Response.ContentType = "application/vnd.ms-excel";
                Response.Headers.Add("Content-Disposition",
                    String.Format("attachment;filename={0}.xls", filename));
            }
            Stream os = Response.Body;
            // Takes ownership of ms and disposes it. The stream is rewound and copied in 4096-byte
            // chunks, blocking on each asynchronous write to the response body.
            using (ms)
            {
                ms.Position = 0;
                byte[] buffer = new byte[4096];
                while (true)
                {
                    int nRead = ms.Read(buffer, 0, 4096);
                    if (nRead == 0)
                        break;
                    os.WriteAsync(buffer, 0, nRead).GetAwaiter().GetResult();
                }
            }
        }

        public virtual void LoadFilter()
        {
            // Renders the filter popup. It uses the same initialization as ProcessTable up to
            // InitFilter, but with render true and without building a query.
            using (TDataContext dc = new TDataContext())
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
                // Saving from the popup is allowed for a personal filter, or for a common one only
                // when the user has the editfilters role. In both cases the service must also
                // allow popup saves for this controller and action.
                ViewData["CanSaveFromPopup"] = ((!TableState.IsCommonFilter) || (TableState.IsCommonFilter && Principal.IsInRole("editfilters")))
                                               && _tableStateService.CanSaveFromPopup(TableState.ControllerName, TableState.ActionName);
                ViewData["IsCommonFilter"] = TableState.IsCommonFilter;
                RenderView();
            }
        }

        /// <summary>
        /// Редактирование фильтра
        /// </summary>
        public virtual void EditFilter()
        {
            using (TDataContext dc = new TDataContext())
            {
                // Loads the filter with id stateid if it is common (UserId null) or owned by the
                // current user. Any other id, or a missing or non-numeric one parsed as 0, yields
                // no filter, an empty state, and treatment as a common filter. InitState is not
                // called, so Filter.Init sees only the saved filter's state.
                if (string.IsNullOrEmpty(TemplatePath))
                {
                    TemplatePath = FilterTemplatePath;
                }
                LayoutPath = "none";
                string rawStateId = Request.QueryForm("stateid");
                int stateId = 0;
                Int32.TryParse(rawStateId, out stateId);
                CreateFilterConditions(dc, true);
                var currentUserId = Identity != null ? Identity.Id : 0;
                var filter = dc.Set<Filter>().FirstOrDefault(f => f.Id == stateId && (f.UserId == null || f.UserId == currentUserId));
                var filterContent = filter?.SerializeFilter ?? string.Empty;
                NameValueCollection state = StateHelper.DeserializeState(filterContent);
                Filter.Init(state);
                ViewData["FilterName"] = HtmlHelper.EscapeQuotes(filter?.Name ?? string.Empty);
                ViewData["Filter"] = Filter;
                ViewData["EditFilterId"] = stateId;
                var commonFilter = filter != null ? filter.UserId == null : true;
                ViewData["CanSaveFromPopup"] = (!commonFilter || (commonFilter && Principal.IsInRole("editfilters")))
                                               && _tableStateService.CanSaveFromPopup(TableState.ControllerName, TableState.ActionName);
                ViewData["IsCommonFilter"] = commonFilter.ToString();

                RenderView();
            }
        }

        public virtual void EditColumns()
        {
            // Renders the column editor for a saved filter. TableState comes from the
            // configuration via GetConfiguredTableState instead of BindModel, and its State is
            // then replaced by the saved filter's state. The editor therefore shows that filter's
            // columns, not the user's current ones.
            using (TDataContext dc = new TDataContext())
            {
                if (string.IsNullOrEmpty(TemplatePath))
                {
                    TemplatePath = ColumnsTemplatePath;
                }
                LayoutPath = "none";

                string rawStateId = Request.QueryForm("stateid");
                int stateId = 0;
                Int32.TryParse(rawStateId, out stateId);
                var currentUserId = Identity != null ? Identity.Id : 0;
                var filter = dc.Set<Filter>().FirstOrDefault(f => f.Id == stateId && (f.UserId == null || f.UserId == currentUserId));
                var filterContent = filter?.SerializeFilter ?? String.Empty;
                // FilterIndependentKeys is read before TableState is replaced, so it comes from
                // the TableState built in the constructor.
                string[] excKeys = FilterIndependentKeys != null ? FilterIndependentKeys.Select(x => x.Trim()).ToArray() : null;
                TableState = _tableStateService.GetConfiguredTableState(ConfiguratorPath, Name, ActionKey, excKeys);
                var state = StateHelper.DeserializeState(filterContent);
                TableState.State = state;
                TableState.StateId = stateId;
                TableState.IsCommonFilter = filter != null ? filter.UserId == null : true;
                ViewData["CanSaveFromPopup"] = (!TableState.IsCommonFilter || (TableState.IsCommonFilter && Principal.IsInRole("editfilters")))
                                               && _tableStateService.CanSaveFromPopup(TableState.ControllerName, TableState.ActionName);

                CreateColumns(dc);
                InitColumns();
                // Defaults are page 1, page size 50 and count 0. A present but non-numeric value
                // makes TryParse set the variable to 0, so "abc" as tb_pagesize gives PageSize 0.
                int page = 1;
                int pageSize = 50;
                int count = 0;
                if (!string.IsNullOrEmpty(TableState.State["tb_page"]))
                    Int32.TryParse(TableState.State["tb_page"], out page);
                if (!string.IsNullOrEmpty(TableState.State["tb_pagesize"]))
                    Int32.TryParse(TableState.State["tb_pagesize"], out pageSize);
                if (!string.IsNullOrEmpty(TableState.State["count"]))
                    Int32.TryParse(TableState.State["count"], out count);
                TableState.Page = page;
                TableState.PageSize = pageSize;
                TableState.Count = count;
                InitPaging();

                RenderView();
            }
        }

        public virtual void LoadColumns()
        {
            // Renders the column chooser for the current bound state. It runs the same steps as
            // ProcessTable up to InitColumns but skips filter conditions and the query.
            using (TDataContext dc = new TDataContext())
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
                RenderView();
            }
        }

        /// <summary>
        /// Обработка сохранения состояния фильтра
        /// </summary>
        public virtual void SaveState()
        {
            // saveFromPopup defaults to false and loadSavedState to true. A value other than true
            // or false in any letter case makes TryParse yield false, so loadSavedState=yes
            // becomes false.
            bool saveFromPopup = false;
            if (Request.QueryForm("saveFromPopup") != null)
            {
                bool.TryParse(Request.QueryForm("saveFromPopup"), out saveFromPopup);
            }
            bool loadSavedState = true;
            if (Request.QueryForm("loadSavedState") != null)
            {
                bool.TryParse(Request.QueryForm("loadSavedState"), out loadSavedState);
            }
            SaveState(loadSavedState, saveFromPopup);
        }

        public virtual void SaveState(bool loadSavedState, bool saveFromPopup)
        {
            // The state is rebound from the request first, so the serialized state is what this
            // request carries. When saving is disabled, a failed JSON result is rendered whether
            // or not the call came from a popup.
            InitState();
            if (!SaveFilter)
            {
                RenderJson(new AJAXResult { IsOK = false });
                return;
            }
            try
            {
                // Validation failures are thrown and handled by the catch below, which stores the
                // message in ViewData["SaveStateException"].
                if (Identity == null)
                {
                    throw new ArgumentNullException("Авторизуйтесь, чтобы иметь возможность сохранять фильтры.");
                }
                // создаем контекст БД
                using (AlraNixDataContext dc = new AlraNixDataContext())
                {
                    var oldFilterId = 0;
                    // Popup saves read the name from sfpfiltername and ordinary saves from
                    // filtername.
                    var filterName = saveFromPopup ? Request.QueryForm("sfpfiltername") : Request.QueryForm("filtername");
                    // нужно создать новое состояние
                    // получаем сериализованный фильтр
                    var serializeFilter = SerializeState();

                    if (string.IsNullOrEmpty(filterName))
                    {
                        throw new ArgumentException(ResourceHelper.GeneralResource("Filter.NoName"));
                    }

                    if (!string.IsNullOrEmpty(Request.QueryForm("oldfilterid")))
                        Int32.TryParse(Request.QueryForm("oldfilterid"), out oldFilterId);

                    if (string.IsNullOrEmpty(serializeFilter))
                    {
                        throw new ArgumentException("Невозможно сохранить пустой фильтр");
                    }

                    // Permission aliases of the user's role, lower-cased. Holding editfilters
                    // allows creating common filters and editing or replacing common ones.
                    var userPermissions = dc.RolePermissions.Where(rp => rp.RoleId == Identity.RoleId).Select(rp => rp.PermissionId);
                    var permissions = dc.Permissions.Where(p => userPermissions.Contains(p.Id)).Select(p => p.Alias.ToLower()).ToArray();

                    var changedFilter = dc.Filter.FirstOrDefault(f => f.Id == TableState.SaveFilterParams.AppliedFilter.GetValueOrDefault());
                    // A new filter is common (UserId null, IsPublic true) only when the user has
                    // editfilters and the request sends commonfilter or a non-empty
                    // sfpfilterwascommon. Otherwise it belongs to the current user. A user without
                    // editfilters who ticks commonfilter still gets a personal filter.
                    var hasEditPermission = permissions.Contains("editfilters");

                    // создаем сущность-сохраненный фильтр
                    var filter = new Filter
                    {
                        Name = filterName,
                        Page = Name,
                        UserId = (hasEditPermission && (Request.QueryForm("commonfilter") != null || !string.IsNullOrEmpty(Request.QueryForm("sfpfilterwascommon")))) ? null : (int?)Identity.Id,
                        SerializeFilter = serializeFilter,
                        IsDefault = !string.IsNullOrEmpty(Request.QueryForm("isdefault")),

                        Action = null,
                        NameXml = LINQHelper.SetCurrentLanguageText(filterName, null),
                        IsPublic = hasEditPermission ? Request.QueryForm("commonfilter") != null || !string.IsNullOrEmpty(Request.QueryForm("sfpfilterwascommon")) : false
                    };

                    // Вставка или редактирование  
                    if (!saveFromPopup)
                    {
                        // An oldfilterid of 0, absent or non-numeric, means insert. Role and user
                        // restrictions of the filter named by SaveFilterParams.OldFilterId are
                        // copied to the new filter, and a filter with restrictions is never
                        // public.
                        if (oldFilterId == 0)
                        {

                            var workingRoles = dc.FilterPermissions.Where(fp => fp.FilterId == TableState.SaveFilterParams.OldFilterId.GetValueOrDefault());

                            if (workingRoles.Any())
                            {
                                foreach (var role in workingRoles)
                                {
                                    filter.FilterPermissions.Add(new FilterPermission { RoleId = role.RoleId, UserId = role.UserId });
                                }
                                filter.IsPublic = false;
                            }

                            dc.Filter.Add(filter);
                        }
                        else
                        {
                            // Single throws when the id does not exist, and the catch turns that
                            // into a failed result. Only the owner may edit a personal filter, and
                            // only an editfilters holder may edit a common one.
                            var oldFilter = dc.Filter.Single(f => f.Id == oldFilterId);
                            if (!(oldFilter.UserId == Identity.Id || (oldFilter.UserId == null && hasEditPermission)))
                            {
                                throw new ArgumentException("Недостаточно прав для изменения фильтра.");
                            }
                            oldFilter.Name = filter.Name;
                            oldFilter.Page = filter.Page;
                            // A public edit makes the filter common. IsPublic stays false when the
                            // filter already has permission rows, even if the request asks for
                            // common.
                            oldFilter.UserId = filter.IsPublic ? (int?)null : filter.UserId;
                            oldFilter.SerializeFilter = filter.SerializeFilter;
                            oldFilter.IsDefault = filter.IsDefault;
                            oldFilter.Action = filter.Action;
                            oldFilter.NameXml = LINQHelper.SetCurrentLanguageText(filter.Name, oldFilter.NameXml);
                            // Если у изменяемого фильтра есть какие-либо ограничения на права, то он не может быть общим для всех (выпадающий список)
                            oldFilter.IsPublic = filter.IsPublic && !oldFilter.FilterPermissions.Any();
                        }
                    }
                    else // вставка или редактирование из попапа
                    {
                        // Finds an existing filter by name on this page. Filters with localized
                        // XML names match when the name appears between '>' and '<', compared
                        // case-insensitively through LIKE; filters without one compare Name
                        // exactly. Action is always null for new filters here, so only filters
                        // with a null Action match.
                        var filters = dc.Filter.Where(
                            f =>
                                (f.NameXmlMapped != null &&
                                EF.Functions.Like((Convert.ToString(f.NameXmlMapped).ToLower()), "%>" + filterName.ToLower() + "<%") ||
                                f.NameXmlMapped == null && f.Name.Equals(filterName)) &&
                                f.Page.Equals(filter.Page) &&
                                (
                                    (filter.Action == null && f.Action == null) || (filter.Action != null && f.Action.Equals(filter.Action))
                                )
                        );

                        // Personal saves look only among the user's own filters, and common saves
                        // only among common ones, so equal names in the two scopes do not collide.
                        if (!filter.IsPublic)
                        {
                            filters = filters.Where(f => f.UserId == filter.UserId);
                        }
                        else
                        {
                            filters = filters.Where(f => f.UserId == null);
                        }

                        var oldFilter = filters.FirstOrDefault();
                        // A match the user may change is overwritten in place, and its id becomes
                        // the result. Otherwise a new filter is inserted exactly as in the
                        // non-popup branch.
                        if (oldFilter != null && ((oldFilter.IsPublic && hasEditPermission) || (!oldFilter.IsPublic && oldFilter.UserId == filter.UserId)))
                        {
                            oldFilterId = oldFilter.Id;
                            oldFilter.Name = filter.Name;
                            oldFilter.Page = filter.Page;
                            oldFilter.UserId = filter.IsPublic ? (int?)null : filter.UserId;
                            oldFilter.SerializeFilter = filter.SerializeFilter;
                            oldFilter.IsDefault = filter.IsDefault;
                            oldFilter.Action = filter.Action;
                            oldFilter.NameXml = LINQHelper.SetCurrentLanguageText(filter.Name, oldFilter.NameXml);
                            oldFilter.IsPublic = filter.IsPublic && !oldFilter.FilterPermissions.Any();
                        }
                        else
                        {
                            var workingRoles = dc.FilterPermissions.Where(fp => fp.FilterId == TableState.SaveFilterParams.OldFilterId.GetValueOrDefault());

                            if (workingRoles.Any())
                            {
                                foreach (var role in workingRoles)
                                {
                                    filter.FilterPermissions.Add(new FilterPermission { RoleId = role.RoleId, UserId = role.UserId });
                                }
                                filter.IsPublic = false;
                            }
                            dc.Filter.Add(filter);
                        }
                    }
                    // внесение изменений в БД
                    dc.SubmitChanges();

                    // filter.Id is known only after SubmitChanges has inserted the row. StateId
                    // becomes the updated filter's id or the new one's.
                    TableState.StateId = oldFilterId > 0 ? oldFilterId : filter.Id;
                }
            }
            catch (Exception ex)
            {
                ViewData["SaveStateException"] = ex.Message;

                // Popup saves made inside ProcessTable render nothing here, so the table still
                // renders and the view can show SaveStateException.
                if (!saveFromPopup)
                {
                    RenderJson(new AJAXResult { IsOK = false });
                }
                return;
            }
            if (!saveFromPopup)
            {
                RenderJson(new AJAXResult { IsOK = true, Result = TableState.StateId.ToString() });
            }
        }

        public virtual void DeleteState(string id)
        {
            // InitState must run first, because SaveFilter and Name-scoped state come from the
            // bound TableState. When saving is disabled, nothing is deleted or rendered.
            InitState();
            if (!SaveFilter)
            {
                return;
            }

            try
            {

                int filterId;
                // This ArgumentException is not a DbException, so it leaves the method uncaught.
                // Only database errors are recorded and followed by the re-render below.
                if (!int.TryParse(id, out filterId))
                {
                    throw new ArgumentException("Неправильный идентификатор фильтра.");
                }

                using (TDataContext dc = new TDataContext())
                {
                    DbConnection connection = dc.Database.GetDbConnection();
                    // The connection is opened only if needed, so a connection already opened by
                    // the context is reused.
                    if (connection.State != ConnectionState.Open)
                    {
                        connection.Open();
                    }
                    using (var cmd = connection.CreateCommand())
                    {
                        // One batch deletes the filter's notification rules, then the filter
                        // itself, both under the same conditions. The id must match, the page must
                        // be this controller's Name, and the filter must be either the user's own
                        // or common with @CanEdit = 1. The rules go first, while the filter row
                        // their subquery selects still exists. A filter failing the conditions is
                        // left untouched without an error.
                        cmd.CommandText = @"DELETE FROM ""FilterNotificationRule"" WHERE ""FilterId"" IN (SELECT ""Id"" FROM ""Filter"" WHERE ""Id""=@Id AND ""Page""=@Page AND (""UserId""=@UserId OR (""UserId"" IS NULL AND @CanEdit=1))); DELETE FROM ""Filter"" WHERE ""Id""=@Id AND ""Page""=@Page AND (""UserId""=@UserId OR (""UserId"" IS NULL AND @CanEdit=1));";
                        LINQHelper.AddWithValue(cmd.Parameters, "@Id", filterId);
                        LINQHelper.AddWithValue(cmd.Parameters, "@Page", Name);
                        LINQHelper.AddWithValue(cmd.Parameters, "@UserId", Identity != null ? Identity.Id : 0);
                        LINQHelper.AddWithValue(cmd.Parameters, "@CanEdit", Principal.IsInRole("editfilters") ? 1 : 0);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (SqlException ex)
            {
                ViewData["SaveStateException"] = ex.Message;
            }
            // Re-renders the saved-filter list, whether the delete succeeded or a database error
            // was recorded.
            LoadSavedStates();
        }

        public virtual void LoadSavedStates()
        {
            // InitState fills SavedStates through InitSavedStates when saving is enabled. When it
            // is disabled, nothing is rendered.
            InitState();
            if (!SaveFilter)
            {
                return;
            }
            LayoutPath = "none";
            if (string.IsNullOrEmpty(TemplatePath))
            {
                TemplatePath = SavedStatesTemplatePath;
            }

            ViewData["StateId"] = TableState.StateId;

            RenderView();
        }

        public virtual void ShowSaveState()
        {
            // Uses the configured state without binding the request, so SaveFilter here reflects
            // the configuration alone.
            string[] excKeys = FilterIndependentKeys != null ? FilterIndependentKeys.Select(x => x.Trim()).ToArray() : null;
            TableState = _tableStateService.GetConfiguredTableState(ConfiguratorPath, Name, ActionKey, excKeys);
            if (!SaveFilter)
            {
                return;
            }
            LayoutPath = "none";
            if (string.IsNullOrEmpty(TemplatePath))
            {
                TemplatePath = "~/views/_table/savefilter.haml";
            }

            RenderView();
        }

        /// <summary>
        /// Загрузка состояния фильтра 
        /// </summary>
        /// <param name="stateid">Id Фильтра</param>
        /// <returns></returns>
        protected virtual void LoadState(int stateid)
        {
            // With id 0 the query picks the page's IsDefault filter, and with a positive id that
            // specific filter. A filter is visible when it is common (COALESCE turns a null UserId
            // into the caller's), owned by the user, or has a notification rule for the user on
            // that id. Ordering UserId descending with NULLS LAST and LIMIT 1 prefers the user's
            // own filter over a common one.
            using (TDataContext dc = new TDataContext())
            {
                if (dc.Database.GetDbConnection().State != ConnectionState.Open)
                {
                    dc.Database.GetDbConnection().Open();
                }
                var cmd = dc.Database.GetDbConnection().CreateCommand();
                cmd.Parameters.AddWithValue("@Page", Name);
                cmd.Parameters.AddWithValue("@UserId", (Identity != null ? Identity.Id : 0));
                cmd.Parameters.AddWithValue("@Id", stateid);
                cmd.CommandText = @"SELECT f.""Id"",f.""Filter"",f.""Name"" FROM ""Filter"" f left join ""FilterNotificationRule"" r on f.""Id"" = r.""FilterId"" WHERE (@Id=0 OR @Id=f.""Id"") AND (COALESCE(f.""UserId"",@UserId)=@UserId or (@UserId=r.""UserId"" and r.""FilterId""=@Id)) AND f.""Page""=@Page AND (@Id>0 OR f.""IsDefault"") ORDER BY f.""UserId"" DESC NULLS LAST LIMIT 1";
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.HasRows)
                    {
                        // The user's stored state is read under Name plus the ActionKey published
                        // by InitState, so the filter-independent values can be carried over.
                        // Identity must be non-null once a row is found.
                        var tableStateKey = Name + ViewData["ActionKey"]?.ToString();
                        this.State = StateInitializer.GetState(tableStateKey, Identity.Id);
                        var curState = this.State != null ? new NameValueCollection(this.State) : new NameValueCollection();
                        reader.Read();
                        // The loaded filter replaces State entirely. Each filter-independent key
                        // then gets back its current value, or null if the stored state lacked it,
                        // and tb_stateid records which filter is loaded.
                        State = DeserializeState(reader.GetString(1));
                        foreach (var k in FilterIndependentKeys)
                        {
                            State[k] = curState[k];
                        }
                        State["tb_stateid"] = reader.GetInt32(0).ToString(CultureInfo.InvariantCulture);
                        ViewData["FilterName"] = HtmlHelper.EscapeQuotes(reader.GetString(2));
                        ViewData["EditFilterId"] = reader.GetInt32(0).ToString(CultureInfo.InvariantCulture);

                    }
                }
            }
        }

        protected string SerializeState()
        {
            // Serializes the current State through StateHelper, passing ExcludeStateKeys along.
            // The result is what SaveState stores in Filter.SerializeFilter.
            return StateHelper.SerializeState(this.State, ExcludeStateKeys);
        }

        protected NameValueCollection DeserializeState(string filter)
        {
            // Inverse of SerializeState. It is used by LoadState on the Filter column read from
            // the database.
            return StateHelper.DeserializeState(filter);
        }

        /// <summary>
        /// Проверка на дефолтный фильтр
        /// </summary>
        /// <param name="state"> Состояние отфильтрованного датагрида</param>
        /// <returns></returns>
        public bool FilterApplied(NameValueCollection state)
        {
            // An FLT value counts only when a matching FTT key exists with a value other than "0".
            // An FTT value counts only when no matching FLT key exists and the value is not "0".
            // Counted values are joined with commas in state order. For example, flt1=abc with
            // ftt1=2 against an empty default gives "abc" versus "", so true; ftt1=0 alone gives
            // "" versus "", so false.
            var appliedValues = new List<string>();

            foreach (string key in state.AllKeys.Where(k => state[k] != null && !string.IsNullOrEmpty(state[k])))
            {
                if (key.StartsWith("FLT", StringComparison.OrdinalIgnoreCase))
                {
                    var fttKey = "ftt" + key.Substring(3);
                    if ((!state.AllKeys.Any(k => k.Equals(fttKey, StringComparison.OrdinalIgnoreCase)) || state[fttKey] != "0") &&
                        !state.AllKeys.All(k => !k.Equals(fttKey, StringComparison.OrdinalIgnoreCase)))
                    {
                        appliedValues.Add(state[key]);
                    }
                }
                else if (key.StartsWith("FTT", StringComparison.OrdinalIgnoreCase))
                {
                    var fltKey = "flt" + key.Substring(3);
                    if (state.AllKeys.All(k => !k.Equals(fltKey, StringComparison.OrdinalIgnoreCase)) && state[key] != "0")
                    {
                        appliedValues.Add(state[key]);
                    }
                }
            }

            string appliedValue = string.Join(",", appliedValues.ToArray());

            // The default side joins every FLT and FTT value of DefaultState in key order, with no
            // zero check. Equal strings mean the user is on the default filter.
            var defaultValue = string.Join(",",
                                            DefaultState.AllKeys.Where(k => k.ToUpperInvariant().StartsWith("FLT") || k.ToUpperInvariant().StartsWith("FTT")).OrderBy(k => k).Select(k => DefaultState[k]).ToArray()
                                        );

            return appliedValue != defaultValue;
        }

        public bool ColumnsChanged(NameValueCollection state)
        {
            // Compares this.State's column list, ordering and width string with DefaultState. Any
            // difference, including a key present on only one side, counts as changed.
            return this.State["tb_columns"] != DefaultState["tb_columns"] ||
                   this.State["tb_orderby"] != DefaultState["tb_orderby"] ||
                   this.State["tb_widthcolumns"] != DefaultState["tb_widthcolumns"];
        }

        public override void RegisterTableScripts()
        {
            // The base scripts are registered first, then the column, UI, grid and resizing
            // scripts the table views use.
            base.RegisterTableScripts();
            RegisterScript("columns.js");
            RegisterScript("jquery-ui.min.js");
            RegisterScript("kendo.web/kendo.web.min.js");
            RegisterScript("jquery.cookie.new.js");
            RegisterScript("resizablegrid/resizable-grid.js");
        }

        public virtual void RegisterTableStylesheet()
        {
            RegisterStylesheet("kendo.web/kendo.common.min.css");
            RegisterStylesheet("kendo.web/kendo.default.min.css");
            RegisterStylesheet("resizablegridbase.css");
        }

        public virtual void ClearColumnResizeGridState()
        {
            // Removes the stored widths and writes the state back under Name + ActionKey for the
            // current user, the key LoadState reads. Identity must be non-null.
            InitState();
            string stateKey = Name + ActionKey;

            this.State.Remove("tb_widthcolumns");
            StateInitializer.SetState(stateKey, this.State, Identity.Id, null, true);
        }

        public virtual void SaveColumnResizeGridState()
        {
            InitState();
            string stateKey = Name + ActionKey;

            StringBuilder newState = new StringBuilder();

            if (!string.IsNullOrEmpty(this.State["tb_columns"]))
            {
                DistinctColumns();
                List<string> cols = this.State["tb_columns"].Split(',').ToList();

                if (!cols.Contains("options"))
                {
                    cols.Insert(0, "options");
                    this.State["tb_columns"] = String.Join(",", cols);
                }

                string[] allkeys = Request.AllKeys().Select(x => x.ToUpper()).ToArray();

                foreach (string column in cols)
                {
                    double width = 100;
                    if (allkeys.Contains(column.ToUpper()))
                    {
                        width = Convert.ToDouble(Request.QueryForm(column));
                    }
                    newState.AppendFormat((newState.Length > 0 ? "," : "") + "{0}={1}", column, width);
                }

                this.State["tb_widthcolumns"] = newState.ToString();
                StateInitializer.SetState(stateKey, this.State, Identity.Id, null, true);
            }
        }

        public virtual void SaveColumnReorderGridState()
        {
            InitState();
            string stateKey = Name + ActionKey;

            // newIndex counts options, which is at the front, as position 0. "options,name,date"
            // with columnId date and newIndex 1 becomes "options,date,name". A newIndex past the
            // end of the shortened list makes Insert throw ArgumentOutOfRangeException. An unknown
            // columnId saves nothing.
            if (!string.IsNullOrEmpty(this.State["tb_columns"]))
            {
                DistinctColumns();
                List<string> cols = this.State["tb_columns"].Split(',').ToList();

                if (!cols.Contains("options"))
                {
                    cols.Insert(0, "options");
                    this.State["tb_columns"] = String.Join(",", cols);
                }

                string columnId = Request.QueryForm("columnId");

                int newIndex = Convert.ToInt32(Request.QueryForm("newIndex"));

                var objActColumn = cols.FirstOrDefault(x => x.ToUpper() == columnId.ToUpper());
                if (!String.IsNullOrWhiteSpace(objActColumn))
                {
                    cols.Remove(objActColumn);
                    cols.Insert(newIndex, objActColumn);

                    this.State["tb_columns"] = String.Join(",", cols);
                    StateInitializer.SetState(stateKey, this.State, Identity.Id, null, true);
                }
            }
        }

        public void DistinctColumns()
        {
            // Removes exact, case-sensitive duplicates and keeps the first occurrence of each, so
            // "a,b,a" becomes "a,b".
            if (!string.IsNullOrEmpty(this.State["tb_columns"]))
            {
                this.State["tb_columns"] = String.Join(",", this.State["tb_columns"].Split(',').Distinct());
            }
        }

        public virtual TableState BindModel()
        {
            // stateid and count go through Convert.ToInt32, and reset and totalcount through
            // Convert.ToBoolean. A malformed value, such as count="" or reset=1, throws
            // FormatException instead of falling back. Only an absent parameter yields null or
            // false.
            var rawStateId = Request.QueryForm("stateid");
            var rawReset = Request.QueryForm("reset");
            var rawCount = Request.QueryForm("count");
            var stateId = string.IsNullOrEmpty(rawStateId) ? (int?)null : Convert.ToInt32(rawStateId);
            bool reset = rawReset != null && Convert.ToBoolean(rawReset);
            int? count = rawCount == null ? null : (int?)Convert.ToInt32(rawCount);
            var rawTotalCount = Request.QueryForm("totalcount");
            bool totalCount = rawTotalCount != null && Convert.ToBoolean(rawTotalCount);
            TableState tableState = null;
            using (var dc = new TDataContext())
            {
                string[] excKeys = FilterIndependentKeys != null ? FilterIndependentKeys.Select(x => x.Trim()).ToArray() : null;
                // The service builds the state for this controller, action key, user, state id and
                // reset flag. The request-level fields are then layered on top of its result.
                tableState = _tableStateService.GetTableState(ConfiguratorPath, dc, Name, ActionKey, Identity, stateId, reset, excKeys);
                tableState.StateId = stateId ?? 0;
                tableState.Reset = reset;
                tableState.TotalCount = totalCount;
                tableState.Count = count ?? 0;
                tableState.SearchString = tableState.State["tb_search"];
                // Read from the state key IsCommonFilter. Only "true" in any letter case counts,
                // and a missing key gives false.
                tableState.IsCommonFilter = tableState.State["IsCommonFilter"]?.ToUpper() == "TRUE";
            }

            var isCommonFilter = tableState.State["tb_stateid"]; // State MODEL binding return value again from URL that was cached previously
            // A non-blank tb_stateid in the bound state overrides the request's stateid. Without a
            // stateid parameter, a state holding tb_stateid 12 still yields StateId 12.
            if (!string.IsNullOrWhiteSpace(tableState.State["tb_stateid"]))
                tableState.StateId = Convert.ToInt32(isCommonFilter);
            return tableState;
        }
    }
}

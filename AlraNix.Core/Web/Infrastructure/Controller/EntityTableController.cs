/*
 * Renders a table of entities with filtering, free-text search, sorting and paging, keeping each
 * user's choices in the session under keys prefixed with Name. List passes one query through
 * Filter, CustomFilter, Search, Order and Paginate in turn. InitColumns then marks the visible and
 * sorted columns, and PreparePage gets the last say before the view is rendered. A json request
 * instead returns every match of its own where, search and orderby fields. Filter conditions come
 * from a CreateFilter handler and are initialised from a query-string style filter string held in
 * the session or stored in a Filter table. LoadFilters, LoadFilter, SaveFilter, MakeDefaultFilter
 * and DeleteFilter read and write that table with raw SQL scoped to the page Name and the current
 * user.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using AlraNix.Common.Filter;
using SqlException = System.Data.Common.DbException;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text;
using System.Web;
using System.Collections.Specialized;
using AlraNix.Common.ActionResult;
using AlraNix.Common.Table;
using AlraNix.Common.Domain;
using AlraNix.Common.Helpers;
using AlraNix.Helpers;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace AlraNix.Web.Infrastructure.Controller
{
    /// <summary>
    /// Контроллер сущности с таблицей и фильтром
    /// </summary>
    /// <typeparam name="TEntity">Сущность</typeparam>
    public class EntityTableController<TEntity, TDataContext> : EntityListController<TEntity, TDataContext>
        where TEntity : class, IEntity, new()
        where TDataContext : DbContext, ISubmitChanges, new()
    {
        /// <summary>
        /// Table columns filled by CreateColumns; InitColumns sets their Order, Visible, SortOrder
        /// and SortDirection from session state and hands the list to the view.
        /// </summary>
        protected List<Column> Columns;
        /// <summary>
        /// Условия фильтра
        /// </summary>
        protected List<IFilterCondition> _FilterConditions;
        /// <summary>
        /// Условия фильтра
        /// </summary>
        public List<IFilterCondition> FilterConditions
        {
            // Returns the same list instance that InitFilter and Filter iterate, so conditions
            // added through it take part in filtering.
            get { return _FilterConditions; }
        }
        /// <summary>
        /// Количество записей в списке
        /// </summary>
        protected int Count;
        /// <summary>
        /// Страница
        /// </summary>
        protected int Page;
        /// <summary>
        /// Количество страниц в списке
        /// </summary>
        protected int PageCount = 1;

        /// <summary>
        /// Rows per page; zero or less disables paging, so Paginate returns the whole query and
        /// PageCount stays 1. A value in the session or in the pagesize request field overrides it.
        /// </summary>
        protected int PageSize;

        /// <summary>
        /// When true, Filter lists the saved filters and handles savefilter requests.
        /// </summary>
        protected bool AllowSaveFilter;

        /// <summary>
        /// Comma-separated column ids, matched ignoring case, used as the visible set when the
        /// session holds none or clearfilter is sent.
        /// </summary>
        protected string DefaultColumns;
        /// <summary>
        /// Order expression used when the session holds no order; it passes through CheckOrderBy
        /// like a user-supplied one.
        /// </summary>
        protected string DefaultOrderBy;

        /// <summary>
        /// Событие для определения условий фильтра
        /// </summary>
        public event EntityControllerEvent CreateFilter;
        /// <summary>
        /// Событие после инициализации фильтра
        /// </summary>
        public event EntityControllerEvent FilterInitialized;

        /// <summary>
        /// Конструктор
        /// </summary>
        public EntityTableController() : base()
        {
            // Both lists start empty so InitColumns and the filter loops can run before any column
            // or condition is added.
            _FilterConditions = new List<IFilterCondition>();
            Columns = new List<Column>();
        }
        /// <summary>
        /// Вывод списка сущностей
        /// </summary>
        public override void List()
        {
            // Default templates are derived from the controller Name; a nolayout field in the
            // request keeps the page layout from being assigned.
            if (string.IsNullOrEmpty(TemplatePath)) TemplatePath = "~/views/" + Name + "/list.haml";
            if (string.IsNullOrEmpty(LayoutPath) && string.IsNullOrEmpty(Request.QueryForm("nolayout"))) LayoutPath = "~/views/layouts/page.haml";
            CreateColumns();

            using (TDataContext dc = new TDataContext())
            {
                // BeforeLoadList runs before both the JSON and the HTML paths, so its setup
                // applies to each.
                BeforeLoadList(dc);

                // The JSON path ignores saved filters, the session order and paging: it applies
                // only the where, search and orderby fields of this request and returns every
                // matching entity.
                if (!string.IsNullOrEmpty(Request.QueryForm("json")))
                {
                    IQueryable<TEntity> list = dc.Set<TEntity>();
                    if (!string.IsNullOrEmpty(Request.QueryForm("where"))) list = WhereEquals(list, Request.QueryForm("where"));
                    // The search text is lowercased and trimmed, then passed as the parameter of
                    // the dynamic LINQ predicate built for the entity type.
                    if (!string.IsNullOrEmpty(Request.QueryForm("search"))) list = list.Where(LINQHelper.GenerateSearchString(typeof(TEntity)), Request.QueryForm("search")?.ToLower().Trim());
                    if (!string.IsNullOrEmpty(Request.QueryForm("orderby"))) list = list.OrderBy(CheckOrderBy(Request.QueryForm("orderby")));
                    TEntity[] res = list.ToArray();
                    RenderJson(res);
                    return;
                }
                // Order of steps matters: filtering and search narrow the query before Order sorts
                // it, and Paginate must come last because it counts the narrowed rows and then
                // skips and takes one page.
                IQueryable<TEntity> lst = dc.Set<TEntity>();
                lst = Filter(dc, lst);
                lst = CustomFilter(dc, lst);
                lst = Search(lst);
                lst = Order(lst);
                lst = Paginate(lst);
                // Columns are initialised after Order, which has already written the session sort
                // string that InitColumns reads.
                InitColumns();
                ViewData["entities"] = PreparePage(dc, lst);
                // The id of a changed row is read once and then removed, so the view marks it only
                // on the next list it renders.
                if (Session.GetInt32(Name + "_changed").HasValue)
                {
                    ViewData["changedId"] = Session.GetInt32(Name + "_changed");
                    Session.Remove(Name + "_changed");
                }
                RegisterScript("table.js", "jquery.validate.pack.js", "jquery.validate.additional.js", "jquery.multipleselect.js");
                // Localized validation messages are registered only when a file for the current
                // language exists under wwwroot/js; English loads none.
                if (Language.ToUpper() != "EN")
                {
                    string validateScript = string.Format("jquery.validate.messages-{0}.js", Language.ToLower());
                    if (File.Exists(Path.Combine(AppServicesHelper.HostingEnvironment.ContentRootPath, "wwwroot", "js", validateScript)))
                        RegisterScript(validateScript);
                }
                RenderView();
                // The filter helpers open the underlying connection directly for raw SQL, so it is
                // closed here if it is still open.
                if (dc.Database.GetDbConnection().State != ConnectionState.Closed) dc.Database.GetDbConnection().Close();
            }
        }
        /// <summary>
        /// Вывод фильтра
        /// </summary>
        public virtual void LoadFilter()
        {
            // Renders only the filter panel, with the layout set to none. It restores conditions
            // from the session filter string, not from a saved filter id, and shows the session
            // sort order.
            if (string.IsNullOrEmpty(TemplatePath)) TemplatePath = "~/views/_filter.haml";
            if (string.IsNullOrEmpty(LayoutPath)) LayoutPath = "none";
            CreateColumns();

            using (TDataContext dc = new TDataContext())
            {
                BeforeLoadList(dc);

                if (CreateFilter != null)
                {
                    ViewData["hasfilter"] = true;
                    CreateFilter(dc, null);

                    // The session string is in query-string form, e.g. fltname=abc&fttkind=2, and
                    // is parsed into name/value pairs for the conditions.
                    NameValueCollection q = HttpUtility.ParseQueryString(Convert.ToString(Session.GetString(Name + "_filter"), CultureInfo.InvariantCulture));
                    InitFilter(q);
                    // This handler gets the arguments in the opposite order from CreateFilter: the
                    // context comes second.
                    if (FilterInitialized != null) FilterInitialized(null, dc);
                    ViewData["filterconditions"] = FilterConditions;
                }
                InitColumns();
                ViewData["orderby"] = Session.GetString(Name + "_orderby");

                RenderView();
                if (dc.Database.GetDbConnection().State != ConnectionState.Closed) dc.Database.GetDbConnection().Close();
            }
        }
        /// <summary>
        /// Создание колонок таблицы
        /// </summary>
        protected virtual void CreateColumns()
        {
        }
        /// <summary>
        /// Инициализация колонок таблицы
        /// </summary>
        protected virtual void InitColumns()
        {
            // Without columns nothing is marked and no columns are put into ViewData.
            if (Columns.Count == 0) return;

            string sessionkey = Name + "_visiblecolumns";

            // clearfilter resets the set to DefaultColumns; otherwise a visiblecolumns field
            // replaces the stored set and flags the filter as applied.
            if (!string.IsNullOrEmpty(Request.QueryForm("clearfilter")))
            {
                Session.SetString(sessionkey, DefaultColumns);
            }
            else if (!string.IsNullOrEmpty(Request.QueryForm("visiblecolumns")))
            {
                ViewData["filterapplied"] = true;
                Session.SetString(sessionkey, Request.QueryForm("visiblecolumns"));
            }
            // On a first visit the session gets DefaultColumns.
            if (Session.GetString(sessionkey) == null)
                Session.SetString(sessionkey, DefaultColumns);

            // For a stored "Name,Price", the ids name and price get Order 1 and 2 and become
            // visible. Ids with no matching column are skipped without using up an order number,
            // and columns not listed keep the Visible value they already had.
            string[] cols = Session.GetString(sessionkey).ToLower().Split(',');

            int order = 1;
            foreach (string s in cols)
            {
                // Column ids must be unique ignoring case, since SingleOrDefault throws when two
                // of them match.
                Column c = Columns.SingleOrDefault(c => c.Id.ToLower() == s);
                if (c != null)
                {
                    c.Order = order++;
                    c.Visible = true;
                }
            }

            // The sort string is the one Order stored; for "price desc,name" the price column gets
            // SortOrder 1 descending and name gets SortOrder 2 ascending.
            string[] sorts = (Session.GetString(Name + "_orderby") ?? "").ToLower().Split(',');
            order = 1;
            foreach (string s in sorts)
            {
                bool desc = s.EndsWith("desc");
                string f = s;
                // The direction suffix is cut off so that the bare id can be matched against the
                // column ids.
                if (s.EndsWith(" desc")) f = s.Substring(0, s.Length - 5);
                if (s.EndsWith(" asc")) f = s.Substring(0, s.Length - 4);
                Column c = Columns.SingleOrDefault(c => c.Id.ToLower() == f);
                if (c != null)
                {
                    c.SortOrder = order++;
                    c.SortDirection = desc ? SortDirection.Descending : SortDirection.Ascending;
                }
            }
            ViewData["columns"] = Columns;
        }
        /// <summary>
        /// Устанавливает условие поиска
        /// </summary>
        /// <param name="list">Список сущностей</param>
        /// <returns>Список сущностей</returns>
        protected virtual IQueryable<TEntity> Search(IQueryable<TEntity> list)
        {
            // The raw search text goes to the view before the emptiness check, so the search box
            // shows what was sent.
            ViewData["search"] = Request.QueryForm("search");
            if (!string.IsNullOrEmpty(Request.QueryForm("search")))
                list = list.Where(LINQHelper.GenerateSearchString(typeof(TEntity)), Request.QueryForm("search")?.ToLower().Trim());

            return list;
        }
        /// <summary>
        /// Устанавливает условие фильтрации
        /// </summary>
        /// <param name="list">Список сущностей</param>
        /// <returns>Список сущностей</returns>
        private IQueryable<TEntity> Filter(TDataContext dc, IQueryable<TEntity> list)
        {
            // Filtering runs only when a CreateFilter handler is attached; the handler is called
            // on every list request before the conditions are initialised.
            if (CreateFilter != null)
            {
                ViewData["hasfilter"] = true;
                CreateFilter(dc, null);
                int filterId = 0;
                // With saving enabled, a save request is handled first, so the new id is in the
                // session before the branches below read it. LoadFilters may also set filterId to
                // the user's default filter.
                if (AllowSaveFilter)
                {
                    ViewData["allowsavefilter"] = true;
                    if (!string.IsNullOrEmpty(Request.QueryForm("savefilter"))) SaveFilter(dc);
                    LoadFilters(dc, ref filterId);
                }
                // The branches below are checked in order and decide which filter this request
                // uses: one just saved, a cleared one, one chosen by id, new flt/ftt fields, or
                // the user's default when nothing is stored yet.
                int fid = 0;
                // After a save, the session filterid holds the id SaveFilter returned, so that
                // saved row is reloaded.
                if (!string.IsNullOrEmpty(Request.QueryForm("savefilter")) && Session.GetInt32(Name + "_filterid").HasValue)
                {
                    Session.Remove(Name + "_filter");
                    fid = Session.GetInt32(Name + "_filterid").Value;
                }
                else if (!string.IsNullOrEmpty(Request.QueryForm("clearfilter")))
                {
                    Session.SetInt32(Name + "_filterid", 0);
                    Session.Remove(Name + "_filter");
                }
                else if (!string.IsNullOrEmpty(Request.QueryForm("filterid")) && int.TryParse(Request.QueryForm("filterid"), out fid))
                {
                    Session.SetInt32(Name + "_filterid", fid);
                    Session.Remove(Name + "_filter");
                }
                else if (Request.AllKeys().Any(k => (k.StartsWith("flt") || k.StartsWith("ftt")) && k != "fltorderby"))
                {
                    Session.SetInt32(Name + "_filterid", 0);
                    Session.SetString(Name + "_filter", SerializeFilter());
                }
                else if (Session.GetInt32(Name + "_filterid").HasValue && fid > 0)
                {
                    Session.Remove(Name + "_filter");
                    fid = Session.GetInt32(Name + "_filterid").Value;
                }
                else if (Session.GetString(Name + "_filter") == null)
                {
                    fid = filterId;
                    Session.SetInt32(Name + "_filterid", filterId);
                    Session.Remove(Name + "_filter");
                }

                NameValueCollection q = HttpUtility.ParseQueryString(Convert.ToString(Session.GetString(Name + "_filter"), CultureInfo.InvariantCulture));

                // A saved id replaces the session string with the stored filter; when no row
                // matches, LoadFilter falls back to the request's own query fields.
                if (fid > 0)
                {
                    q = LoadFilter(fid, dc);
                }
                InitFilter(q);

                if (FilterInitialized != null) FilterInitialized(null, dc);

                // Calls the overload that applies each condition to the query.
                list = Filter(list);
                ViewData["filterconditions"] = FilterConditions;
            }
            return list;
        }
        /// <summary>
        /// Устанавливает порядок сортировки
        /// </summary>
        /// <param name="list">Список сущностей</param>
        /// <returns>Список сущностей</returns>
        protected virtual IQueryable<TEntity> Order(IQueryable<TEntity> list)
        {
            // clearfilter drops the stored order and a fltorderby field replaces it; without
            // either, the order from an earlier request stays in effect.
            string orderkey = Name + "_orderby";
            if (!string.IsNullOrEmpty(Request.QueryForm("clearfilter")))
            {
                Session.Remove(orderkey);
            }
            else if (!string.IsNullOrEmpty(Request.QueryForm("fltorderby")))
            {
                Session.SetString(orderkey, Request.QueryForm("fltorderby"));
            }

            // When nothing is stored, DefaultOrderBy is stored and used, e.g. a default of "Title
            // desc" sorts by that until the user picks another order.
            if (Session.GetString(orderkey) == null && DefaultOrderBy != null)
                Session.SetString(orderkey, DefaultOrderBy);

            if (Session.GetString(orderkey) == null && DefaultOrderBy == null) Session.Remove(orderkey);


            string orderby = Convert.ToString(Session.GetString(Name + "_orderby"), CultureInfo.InvariantCulture);
            ViewData["orderby"] = orderby;
            // The string is passed through CheckOrderBy before it is handed to dynamic LINQ
            // OrderBy.
            if (!string.IsNullOrEmpty(orderby))
                list = list.OrderBy(CheckOrderBy(orderby));
            return list;
        }
        /// <summary>
        /// Разбивает список по страницам
        /// </summary>
        /// <param name="list">Список сущностей</param>
        /// <returns>Список сущностей</returns>
        protected virtual IQueryable<TEntity> Paginate(IQueryable<TEntity> list)
        {
            // Page and page size persist in the session, and request fields override them and are
            // stored. A page value that fails to parse becomes 0, which the check below turns into
            // page 1.
            if (Session.GetInt32(Name + "_page").HasValue) Page = Session.GetInt32(Name + "_page").Value;
            if (Session.GetInt32(Name + "_pagesize").HasValue) PageSize = Session.GetInt32(Name + "_pagesize").Value;

            if (!string.IsNullOrEmpty(Request.QueryForm("page")))
            {
                int.TryParse(Request.QueryForm("page"), out Page);
                Session.SetInt32(Name + "_page", Page);
            }
            if (!string.IsNullOrEmpty(Request.QueryForm("pagesize")))
            {
                int.TryParse(Request.QueryForm("pagesize"), out PageSize);
                Session.SetInt32(Name + "_pagesize", PageSize);
            }

            // The count runs against the filtered and searched query before paging, and it feeds
            // PageCount.
            Count = list.Count();
            // Example: 45 rows with PageSize 20 give PageCount 3. A requested page 5 is out of
            // range and falls back to 1, so rows 1 to 20 are taken.
            if (PageSize > 0 && Count > PageSize) PageCount = (int)Math.Ceiling((double)Count / PageSize);
            if (Page > PageCount || Page <= 0) Page = 1;
            ViewData["page"] = Page;
            ViewData["pagesize"] = PageSize;
            ViewData["pagecount"] = PageCount;
            ViewData["count"] = Count;
            // Page 3 of that example skips 40 rows and takes the remaining 5.
            if (PageSize > 0) list = list.Skip((Page - 1) * PageSize).Take(PageSize);
            return list;
        }
        /// <summary>
        /// Инициализирует условия фильтра
        /// </summary>
        /// <param name="data">Строка запроса</param>
        protected virtual void InitFilter(NameValueCollection data)
        {
            // Each condition reads its own keys from the parsed filter string; every condition is
            // given the same collection.
            foreach (IFilterCondition condition in _FilterConditions)
                condition.Init(data);
        }
        /// <summary>
        /// Устанавливает условие фильтрации результата запроса
        /// </summary>
        /// <param name="list">Список сущностей</param>
        /// <returns>Список сущностей</returns>
        protected virtual IQueryable<TEntity> Filter(IQueryable<TEntity> list)
        {
            foreach (IFilterCondition condition in _FilterConditions)
            {
                try
                {
                    // Each condition must also implement IFilterCondition<TEntity>. A failed cast
                    // or a failing condition is recorded in ViewData.Exceptions, and the query
                    // keeps its previous form, so the other conditions still apply.
                    IQueryable<TEntity> newList = ((IFilterCondition<TEntity>)condition).Filter(list);
                    // A condition counts as applied when it returns a different query object;
                    // returning its input unchanged leaves filterapplied untouched.
                    if (list != newList)
                        ViewData["filterapplied"] = true;
                    list = newList;
                }
                catch (Exception ex)
                {
                    ViewData.Exceptions.Add(ex);
                }
            }
            return list;
        }

        protected virtual NameValueCollection LoadFilter(int filterid, TDataContext dc)
        {
            // The request's query fields are the result when no matching row is found or the query
            // fails.
            NameValueCollection res = Request.QueryCollection();
            try
            {
                // The connection is opened by hand for the raw command and closed at the end of
                // List or LoadFilter.
                if (dc.Database.GetDbConnection().State != ConnectionState.Open) dc.Database.GetDbConnection().Open();
                DbCommand cmd = dc.Database.GetDbConnection().CreateCommand();
                cmd.CommandText = @"SELECT ""Filter"" FROM ""Filter"" WHERE ""Id"" = @Id AND ""Page"" = @Page AND (""UserId"" IS NULL OR ""UserId"" = @UserId)";
                cmd.Parameters.AddWithValue("@Page", Name);
                // Without a signed-in user the id 0 is used, so only common rows with a null
                // UserId, and any stored with UserId 0, match.
                cmd.Parameters.AddWithValue("@UserId", Identity == null ? 0 : Identity.Id);
                cmd.Parameters.AddWithValue("@Id", filterid);
                string str = Convert.ToString(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
                if (!string.IsNullOrEmpty(str))
                {
                    ViewData["filterid"] = filterid;
                    // The stored string becomes the session filter, so later requests without
                    // filter fields reuse it.
                    Session.SetString(Name + "_filter", str);
                    res = HttpUtility.ParseQueryString(str);
                }
            }
            catch (SqlException ex)
            {
                ViewData.Exceptions.Add(ex);
            }
            return res;
        }
        protected virtual void LoadFilters(TDataContext dc, ref int fid)
        {
            try
            {
                if (dc.Database.GetDbConnection().State != ConnectionState.Open) dc.Database.GetDbConnection().Open();
                DbCommand cmd = dc.Database.GetDbConnection().CreateCommand();
                // User-owned rows sort before common ones, and each group is sorted by name.
                cmd.CommandText = @"SELECT ""Id"",""Name"",""UserId"",""IsDefault"" FROM ""Filter"" WHERE ""Page"" = @Page AND (""UserId"" IS NULL OR ""UserId"" = @UserId) ORDER BY ""UserId"" DESC NULLS LAST, ""Name""";
                cmd.Parameters.AddWithValue("@Page", Name);
                cmd.Parameters.AddWithValue("@UserId", Identity == null ? 0 : Identity.Id);
                NameValueCollection myf = new NameValueCollection();
                NameValueCollection comf = new NameValueCollection();
                NameValueCollection all = new NameValueCollection();
                using (DbDataReader rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {
                        // The first user-owned row flagged IsDefault becomes the default, and only
                        // if the caller passed 0 in fid.
                        if (fid == 0 && rd[2] != DBNull.Value && (bool)rd[3]) fid = (int)rd[0];
                        // Common filters and the user's own go to separate lists. Own defaults get
                        // the {def} marker, and in the combined list common ones get the (общий)
                        // suffix.
                        if (rd[2] == DBNull.Value)
                            comf[rd[0].ToString()] = rd[1].ToString();
                        else
                            myf[rd[0].ToString()] = rd[1]?.ToString() + ((bool)rd[3] ? "{def}" : "");
                        all[rd[0].ToString()] = rd[1]?.ToString() + (rd[2] != DBNull.Value ? "" : "(общий)");
                    }
                }
                ViewData["myfilters"] = myf;
                ViewData["commonfilters"] = comf;
                ViewData["allfilters"] = all;
            }
            catch (SqlException ex)
            {
                ViewData.Exceptions.Add(ex);
            }
        }
        protected virtual void SaveFilter(TDataContext dc)
        {
            // Anonymous requests cannot save filters.
            if (Identity == null) return;
            try
            {
                if (dc.Database.GetDbConnection().State != ConnectionState.Open) dc.Database.GetDbConnection().Open();
                int fid = 0;
                string name = Request.QueryForm("filtername");
                // A missing name is handled by the catch below like any database error: it is
                // recorded and the session filter id is removed.
                if (string.IsNullOrEmpty(name)) throw new ArgumentException(ResourceHelper.GeneralResource("Filter.NoName"));

                if (!string.IsNullOrEmpty(Request.QueryForm("oldfilterid"))) int.TryParse(Request.QueryForm("oldfilterid"), out fid);
                // The saved body is the filter string already in the session, i.e. the one
                // serialized on an earlier request, not the fields of this one.
                string f = Convert.ToString(Session.GetString(Name + "_filter"), CultureInfo.InvariantCulture);
                DbCommand cmd = dc.Database.GetDbConnection().CreateCommand();
                cmd.Parameters.AddWithValue("@Page", Name);
                // A common filter has a null owner and is never the default; a personal one takes
                // the isdefault checkbox.
                if (string.IsNullOrEmpty(Request.QueryForm("commonfilter")))
                {
                    cmd.Parameters.AddWithValue("@IsDefault", !string.IsNullOrEmpty(Request.QueryForm("isdefault")));
                    cmd.Parameters.AddWithValue("@UserId", Identity.Id);
                }
                else
                {
                    cmd.Parameters.AddWithValue("@IsDefault", false);
                    cmd.Parameters.AddWithValue("@UserId", DBNull.Value);
                }
                cmd.Parameters.AddWithValue("@Name", name);
                cmd.Parameters.AddWithValue("@Filter", f);
                // Without oldfilterid a new row is inserted; otherwise the row is updated if it is
                // common or owned by the user. RETURNING gives the id, and when no row is updated
                // the result is null and Convert.ToInt32 yields 0.
                if (fid == 0)
                {
                    cmd.CommandText = @"INSERT INTO ""Filter"" (""Name"", ""UserId"", ""Page"", ""Filter"", ""IsDefault"") VALUES(@Name,@UserId,@Page,@Filter,@IsDefault) RETURNING ""Id""";
                }
                else
                {
                    cmd.CommandText = @"UPDATE ""Filter"" SET ""Name""=@Name, ""Filter""=@Filter,""IsDefault""=@IsDefault WHERE ""Id""=@Id AND ""Page""=@Page AND (""UserId"" IS NULL OR ""UserId""=@OwnerId) RETURNING ""Id""";
                    cmd.Parameters.AddWithValue("@Id", fid);
                    cmd.Parameters.AddWithValue("@OwnerId", Identity.Id);
                }
                int filterId = Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);

                // The id goes into the session so that Filter reloads this saved filter in the
                // same request.
                Session.SetInt32(Name + "_filterid", filterId);
            }
            catch (Exception ex)
            {
                Session.Remove(Name + "_filterid");
                ViewData.Exceptions.Add(ex);
            }
        }
        /// <summary>
        /// Builds a query string from every flt and ftt field with URL-encoded values, e.g. fltname
        /// "a b" becomes fltname=a+b; fltorderby is included as well.
        /// </summary>
        private string SerializeFilter()
        {
            StringBuilder data = new StringBuilder();
            foreach (string key in Request.AllKeys())
            {
                if (key.StartsWith("flt") || key.StartsWith("ftt"))
                {
                    if (data.Length > 0) data.Append("&");
                    data.AppendFormat(CultureInfo.InvariantCulture, "{0}={1}", key, System.Web.HttpUtility.UrlEncode(Request.QueryForm(key)));
                }
            }
            return data.ToString();
        }
        /// <summary>
        /// Предоставление списка перед выводом страницы
        /// </summary>
        /// <param name="list">Список сущностей</param>
        /// <returns>Список сущностей</returns>
        protected virtual IQueryable<TEntity> PreparePage(TDataContext dc , IQueryable<TEntity> list)
        {
            // Hook for subclasses to alter the page query after paging; the base returns it
            // unchanged.
            return list;
        }

        public void MakeDefaultFilter(string id)
        {
            int fid;
            // A non-numeric id is answered with an error result instead of running the update.
            if (!int.TryParse(id, out fid))
            {
                RenderJson(new AJAXResult(new ArgumentException("Неправильный идентификатор фильтра.")));
                return;
            }
            using (TDataContext dc = new TDataContext())
            {
                try
                {
                    dc.Database.GetDbConnection().Open();
                    DbCommand cmd = dc.Database.GetDbConnection().CreateCommand();
                    // Only the user's own rows match, so common filters cannot be flagged as
                    // default here.
                    cmd.CommandText = @"UPDATE ""Filter"" SET ""IsDefault"" = @IsDefault WHERE ""Id"" = @Id AND ""Page"" = @Page AND ""UserId"" = @UserId";
                    cmd.Parameters.AddWithValue("@Id", fid);
                    cmd.Parameters.AddWithValue("@Page", Name);
                    cmd.Parameters.AddWithValue("@UserId", Identity.Id);
                    // The flag is set when isdefault equals "true" in any letter case.
                    cmd.Parameters.AddWithValue("@IsDefault", Request.QueryForm("isdefault").ToLower() == "true");
                    cmd.ExecuteNonQuery();
                    AJAXResult res = new AJAXResult(true) { Id = id };
                    RenderJson(res);
                }
                catch (SqlException ex)
                {
                    RenderJson(new AJAXResult(ex));
                }
                finally
                {
                    // Only database errors are caught and returned as JSON; the connection is
                    // closed either way.
                    if(dc.Database.GetDbConnection().State != ConnectionState.Closed) dc.Database.GetDbConnection().Close();
                }
            }
        }

        public void DeleteFilter(string id)
        {
            int fid;
            if (!int.TryParse(id, out fid))
            {
                RenderJson(new AJAXResult(new ArgumentException("Неправильный идентификатор фильтра.")));
                return;
            }
            using (TDataContext dc = new TDataContext())
            {
                try
                {
                    dc.Database.GetDbConnection().Open();
                    DbCommand cmd = dc.Database.GetDbConnection().CreateCommand();
                    // A user may delete their own filters; common filters are deleted only when
                    // the principal has the editfilters role.
                    cmd.CommandText = @"DELETE FROM ""Filter"" WHERE ""Id"" = @Id AND ""Page"" = @Page AND (""UserId"" = @UserId OR (""UserId"" IS NULL AND @CanEdit = 1))";
                    cmd.Parameters.AddWithValue("@Id", fid);
                    cmd.Parameters.AddWithValue("@Page", Name);
                    // Without a signed-in user the id 0 is used, so only rows stored with UserId
                    // 0, or common rows for an editfilters principal, can match.
                    cmd.Parameters.AddWithValue("@UserId", Identity == null ? 0 : Identity.Id);
                    cmd.Parameters.AddWithValue("@CanEdit", Principal.IsInRole("editfilters") ? 1 : 0);
                    cmd.ExecuteNonQuery();
                    AJAXResult res = new AJAXResult(true) { Id = id };
                    RenderJson(res);
                }
                catch (SqlException ex)
                {
                    RenderJson(new AJAXResult(ex));
                }
                finally
                {
                    if(dc.Database.GetDbConnection().State != ConnectionState.Closed) dc.Database.GetDbConnection().Close();
                }
            }
        }
    }
}

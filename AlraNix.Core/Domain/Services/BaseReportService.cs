/*
 * Builds report tables for one entity type. A subclass supplies the base query, and Table passes
 * it through filtering, ordering, optional paging and conversion, then writes each row as
 * formatted cells into a DataTable. The column list, ordering, widths and paging come from a
 * per-type XML configurator merged with a saved or client state collection. Init or GetViewModel
 * must run before Table, because InitDataTable builds the DataTable columns that FillDataTable
 * later fills by position. The shared _isExcel flag turns off paging, HTML line-break substitution
 * and per-cell progress events, and ExcelByAgent chains the whole sequence for a saved filter into
 * an exported stream.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using AlraNix.Common;
using AlraNix.Common.Domain;
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Common.State;
using AlraNix.Common.Table;
using AlraNix.Domain.Models;
using AlraNix.Domain.Security;
using AlraNix.Domain.ViewModels;
using AlraNix.Domain.ViewModels.Table;
using AlraNix.Helpers;
using AlraNix.Security;
using DataColumn = System.Data.DataColumn;
using Task = System.Threading.Tasks.Task;

namespace AlraNix.Domain.Services
{
    /// <summary>
    /// TReportParam needs a parameterless constructor because GetViewModel creates Param with new()
    /// and then fills it from the table state.
    /// </summary>
    public abstract class BaseReportService<TEntity, TReportParam> : IReportService<TEntity, TReportParam>
        where TEntity : class, IEntity, new()
        where TReportParam : ReportParam, new()
    {
        public virtual string ExcelFileName { get { return "report.xls"; } }
        /// <summary>
        /// Set by Table and GetViewModel and read by FillDataTable and InitDataTable, so it always
        /// reflects the most recent of those calls on this instance.
        /// </summary>
        protected bool _isExcel = false;
        protected readonly TableDataService _tableDataService;
        protected readonly IExcelService _excelService;
        /// <summary>
        /// Filtered and ordered query captured by Table before Skip/Take, so subclasses can still
        /// reach every matching row after paging.
        /// </summary>
        protected IQueryable<TEntity> _queryBeforePaginate;
        public BaseReportService(IExcelService excelService)
        {
            // Source of the default row formatter, used whenever FormatRow is left null.
            _tableDataService = new TableDataService();
            _excelService = excelService;
        }

        /// <summary>
        /// Subclasses return the unfiltered report query here; the principal is passed so the rows
        /// can depend on the caller.
        /// </summary>
        protected abstract IQueryable<TEntity> GetQuery(AlraNixDataContext dc,
            ReportViewModel<TReportParam> vm,
            IAlraNixPrincipal principal);

        protected virtual IQueryable<TEntity> Filter(AlraNixDataContext dc,
            ReportViewModel<TReportParam> vm,
            IQueryable<TEntity> query)
        {
            // Only a Filter of this entity type is applied; a null filter or one of another type
            // leaves the query unchanged.
            var fil = vm.TableData.Filter as Filter<TEntity>;
            if (fil != null) { query = fil.ApplyFilter(query); }

            return query;
        }

        /// <summary>
        /// Runs the steps in a fixed order: base query, filter, order, paging (screen only),
        /// conversion to the result type, result ordering, result paging, then DataTable filling.
        /// Any exception from conversion onward is stored in vm.Exception and reported through
        /// ProgressEvent with Success false, so the caller always gets vm.TableData back.
        /// </summary>
        public virtual async Task<TableData> Table(AlraNixDataContext dc,
            ReportViewModel<TReportParam> vm,
            IAlraNixPrincipal principal,
            bool isExcel = false)
        {
            _isExcel = isExcel;

            var tableState = vm.TableData.TableState;

            var query = GetQuery(dc, vm, principal);
            query = Filter(dc, vm, query);
            query = Order(query, tableState);

            _queryBeforePaginate = query;

            // Excel exports take every row, so Count, PageCount and Page are left untouched in
            // that mode.
            if (!isExcel)
                query = Paginate(vm.TableData, query);

            try
            {
                // Conversion may project to another element type, which is why the later steps
                // work on the non-generic IQueryable.
                var rq = await ConvertQueryToResult(dc, vm, query, principal);
                rq = OrderAfterConvertToResult(rq, tableState);

                if (!isExcel)
                    rq = AfterResultPaginate(vm.TableData, rq);

                await FillDataTable(dc, vm, principal, rq);
            }
            catch (Exception ex)
            {
                vm.Exception = ex;

                var msg = ex.Message;
                var eXx = ex;
                await OnProgressing(null, null, null, false, false, false, msg, null, eXx);
            }
            finally
            {
                vm.IsSuccess = true;
            }

            return vm.TableData;
        }

        /// <summary>
        /// Counts the full query first, which executes it once, then derives the page count, clamps
        /// the page and applies Skip/Take. Example: Count 120 and PageSize 50 give PageCount
        /// Ceiling(2.4) = 3; Page 3 skips 100 rows and takes the last 20.
        /// </summary>
        protected virtual IQueryable<TEntity> Paginate(IPagination tableData, IQueryable<TEntity> query)
        {
            if (query == null)
                throw new ArgumentNullException("query");

            tableData.Count = query.Count();

            // When Count does not exceed PageSize, PageCount keeps whatever value TableData
            // already held.
            if (tableData.Count > tableData.PageSize)
                tableData.PageCount = (int)(Math.Ceiling(tableData.Count / (double)tableData.PageSize));

            // An out-of-range or non-positive page falls back to page 1 instead of producing an
            // empty page; for example, Page 7 with PageCount 3 becomes 1.
            if (tableData.Page > tableData.PageCount || tableData.Page <= 0)
                tableData.Page = 1;

            // A page size of zero or less returns the whole query without Skip/Take.
            if (tableData.PageSize > 0)
            {
                query = query.Skip((tableData.Page - 1) * tableData.PageSize)
                    .Take(tableData.PageSize);
            }

            return query;
        }

        /// <summary>
        /// Hook for paging after conversion; Table calls it only outside Excel mode, and the
        /// default returns the results unchanged.
        /// </summary>
        protected virtual IQueryable AfterResultPaginate(TableData tableData, IQueryable query)
        {
            return query;
        }

        /// <summary>
        /// The default keeps the entity query as is; overrides can project it to any element type,
        /// and FillDataTable reflects over whatever type comes back.
        /// </summary>
        public virtual Task<IQueryable> ConvertQueryToResult(AlraNixDataContext dc,
            ReportViewModel<TReportParam> vm, IQueryable<TEntity> query,
            IAlraNixPrincipal principal)
        {
            return Task.FromResult(query as IQueryable);
        }

        /// <summary>
        /// Sorts with the dynamic-LINQ string OrderBy, but only when every comma-separated part of
        /// tb_orderby passes IsPlainOrderField; otherwise the query is returned unsorted. Example:
        /// "Name desc, Customer.City" is applied, while "Len(Name)" fails the check and leaves the
        /// query unordered.
        /// </summary>
        protected virtual IQueryable<TEntity> Order(IQueryable<TEntity> query, TableState tableState)
        {
            if (string.IsNullOrEmpty(tableState.State["tb_orderby"])
                || !tableState.State["tb_orderby"].Split(',').All(IsPlainOrderField))
                return query;

            var orderQuery = query.OrderBy(tableState.State["tb_orderby"]);

            return orderQuery;
        }

        /// <summary>
        /// Accepts an identifier or dotted property path, optionally followed by ASC, DESC,
        /// ASCENDING or DESCENDING, ignoring case and surrounding spaces. An empty part from a
        /// trailing comma fails, so "Name," disables ordering entirely.
        /// </summary>
        private static bool IsPlainOrderField(string field)
        {
            return Regex.IsMatch(field,
                @"^\s*[A-Za-z_][A-Za-z0-9_]*(\.[A-Za-z_][A-Za-z0-9_]*)*(\s+(ASC|DESC|ASCENDING|DESCENDING))?\s*$",
                RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Hook for sorting the converted results; the default keeps the order produced by Order.
        /// </summary>
        protected virtual IQueryable OrderAfterConvertToResult(IQueryable query, TableState tableState)
        {
            return query;
        }

        /// <summary>
        /// Called after each row is added to the DataTable, with the source object and its DataRow;
        /// the base version does nothing.
        /// </summary>
        protected virtual async Task RowAdded(AlraNixDataContext dc,
            ReportViewModel<TReportParam> vm,
            IAlraNixPrincipal principal,
            Object o,
            DataRow dr)
        {
            //Override
        }

        /// <summary>
        /// Optional replacement for the row formatter; it returns a key-to-format collection per
        /// row, and the order of its keys decides which DataTable column each value lands in.
        /// </summary>
        protected Func<Object, TableState, bool, NameValueCollection> FormatRow;

        /// <summary>
        /// Reuses vm.TableData.Data, whose columns InitDataTable normally created, or starts an
        /// empty table if it is missing. Each element is formatted, each format is resolved against
        /// the element's properties by LINQHelper.ParseFormat, and the values go into consecutive
        /// cells by index. The formatter's key order must therefore match the DataTable column
        /// order; a key beyond the last column makes the row indexer throw, which is caught below
        /// and stored in vm.Exception.
        /// </summary>
        protected virtual async Task FillDataTable(AlraNixDataContext dc,
            ReportViewModel<TReportParam> vm,
            IAlraNixPrincipal principal,
            IQueryable query)
        {
            var formatRow = FormatRow;
            if (formatRow == null)
                formatRow = _tableDataService.FormatRow;

            var tableState = vm.TableData.TableState;

            var dt = vm.TableData.Data ?? new DataTable();
            vm.TableData.Data = dt;

            var visibleColumns = tableState.VisibleColumns;
            var systemColumns = tableState.SystemColumns;
            var primaryKey = tableState.PrimaryKey;

            try
            {
                if (query!=null)
                {
                    // Properties are read once from the element type of the converted query and
                    // reused for every row.
                    PropertyInfo[] properties = query.ElementType.GetProperties();

                    foreach (var o in query)
                    {
                        var dr = dt.NewRow();
                        var keyValuePairs = formatRow(o, tableState, _isExcel);

                        var i = 0;
                        foreach (var key in from object key in keyValuePairs.Keys select (string)key)
                        {
                            var format = keyValuePairs[key];

                            // The column lookup checks visible columns before system columns and
                            // is used only to read IsReplaceHtml.
                            var column = visibleColumns.FirstOrDefault(p => p.Id == key) ??
                                         systemColumns.FirstOrDefault(p => p.Id == key);

                            var val = LINQHelper.ParseFormat(format, o, properties);

                            // For screen output, newlines become <br/> and &nbsp; entities are
                            // removed; Excel output keeps the raw text.
                            if (column != null && column.IsReplaceHtml && !_isExcel)
                                val = val.Replace("\n", "<br/>").Replace("&nbsp;", "");

                            // Cells hold ElvetixTableColumnData, matching the column type that
                            // InitDataTable declares.
                            dr[i] = new ElvetixTableColumnData() { Value = val };

                            i++;
                            if (!_isExcel)
                            {
                                // The row is not added yet, so Rows.Count + 1 is its 1-based
                                // number, and i has already been incremented, so columns are also
                                // 1-based; for example, the second cell of the third row reports
                                // (3, 2).
                                await OnProgressing(dt.Rows.Count + 1, i, val);
                            }
                        }

                        dt.Rows.Add(dr);

                        await RowAdded(dc, vm, principal, o, dr);
                    }
                }

                // Signals completion with Success true, even when the query was null and no rows
                // were written.
                await OnProgressing(null, null, null, true, _isExcel);
            }
            catch (Exception ex)
            {
                vm.Exception = ex;

                var msg = ex.Message;
                var eXx = ex;
                await OnProgressing(null, null, null, false, false, false, msg, null, eXx);
            }
        }

        /// <summary>
        /// Arguments arrive in OnProgressing order: row, column, value, success, Excel mode, group
        /// flag, message, data, exception. When it is null, no progress is reported.
        /// </summary>
        public Func<int?, int?, object, bool, bool, bool, string, object, Exception, Task> ProgressEvent { get; set; }

        protected async Task OnProgressing(int? RowPos = null, int? ColPos = null, object Value = null, bool Success = false,
            bool IsExcel = false, bool IsGroup = false,
            string Message = null, object Data = null, Exception exception = null)
        {
            if (ProgressEvent != null)
                await ProgressEvent(RowPos, ColPos, Value, Success, IsExcel, IsGroup, Message, Data, exception);
        }

        /// <summary>
        /// Exports whatever Table already put into vm.TableData.Data, using the visible columns and
        /// Total. Table must run first, and it must run in Excel mode if the export should contain
        /// every row rather than one page.
        /// </summary>
        public virtual async Task<MemoryStream> Excel(AlraNixDataContext dc,
            ReportViewModel<TReportParam> vm, IAlraNixPrincipal principal)
        {
            var identity = (IAlraNixIdentity)principal.Identity;

            var fileStream = _excelService.ExportTable(vm.TableData.Data,
                vm.TableData.TableState.VisibleColumns,
                vm.TableData.Total);

            return fileStream;
        }

        /// <summary>
        /// The base version returns an empty Filter; overrides add the conditions, and render and
        /// principal are passed for their use.
        /// </summary>
        public virtual Filter<TEntity> CreateFilterConditions(AlraNixDataContext dc,
            bool render, IAlraNixPrincipal principal)
        {
            var identity = principal.Identity as IAlraNixIdentity;
            var timeZoneInfo = identity.GetTimeZoneInfo();

            var filter = new Filter<TEntity>();

            return filter;
        }

        protected virtual void CustomInit(TableState tableState)
        {
            //Override
        }

        protected virtual void AddCustomColumns(AlraNixDataContext dc, TableState tableState)
        {
            //Override
        }

        /// <summary>
        /// Prepares the columns from state, builds the filter from the state values, and copies the
        /// name and public flag from the saved filter when StateId is set. Without a saved filter,
        /// the name is empty and IsCommon is false.
        /// </summary>
        public virtual async Task<Filter<TEntity>> GetInitFilter(AlraNixDataContext dc,
            TableState tableState, IAlraNixPrincipal principal, bool isEmpty = false)
        {
            var identity = (IAlraNixIdentity)principal.Identity;

            AddCustomColumns(dc, tableState);
            InitColumns(tableState.Columns, tableState.State);

            var filter = CreateFilterConditions(dc, true, principal);
            filter.Init(tableState.State);

            var filt = tableState.StateId == null ? null : await dc.Filter.FirstOrDefaultAsync(s => s.Id == tableState.StateId);

            filter.Name = filt?.Name ?? String.Empty;
            filter.IsCommon = filt?.IsPublic ?? false;

            return filter;
        }

        /// <summary>
        /// Creates the view model only when vm is null. It then applies custom columns and state to
        /// the column list, runs CustomInit, and builds the empty DataTable schema.
        /// AddCustomColumns also runs in GetInitFilter, so an override is invoked once for each of
        /// these calls on the same state.
        /// </summary>
        public async Task<ReportViewModel<TReportParam>> Init(AlraNixDataContext dc,
            TableState tableState, ReportViewModel<TReportParam> vm,
            IAlraNixPrincipal principal, bool isExcel = false)
        {
            vm = vm ?? GetViewModel(dc, tableState, null, principal, isExcel);

            AddCustomColumns(dc, tableState);
            InitColumns(tableState.Columns, tableState.State);

            CustomInit(tableState);

            InitDataTable(dc, vm, tableState, principal);

            return vm;
        }

        /// <summary>
        /// Copies paging from tableState into a new TableData, creates Param and the filter and
        /// initializes both from the same state collection, and attaches the saved-state list,
        /// which may be null.
        /// </summary>
        public virtual ReportViewModel<TReportParam> GetViewModel(AlraNixDataContext dc,
            TableState tableState, IEnumerable<SavedState> savedStates, IAlraNixPrincipal principal,
            bool isExcel = false)
        {
            _isExcel = isExcel;
            var tableData = new TableData
            {
                TableState = tableState,
                PageSize = tableState.PageSize,
                Page = tableState.Page,
                Data = new DataTable()
            };

            var vm = new ReportViewModel<TReportParam>
            {
                Param = new TReportParam(),
                TableData = tableData
            };

            vm.Param.Init(tableState.State);

            //state
            vm.SavedStateModel = new SavedStateViewModel { SavedStates = savedStates, TableState = tableState };

            var filter = CreateFilterConditions(dc, true, principal);
            tableData.Filter = filter;
            filter.Init(tableState.State);

            return vm;
        }

        /// <summary>
        /// Columns are created in a fixed order: visible columns, then system columns, both typed
        /// ElvetixTableColumnData. Next comes the primary key as a plain string column, only when
        /// it is not already visible, and then RowClass when HasRowClass is set. FillDataTable
        /// writes cells by position into this layout. When a query is passed, rows are filled the
        /// same way as in FillDataTable but without progress events or RowAdded. Init passes no
        /// query, so the table starts empty.
        /// </summary>
        protected virtual void InitDataTable(AlraNixDataContext dc,
            ReportViewModel<TReportParam> vm, TableState tableState,
            IAlraNixPrincipal principal, IQueryable query = null)
        {
            var formatRow = FormatRow;
            if (formatRow == null)
                formatRow = _tableDataService.FormatRow;

            var dt = new DataTable();

            var visibleColumns = tableState.VisibleColumns;
            var systemColumns = tableState.SystemColumns;
            var primaryKey = tableState.PrimaryKey;

            var tColumn = typeof(ElvetixTableColumnData);
            foreach (var column in visibleColumns)
            {
                dt.Columns.Add(column.Id, tColumn);
                
            }
            foreach (var column in systemColumns)
            {
                dt.Columns.Add(column.Id, tColumn);
            }

            if (!string.IsNullOrEmpty(primaryKey))
            {
                if (visibleColumns.All(vc => vc.Id != primaryKey))
                    dt.Columns.Add(primaryKey);
            }

            if (tableState.HasRowClass)
                dt.Columns.Add("RowClass");

            if (query != null)
            {
                PropertyInfo[] properties = query.ElementType.GetProperties();
                foreach (var o in query)
                {
                    var dr = dt.NewRow();
                    var keyValuePairs = formatRow(o, tableState, _isExcel);

                    var i = 0;
                    foreach (var key in from object key in keyValuePairs.Keys
                             select (string)key)
                    {
                        var format = keyValuePairs[key];
                        var column = visibleColumns.FirstOrDefault(p => p.Id == key) ??
                                            systemColumns.FirstOrDefault(p => p.Id == key);
                        var val = LINQHelper.ParseFormat(format, o, properties);

                        if (column != null && column.IsReplaceHtml && !_isExcel)
                            val = val.Replace("\n", "<br/>").Replace("&nbsp;", "");

                        dr[i] = new ElvetixTableColumnData() { Value = val };
                        i++;
                    }

                    dt.Rows.Add(dr);
                }
            }
            vm.TableData.Data = dt;
        }

        /// <summary>
        /// Derives the configurator name from the runtime class name by lower-casing it and cutting
        /// off seven characters, so "OrdersReportService" becomes "ordersreport". The class name is
        /// therefore expected to end with Service; a name shorter than seven characters makes
        /// Substring throw. Saved state and paging are applied after the XML defaults.
        /// </summary>
        protected async Task<TableState> GetTableStateByStateId(AlraNixDataContext dc, IAlraNixIdentity identity, int stateId)
        {
            var typeName = GetType().Name.ToLower();
            var assistantTable = typeName.Substring(0, typeName.Length - "service".Length);
            var tableState = GetConfiguredTableState(assistantTable,
                "list", null);
            await InitTableState(dc, tableState, identity.Id, identity.RoleId, stateId);

            // When an "Id" column exists, it becomes the only fixed column.
            if (tableState.Columns.Any(c => c.Id == "Id"))
            {
                tableState.FixedColumns = tableState.Columns.Where(c => c.Id== "Id").ToArray();
            }

            InitPaging(tableState);
            return tableState;
        }

        /// <summary>
        /// Runs the report without a request: the principal comes from the rule's user and
        /// permissions, the state comes from the rule's saved filter, and GetViewModel, Init and
        /// Table all run in Excel mode, so every matching row is exported.
        /// </summary>
        public async Task<MemoryStream> ExcelByAgent(AlraNixDataContext dc, FilterNotificationRule rule)
        {
            var user = rule.User;
            var principal = new AlraNixPrincipal(new AlraNixIdentity(user, dc), user.GetPermissions(dc));
            var identity = principal.Identity as IAlraNixIdentity;

            var tableState = await GetTableStateByStateId(dc, identity, rule.FilterId);
              
            var vm = GetViewModel(dc, tableState, null, principal, true);
            vm = await Init(dc, tableState, vm, principal, true);
            await Table(dc, vm, principal, true);

            return await Excel(dc, vm, principal);
        }

        #region private

        /// <summary>
        /// Applies the state collection to the configured columns: tb_columns sets visibility and
        /// order, tb_widthcolumns sets widths, and tb_orderby sets the sort markers.
        /// </summary>
        private void InitColumns(IList<Column> columns, NameValueCollection state)
        {
            //инициализация столбцов
            if (columns.Count == 0)
                return;

            if (!string.IsNullOrEmpty(state["tb_columns"]))
            {
                // With an explicit column list, Filter-type columns are hidden unless the list
                // shows them again.
                foreach (var column in columns.Where(x => x.Type == ColumnType.Filter))
                {
                    column.Visible = false;
                }

                // Allow columns missing from the client list are prepended. Reverse combined with
                // Insert(0) keeps their configured order: missing A and B are reversed to B, A,
                // then inserted to give A, B, followed by the client's columns.
                var allowColumns = columns.Where(c => c.Type == ColumnType.Allow).Select(c => c.Id.ToLower())
                    .Reverse();

                var fromClient = state["tb_columns"].ToLower().Split(',').Select(x => x.Trim()).ToList();
                foreach (var allow in allowColumns.Where(allow => !fromClient.Contains(allow)))//если вдруг в настройках столбец есть, а в конфиге нет.
                {
                    fromClient.Insert(0, allow);
                }

                var order = 1;
                foreach (var vc in fromClient)
                {
                    var id = vc;
                    // Ids are compared in lower case after "%22" is turned into a quote and "%20"
                    // into a comma. Listed non-system columns are numbered 1, 2, 3 in list order,
                    // while system columns are never reordered.
                    var column = columns.FirstOrDefault(c => c.Id.ToLower() == id.Replace("%22", "\"").Replace("%20", ","));

                    if (column != null && !column.IsSystem)
                    {
                        column.Order = order++;
                        column.Visible = true;
                    }
                }
            }

            if (!string.IsNullOrWhiteSpace(state["tb_widthcolumns"]))
            {
                // Entries must have the form id=width; an entry without "=" or with a non-integer
                // width throws. Repeated identical entries are handled once.
                var columnsWidth = state["tb_widthcolumns"].ToLower().Split(',').Select(x => x.Trim());

                foreach (var cw in columnsWidth.Distinct())
                {
                    var cws = cw.Split('=');
                    var id = cws[0];
                    var column = columns.FirstOrDefault(c => c.Id.ToLower() == id.Replace("%22", "\"").Replace("%20", ","));
                    if (column != null)
                    {
                        column.PixelWidth = Convert.ToInt32(cws[1]);
                    }
                }
            }

            if (!string.IsNullOrEmpty(state["tb_orderby"]))
            {
                // Upper-cases the value, treats any field ending in DESC as descending, and strips
                // a trailing " DESC" or " ASC" before matching SortAlias. Example: "name
                // desc,date" marks NAME as sort 1 descending and DATE as sort 2 ascending.
                var orderFields = state["tb_orderby"].ToUpperInvariant().Split(',');
                var sortOrder = 1;
                foreach (var orderField in orderFields)
                {
                    if (String.IsNullOrEmpty(orderField))
                        continue;

                    var desc = orderField.EndsWith("DESC");
                    var columnName = orderField;
                    if (orderField.EndsWith(" DESC"))
                        columnName = orderField.Substring(0, orderField.Length - 5);
                    if (orderField.EndsWith(" ASC"))
                        columnName = orderField.Substring(0, orderField.Length - 4);

                    var column = columns.FirstOrDefault(c => c.SortAlias != null && c.SortAlias.ToUpperInvariant() == columnName);
                    if (column != null)
                    {
                        column.SortOrder = sortOrder++;
                        column.SortDirection = desc ? SortDirection.Descending : SortDirection.Ascending;
                    }
                }
            }
        }

        /// <summary>
        /// A missing file yields an empty XmlDocument, so the table state falls back to defaults
        /// with no columns.
        /// </summary>
        private System.Xml.XmlDocument GetTableConfigurator(string controllerName)
        {
            var configurator = new System.Xml.XmlDocument();
            var controllerPath = string.Format("/wwwroot/xml/{0}.xml", controllerName);
            var path = (AppServicesHelper.HostingEnvironment?.ContentRootPath
                        ?? ConfigurationHelper.ApplicationVirtualPath ?? "") + controllerPath;
            if (System.IO.File.Exists(path))
                configurator.Load(path);

            return configurator;
        }

        /// <summary>
        /// Prefers the table element whose action attribute matches and otherwise takes the first
        /// table element. The presence of disable-excel turns Excel off, and save-filter must equal
        /// "true" ignoring case. Columns are added in document order, and each default-state add
        /// element sets one State key.
        /// </summary>
        private TableState GetConfiguredTableState(string controllerName, string actionName, string[] filterIndependentKeys = null)
        {
            var res = new TableState(controllerName, actionName)
            {
                FilterIndependentKeys = filterIndependentKeys ?? new string[0]
            };

            var configurator = GetTableConfigurator(controllerName);

            var tableNode = configurator.SelectSingleNode("/configurator/table[@action='" + actionName + "']") as System.Xml.XmlElement
                            ?? configurator.SelectSingleNode("/configurator/table") as System.Xml.XmlElement;
            if (tableNode != null)
            {
                res.PrimaryKey = tableNode.GetAttribute("primary-key");
                res.HasExcel = !tableNode.HasAttribute("disable-excel");
                res.HasRowClass = tableNode.HasAttribute("has-row-class");
                res.SaveFilter = !string.IsNullOrEmpty(tableNode.GetAttribute("save-filter")) && tableNode.GetAttribute("save-filter").ToUpperInvariant() == "TRUE";

                var columnNodes = tableNode.SelectNodes("column");
                if (columnNodes != null)
                    foreach (System.Xml.XmlElement columnNode in columnNodes)
                    {
                        var tableColumn = new Column();
                        tableColumn.InitFromXml(columnNode);
                        res.Columns.Add(tableColumn);
                    }
            }

            var stateNode = configurator.SelectSingleNode("/configurator/table[@action='" + actionName + "']/default-state")
                     ?? configurator.SelectSingleNode("/configurator/table/default-state");

            if (stateNode != null)
            {
                var addNodes = stateNode.SelectNodes("add");
                if (addNodes != null)
                    foreach (System.Xml.XmlElement addNode in addNodes)
                    {
                        res.State[addNode.GetAttribute("key")] = addNode.InnerText;
                    }
            }

            return res;
        }

        /// <summary>
        /// For a stateId of zero or less, or an id with no saved filter, the configured defaults
        /// are kept. Otherwise the deserialized state replaces State, falling back to the default
        /// collection when deserialization returns null, and tb_stateid and IsCommonFilter are
        /// written into it.
        /// </summary>
        private async Task InitTableState(AlraNixDataContext dc, TableState tableState, int userId, int roleId, int stateId)
        {
            tableState.SaveFilterParams = new SaveStateFilterView();
            var defState = tableState.State;

            var s_key = $"{tableState.ControllerName}{tableState.ActionName}";

            if (stateId > 0)
            {
                var filter = await dc.Filter.Where(s => s.Id == stateId).Select(s => new { serializeFilter = s.SerializeFilter, isCommon = s.IsPublic }).SingleOrDefaultAsync();
                if (filter != null)
                {
                    var state = StateHelper.DeserializeState(filter.serializeFilter) ?? defState;
                    state["tb_stateid"] = stateId.ToString();
                    state["IsCommonFilter"] = filter.isCommon.ToString();
                    tableState.State = state;
                    tableState.StateId = stateId;
                }
            }
        }

        /// <summary>
        /// Defaults are page 1, size 50 and count 0. Because int.TryParse writes 0 on failure, a
        /// non-numeric tb_pagesize gives 0 rather than 50, and Paginate then returns every row.
        /// </summary>
        private void InitPaging(TableState tableState)
        {
            var state = tableState.State;

            var page = 1;
            var pageSize = 50;
            var count = 0;

            if (!string.IsNullOrEmpty(state["tb_page"]))
                int.TryParse(state["tb_page"], out page);
            if (!string.IsNullOrEmpty(state["tb_pagesize"]))
                int.TryParse(state["tb_pagesize"], out pageSize);
            if (!string.IsNullOrEmpty(state["count"]))
                int.TryParse(state["count"], out count);

            tableState.Page = page;
            tableState.PageSize = pageSize;
            tableState.Count = count;
        }
        #endregion
    }
}

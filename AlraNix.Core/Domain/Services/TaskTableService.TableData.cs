/*
 * Builds one page of the task table for a service, or every row when exporting to Excel. Each
 * task-type field becomes an extra column, and fields sharing a name are merged, before the saved
 * column state is applied. The task query is narrowed by the saved filter, an optional service
 * subtree and the report or per-user rules, then paged, converted and written into a DataTable.
 * Pager-window fields and totals are derived afterwards, with a whole-query total when a
 * single-page result was asked for past page one. GetServiceId resolves a requested or default
 * service and checks the user's membership.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using AlraNix.Common.Exceptions;
using AlraNix.Common.Table;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using AlraNix.Domain.ViewModels.Table;
using AlraNix.Security;
using Microsoft.EntityFrameworkCore;
using Task = AlraNix.Domain.Models.Task;

namespace AlraNix.Domain.Services
{
    public partial class TaskTableService : ITaskTableService
    {
        /// <summary>
        /// Adds a column for each task-type field, grouping fields across task types by their
        /// trimmed name with the first letter upper-cased. A name shared by two or more fields, or
        /// whose merged id lstMerged already holds, becomes one merged column, and every source
        /// column of that name gets the merged id as its Id. lstMerged entries must be lower-case,
        /// since the check lowers the name before comparing.
        /// </summary>
        private void AddCustomColumns(IList<Column> columns, List<string> lstMerged,
            IEnumerable<TaskTypeView> taskTypes, bool excel = false)
        {
            // Source columns grouped by trimmed task-type name; used only for the Id rewrite at
            // the end.
            Dictionary<string, List<TaskCustomColumn>> lstRt = new Dictionary<string, List<TaskCustomColumn>>();
            Func<string, bool> chekMerged = a => lstMerged
                .Any((s) => s == $"_merged_column['{a.Trim().ToLower()}']");
            // Source columns keyed by field name with the first letter upper-cased, so "cost" in
            // one task type and "Cost" in another share the key "Cost".
            Dictionary<string, List<TaskCustomColumn>> dct = new Dictionary<string, List<TaskCustomColumn>>();
            string taskTypeTitle;
            foreach (var ttype in taskTypes)
            {
                foreach (var f in ttype.TaskTypeFields)
                {
                    var col = GenerateTaskTypeColumn(f, ttype.Name, ttype.Id, excel);
                    var firstLetter = f.Name.Trim().FirstOrDefault();
                    taskTypeTitle = firstLetter.ToString().ToUpper() + (f.Name.Length > 0 ? f.Name.Trim().Substring(1) : "");


                    if (dct.ContainsKey(taskTypeTitle))
                    {
                        dct[taskTypeTitle].Add(col);
                    }
                    else
                    {
                        dct.Add(taskTypeTitle, new List<TaskCustomColumn> { col });
                    }

                    var group = ttype.Name.Trim();
                    if (lstRt.ContainsKey(group))
                    {
                        lstRt[group].Add(col);
                    }
                    else
                    {
                        lstRt.Add(group, new List<TaskCustomColumn> { col });
                    }
                }
            }

            // Example: types Bug and Feature both have a field "cost"; key "Cost" holds two
            // columns, so one column with id _merged_column['Cost'] and SortAlias mergedfieldCost
            // is added instead of both.
            foreach (var column in dct)
            {
                var cols = column.Value;
                if (cols.Count > 1 || chekMerged(column.Key))
                {
                    // The merged column gets an Excel data type only when all its source fields
                    // agree; mixed types leave it unset.
                    var typeData = cols.Select(s => s.ExcelDataType).Distinct().ToList();
                    // Take(1) makes this body run once, copying CSS class, group and field type
                    // from the first source column.
                    foreach (var t in cols.Take(1))
                    {
                        // One merged column stands for all the source fields of that name.
                        var merged = new TaskCustomColumn(string.Format("_merged_column['{0}']", column.Key), column.Key,
                            5, 0)
                        {
                            SortAlias = string.Format("mergedfield{0}", column.Key.Replace(" ", string.Empty)),
                            CssClass = t.CssClass,
                            GroupName = t.GroupName,
                            MergedFields = cols.GroupBy(x => x.TaskTypeId).ToDictionary(x => x.Key,
                                x => x.ToDictionary(c => c.TaskTypeFieldId, c => c.FieldType)),
                            FieldType = t.FieldType,
                            Type = ColumnType.Filter
                        };
                        columns.Add(merged);
                        if (typeData.Count == 1)
                        {
                            merged.ExcelDataType = typeData[0];
                        }
                    }
                }
                else
                {
                    // A lone field keeps its own column object, so the Id trim in the loop below
                    // also changes the added column.
                    columns.Add(cols[0]);
                }
            }

            // Rebuilds each source column's key from its Title the same way the key was built from
            // the field name; merged groups get the merged id, the rest their own id trimmed.
            foreach (var listRtCol in lstRt)
            {
                foreach (var l in listRtCol.Value)
                {
                    var groupFirstLetter = l.Title.Trim().FirstOrDefault();
                    string oldTitle =
                        groupFirstLetter.ToString(System.Globalization.CultureInfo.InvariantCulture).ToUpper() +
                        (l.Title.Length > 0 ? l.Title.Trim().Substring(1) : "");
                    l.Id = dct[oldTitle].Count() > 1 || chekMerged(oldTitle)
                        ? string.Format("_merged_column['{0}']", oldTitle)
                        : l.Id.Trim();
                }
            }
        }

        /// <summary>
        /// Builds the column for one field with id "field" plus the field id, so field 12 gives
        /// "field12", tied to its task type. Format hints are set only for Excel export: text
        /// fields get CSS class "text", date, numeric and bool fields get an Excel data type, and
        /// other field types get neither.
        /// </summary>
        private TaskCustomColumn GenerateTaskTypeColumn(TaskTypeFieldView field, string groupName, int taskTypeId,
            bool excel)
        {
            var column = new TaskCustomColumn($"field{field.Id}", field.Name,
                5, taskTypeId)
            {
                GroupName = groupName,
                TaskTypeFieldId = field.Id,
                FieldType = field.FieldType,
                // Shown until the Columns form chooses others, as the filter columns of task.xml.
                Type = ColumnType.Filter
            };
            if (excel)
            {
                switch (field.FieldType)
                {
                    case FieldType.Text:
                        column.CssClass = "text";
                        break;
                    case FieldType.Date:
                        column.ExcelDataType = "DATETIME";
                        break;
                    case FieldType.Numeric:
                        column.ExcelDataType = "NUMERIC";
                        break;
                    case FieldType.Bool:
                        column.ExcelDataType = "BOOLEAN";
                        break;
                }
            }

            return column;
        }

        /// <summary>
        /// Order matters: custom columns must exist before InitColumns applies the saved state, the
        /// filter is initialised from the state before it is applied, and the query is copied
        /// before Paginate so a whole-query total can be taken later.
        /// </summary>
        public async Task<TaskTableData> GetTaskTableDataAsync(AlraNixDataContext dc,
            TableState tableState, string userTimeZoneId, Service service, Role role, string[] permissions,
            IAlraNixPrincipal principal, bool excel = false)
        {
            // The page size kept in the result is capped at 200.
            var result = new TaskTableData
            {
                PageSize = tableState.PageSize > 200 ? 200 : tableState.PageSize,
                Page = tableState.Page,
                SearchString = tableState.SearchString,
                TableState = tableState,
                // Without a count handed back by the page, Paginate counts the tasks the filter finds.
                TotalCount = tableState.TotalCount || tableState.Count == 0,
                Count = tableState.Count
            };
            var identity = (IAlraNixIdentity)principal.Identity;
            var currUser = await dc.Users.FirstOrDefaultAsync(u => u.Id == identity.Id);

            // A setting of zero or less falls back to TAKE_CHOSEN_SERVICE.
            int taskIssuanceOfSearch = _settingsService.GetFromDatabase<int>("TaskIssuanceOfSearch");
            taskIssuanceOfSearch = taskIssuanceOfSearch > 0 ? taskIssuanceOfSearch : TAKE_CHOSEN_SERVICE;
            var serviceId = service.Id;

            var taskTypes = GetTaskTypes(dc, serviceId);

            // Merged ids the user already chose in tb_columns, lower-cased, so AddCustomColumns
            // keeps them merged even when only one task type has the field.
            var customColumns = (tableState.State["tb_columns"] ?? "").ToLower().Split(',')
                .Where(s => s.Contains("_merged_column")).Select(x => x.Trim()).ToList();

            AddCustomColumns(tableState.Columns, customColumns, taskTypes, excel);

            // A hidden system column JsonData is appended after the custom columns.
            tableState.Columns.Add(new Column { Id = "JsonData", IsSystem = true });
            _tableStateService.InitColumns(tableState.Columns, tableState.State);

            var orderby = tableState.State["tb_orderby"] ?? "";
            var tree = tableState.State["tb_mode"] == "tree";

            var filter = _taskListService.GetTaskFilter(dc, service, taskTypes, principal, false);
            filter.Init(tableState.State);

            IQueryable<Task> query = dc.Tasks.AsQueryable();
            query = filter.ApplyFilter(query);

            // A positive tb_rootserviceid keeps tasks of services whose Path starts with the
            // root's Path, that is the root and every service beneath it.
            if (int.TryParse(tableState.State["tb_rootserviceid"], out var rootserviceid) && rootserviceid > 0)
            {
                string rootServicePath = await dc.Services.Where(s => s.Id == rootserviceid).Select(s => s.Path)
                    .FirstOrDefaultAsync();
                List<int> paths = await dc.Services.Where(s => s.Path.StartsWith(rootServicePath)).Select(s => s.Id)
                    .ToListAsync();
                query = query.Where(s => paths.Contains(s.ServiceId));
            }

            query = GetTasks(dc, query, tableState, serviceId, principal, taskIssuanceOfSearch);
            var queryForTotal = query;

            // Custom columns are made distinct by Id because all source columns of a merged field
            // carry the merged id.
            query = Paginate(dc, result, tree, excel, orderby, query, filter, taskIssuanceOfSearch, identity,
                tableState.Columns.OfType<TaskCustomColumn>().DistinctBy(x => x.Id).ToArray());

            var tableDataQuery = await ConvertQueryToResultAsync(dc, query, tableState, result, serviceId,
                userTimeZoneId,
                identity, excel, tree, false);

            // In tree mode the row count is the value already in result.PageCount, which Paginate
            // and ConvertQueryToResultAsync receive with result; otherwise converted rows are
            // counted. Example: 45 rows at page size 20 give ceil(2.25) = 3 pages.
            int countOfData = tree ? result.PageCount : tableDataQuery.Count();
            result.PageCount = (int)Math.Ceiling((double)countOfData / result.PageSize);
            // Pager window around the current page. Page 5 of 10: 3 > 0 and 7 < 14, so start is 3
            // and end is 7. Page 1 of 10: start is 1, and since Page - 2 is not positive the end
            // is PageCount - 1 = 9.
            result.PageScopeStart = result.Page - 2 > 0
                ? result.Page + 2 < (result.Page + result.PageCount - 1)
                    ? result.Page - 2
                    : (result.Page + result.PageCount - 5 > 0 ? result.Page + result.PageCount - 5 : 1)
                : 1;
            result.PageScopeEnd = result.Page + 2 < (result.Page + result.PageCount - 1)
                ? result.Page - 2 > 0
                    ? result.Page + 2
                    : result.PageCount - 1
                : result.Page + result.PageCount - 1;
            // A page outside the window, or on its start, is set to the window start; with Page 5,
            // start 3 and end 7 it stays 5.
            if (result.Page > result.PageScopeEnd || result.Page <= result.PageScopeStart)
            {
                result.Page = result.PageScopeStart;
            }

            // Example: 10 pages with window 3 to 7 gives 10 > 4, so LargerThanScope is true.
            result.LargerThanScope = result.PageCount > (result.PageScopeEnd - result.PageScopeStart);

            // Export takes every converted row; a page takes the first tableState.PageSize of
            // them.
            var tableDataPlusPage =
                excel ? tableDataQuery : tableDataQuery.Take(tableState.PageSize);

            // The row callbacks capture result.ViewableIds, the filter, the current user and the
            // tree flag, so the table service formats and post-processes each row with this
            // request's context.
            Func<object, TableState, bool, NameValueCollection> getRowData = (entity, t, e) =>
                FormatRow(entity, t, result.ViewableIds, e, tree);

            Action<AlraNixDataContext, TableState, object, DataRow> rowAdded = (context, t, obj, dataTable) =>
                RowAdded(context, obj, filter, result.ViewableIds, tableState, serviceId, excel, tree, userTimeZoneId,
                    identity, currUser, ref dataTable);
            
            var dataTable = _tableDataService.GetDataTable(dc, tableDataPlusPage, tableState, excel,
                getRowData,
                rowAdded);
            // PrepareDataTable works on the finished table, so it runs only after all rows are
            // added.
            PrepareDataTable(dc, tableState, identity, excel, ref dataTable);
            result.Data = dataTable;
            result.CountOnPage = dataTable.Rows.Count;
            // This total covers only the rows in tableDataPlusPage.
            result.Total = _tableDataService.CalculateTotal(tableDataPlusPage, dataTable, tableState);
            // When the result fits one page but a later page was requested, the whole filtered
            // query is paged again as an export with tree off to compute AllTotal. Paginate
            // receives result, so Page, PageCount and PageSize are saved first and restored after.
            if (result.PageCount <= 1 && !excel && result.Page > 1)
            {
                int tableStatePage = result.Page;
                int tableStatePageCount = result.PageCount;
                int tableStatePageSize = result.PageSize;
                queryForTotal = Paginate(dc, result, false, true, orderby, queryForTotal, filter,
                    taskIssuanceOfSearch, identity,
                    tableState.Columns.OfType<TaskCustomColumn>().DistinctBy(x => x.Id).ToArray());
                result.AllTotal = CalculateTotal(queryForTotal, tableState);
                result.Page = tableStatePage;
                result.PageCount = tableStatePageCount;
                result.PageSize = tableStatePageSize;
            }

            result.TaskIssuanceOfSearch = taskIssuanceOfSearch;
            result.Filter = filter;
            return result;
        }

        /// <summary>
        /// Sums, over the whole query, visible columns flagged CountTotal whose id is "hours" or
        /// "price" in any letter case; other ids are ignored. Null values are left out and a sum
        /// over no rows counts as 0. Returns null unless some total is above zero, so all-zero
        /// totals and no total columns both give null.
        /// </summary>
        public IDictionary<string, decimal> CalculateTotal(IQueryable<Task> query, TableState tableState)
        {
            var visibleTableColumns = tableState.VisibleColumns;
            var retval = new Dictionary<string, decimal>();
            foreach (var calculateColumn in visibleTableColumns.Where(col => col.CountTotal))
            {
                switch (calculateColumn.Id.ToLower())
                {
                    case "hours":
                        retval.Add(calculateColumn.Id, query.Where(s => s.Hours != null).Sum(s => (decimal?)s.Hours.Value) ?? 0);
                        break;
                    case "price":
                        retval.Add(calculateColumn.Id, query.Where(s => s.Price != null).Sum(s => (decimal?)s.Price.Value) ?? 0);
                        break;
                }
            }

            if (!retval.Any(t => t.Value > 0))
                return null;
            return retval;
        }

        /// <summary>
        /// A null raw id falls back to the user's DefaultServiceId, and a non-numeric one makes
        /// Convert.ToInt32 throw. Returns 0 when there is no id, or, with checkService set, when
        /// the user has no row for the service that is neither archived, on an archived service,
        /// nor deleted. -1 is returned before any membership check.
        /// </summary>
        private int GetServiceId(AlraNixDataContext dc, string rawServiceId, bool checkService,
            IAlraNixIdentity identity)
        {
            int? serviceId = rawServiceId != null ? Convert.ToInt32(rawServiceId) : (int?)null;
            serviceId ??= dc.Users.Where(u => u.Id == identity.Id).Select(x => x.DefaultServiceId).FirstOrDefault();

            if (!serviceId.HasValue)
                return 0;
            if (serviceId == -1)
                return serviceId.Value;

            if (!checkService)
                return serviceId.GetValueOrDefault();

            if (
                !dc.ServiceUserSimplyViews.Any(su =>
                    su.ServiceId == serviceId.Value && su.UserId == identity.Id
                                                    && !su.IsArchive && !su.ServiceIsArchive && !su.IsDeleted)
            )
                return 0;

            return serviceId.Value;
        }

        /// <summary>
        /// Report actions whose user holds both viewreports and browsealldatainreports skip the
        /// per-user filter and are limited only to serviceId when it is not 0; all other requests
        /// go through FilterTasksByUser.
        /// </summary>
        private IQueryable<Task> GetTasks(AlraNixDataContext dc,
            IQueryable<Task> query,
            TableState tableState,
            int serviceId,
            IAlraNixPrincipal principal,
            int taskIssuanceOfSearch)
        {
            var identity = (IAlraNixIdentity)principal.Identity;
            string taskIds = tableState.State["tb_taskIds"];
            if (tableState.ActionName == "reprotlist" && !string.IsNullOrWhiteSpace(taskIds))
            {
                // Empty entries are skipped, but a non-numeric entry makes int.Parse throw.
                // Duplicates are removed before Contains. A count's ids are its whole list, so the
                // filter an earlier drill-down left in the state does not narrow them.
                int[] reportTaskIds = taskIds
                    .Split(',')
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Select(int.Parse)
                    .Distinct()
                    .ToArray();
                // The query restarts from dc.Tasks, so the root-service limit the caller applied
                // is also dropped for these ids.
                query = dc.Tasks.Where(s => reportTaskIds.Contains(s.Id));
            }

            // StartsWith matches any action beginning with "reprotlist", not only the exact one
            // above.
            if (tableState.ActionName.StartsWith("reprotlist")
                && principal.IsInRole("viewreports")
                && principal.IsInRole("browsealldatainreports"))
            {
                // SetServicesRoles runs with the service id before the report query is returned.
                _taskListService.SetServicesRoles(dc, identity, serviceId, false);
                if (serviceId != 0)
                {
                    return query.Where(p => p.ServiceId == serviceId);
                }

                return query;
            }

            // если не указан сервис - фильтруем по текущему сервису пользователя
            if (tableState.ActionName != "reprotlist" && serviceId == 0)
            {
                query = _taskListService.FilterTasksByUser(dc, query, identity, serviceId, false, tableState,
                    taskIssuanceOfSearch);
            }
            else
            {
                query = _taskListService.FilterTasksByUser(dc, query, identity, serviceId, false, tableState,
                    taskIssuanceOfSearch);
            }

            return query;
        }
    }
}

/*
 * Builds task-table output for one TableState: an Excel stream, a paged TaskTableData for the
 * view, or a PDF, plus service-tree option lists and a saved-filter name lookup. Each table method
 * loads the user, service, role and task-type views through a short-lived context. It then derives
 * permissions and a Filter<Task> through CreateViewFilter, and uses a second context for
 * GetTaskTableDataAsync, which returns the viewable task ids. The current page's ids are taken
 * from those ids, and AlraNixTable fills a DataTable, calling FormatRow and RowAdded for each row.
 * The filter must exist before the table query runs, and the viewable ids must exist before the
 * row callbacks run.
 */
using AlraNix.Common.Exceptions;
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.Models.Views;
using AlraNix.Domain.ViewModels;
using AlraNix.Mvc.Infrastructure;
using AlraNix.Security;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Task = AlraNix.Domain.Models.Task;

namespace AlraNix.Domain.Services
{
    public partial class TaskTableService : ITaskTableService
    {
        /// <summary>
        /// Builds an Excel file for one page of the task table. It returns null when there is no
        /// principal or the formatted table has no rows. It throws AlraNixException when the filter
        /// leaves no viewable task ids.
        /// </summary>
        public async Task<MemoryStream> ExcelExportAsync(IAlraNixPrincipal principal, TableState tableState, string connString, ExcelTokenViewModel tokenModel)
        {
            // A null principal returns null before any database work, so callers get null both
            // here and when the formatted table has no rows.
            if (principal == null)
                return null;

            // The cast requires the principal's identity to implement IAlraNixIdentity; any other
            // identity type raises InvalidCastException.
            var identity = (IAlraNixIdentity)principal.Identity;
            User currUser;
            int serviceId;
            Service service;
            Role role;
            TaskTypeView[] taskTypeView;
            string userTimeZoneId;
            // This context is disposed in the finally block before the loaded values are used, so
            // everything needed later is read and materialized inside the try.
            var dc = new AlraNixDataContext(Db.Get(connString).ConnectionString);
            try
            {
                currUser = await dc.FindUserAsync(identity.UserId);
                // A missing CurrentServiceId becomes 0 through GetValueOrDefault, and 0 is then
                // the id passed to FindServiceAsync.
                serviceId = tableState.CurrentServiceId.GetValueOrDefault();
                service = await dc.FindServiceAsync(serviceId);
                role = await dc.FindRoleAsync(identity.GetTechnicianRoleId());
                // ToArrayAsync materializes the user's task-type views so they stay usable after
                // the context is disposed.
                taskTypeView = await dc.Users.Where(u => u.Id == currUser.Id).SelectMany(u => u.TaskTypeViews).ToArrayAsync();
                userTimeZoneId = currUser.Zone.ZoneId;
            }
            finally
            {
                dc.Dispose();
            }

            // The permissions depend on both the service and the technician role, and
            // CreateViewFilter merges them with the table-state filters and the user's views.
            var perms = currUser.GetUserTaskPerms(service, role);
            Filter<Task> filter = CreateViewFilter(tableState, perms, currUser, taskTypeView);

            var dc2 = new AlraNixDataContext(Db.Get(connString).ConnectionString);
            TaskTableData result;
            List<int> tablePageIds;
            try
            {
                // With tree set to true, GetTaskTableDataAsync takes its tree branch, which also
                // fills ParentId, sub-item and forbidden id lists on the result.
                result = await GetTaskTableDataAsync(dc2, tableState, service, role, true, true, userTimeZoneId, identity, currUser, filter);

                // Both exceptions leave through the try, so the finally block still disposes dc2.
                if (result == null || result.ViewableIds == null)
                    throw new AlraNixException("Table is empty!");

                if (result.ViewableIds.Length == 0)
                    throw new AlraNixException("Table does not contains selected rows to export to excel!");

                var idsQuery = dc2.Tasks.Where(r => result.ViewableIds.Contains(r.Id));
                // CurrentPage is zero-based: CurrentPage 2 with PageItems 25 skips 50 ids and
                // takes the next 25, so rows 51 to 75 of the viewable set are exported.
                tablePageIds = idsQuery.Skip(tableState.CurrentPage * tableState.PageItems).Take(tableState.PageItems).Select(r => r.Id).ToList();
            }
            finally
            {
                dc2.Dispose();
            }

            var calendarConfig = currUser.GetServiceCalendarConfig(service);

            List<TaskDetails> resultRows;
            var tableColumns = service.GetSelectedServiceFieldsAsText(role);
            var columnNames = tableState.Columns.Select(c => c.Title).ToList();
            // CreateTableAndColumns builds the DataTable schema from the role's selected fields
            // and the table-state columns, and its out types are passed to FormatExcelTableData
            // later.
            var dataTable = StronglyTypeTableFormat.CreateTableAndColumns(tableColumns, columnNames, tableState.Columns.ToArray(), out var types);
            // The lambda captures result, so FormatRow checks each entity against the viewable ids
            // from this request; the third argument is the export flag passed in by the formatter.
            Func<object, TableState, bool, NameValueCollection> formatRow = (entity, t, e) =>
            {
                return FormatRow(entity, t, result.ViewableIds, e);
            };
            // RowAdded gets excel=true and tree=false, so it reads the row id from the DataRow,
            // writes its flags with SetField, and skips the HasChild and IsPermitted branch.
            Action<AlraNixDataContext, TableState, object, DataRow> rowAdded = (context, t, obj, row) => RowAdded(context, obj, filter, result.ViewableIds,
                                                                                                                        tableState, serviceId, true, false, userTimeZoneId, identity,
                                                                                                                        currUser, ref row);
            // FormatExcelRows fills dataTable for the page ids from the task-details query and
            // calls formatRow and rowAdded for each row.
            resultRows = AlraNixTable.FormatExcelRows(dataTable,
                tablePageIds,
                this.GetTaskDetailsQuery(result.ViewableIds, result.TicketCalendarConfig, tableState, currUser.GetCurrentZoneName()),
                tableState, formatRow, rowAdded);

            // When the converted table has no rows, CreateExcel is not called, memStream stays
            // null, and the method returns null.
            var excelDataTable = AlraNixTable.FormatExcelTableData(dataTable, tableColumns, types);
            MemoryStream memStream = null;
            if (excelDataTable.Rows.Count > 0)
            {
                ExcelHelper.CreateExcel(excelDataTable, out memStream);
            }
            return memStream;
        }

        /// <summary>
        /// Builds the paged model for the on-screen table. It works like the Excel export, but
        /// chooses tree mode from the user's default view, can re-sort the page by orderProperty,
        /// and can also create a shared Excel file when the token asks for one.
        /// </summary>
        public async Task<TaskTableData> GetTaskTableData(IAlraNixPrincipal principal, TableState tableState, string connString, string orderProperty, ExcelTokenViewModel tokenModel = null)
        {
            if (principal == null)
                return null;

            var identity = (IAlraNixIdentity)principal.Identity;
            User currUser;
            int serviceId;
            Service service;
            Role role;
            TaskTypeView[] taskTypeView;
            string userTimeZoneId;
            var dc = new AlraNixDataContext(Db.Get(connString).ConnectionString);
            try
            {
                currUser = await dc.FindUserAsync(identity.UserId);
                serviceId = tableState.CurrentServiceId.GetValueOrDefault();
                service = await dc.FindServiceAsync(serviceId);
                role = await dc.FindRoleAsync(identity.GetTechnicianRoleId());
                taskTypeView = await dc.Users.Where(u => u.Id == currUser.Id).SelectMany(u => u.TaskTypeViews).ToArrayAsync();
                userTimeZoneId = currUser.Zone.ZoneId;
            }
            finally
            {
                dc.Dispose();
            }

            var perms = currUser.GetUserTaskPerms(service, role);
            Filter<Task> filter = CreateViewFilter(tableState, perms, currUser, taskTypeView);

            // The using declaration keeps dc2 open until the method returns, because the sort and
            // attachment-count queries below still use it.
            using var dc2 = new AlraNixDataContext(Db.Get(connString).ConnectionString);
            TaskTableData result;
            // The same tree flag goes to GetTaskTableDataAsync and to RowAdded, so the result
            // lists and the per-row HasChild and IsPermitted values come from the same mode.
            var tree = TaskHelper.IsTreeView(currUser.UserDefaultView);
            result = await GetTaskTableDataAsync(dc2, tableState, service, role, false, tree, userTimeZoneId, identity, currUser, filter);

            var idsQuery = dc2.Tasks.Where(r => result.ViewableIds.Contains(r.Id));
            var tablePageIds = idsQuery.Skip(tableState.CurrentPage * tableState.PageItems).Take(tableState.PageItems).Select(r => r.Id).ToList();

            var calendarConfig = currUser.GetServiceCalendarConfig(service);

            //Table service resource keys
            var resourceKeys = new StringBuilder();
            // Each entry has the form [Category][Key], and entries are separated by commas; with
            // TableName "Tasks" this first entry is "[DateTime][Tasks_Request_DLongTime]". The
            // last entry has no trailing comma.
            resourceKeys.Append("[DateTime][" + tableState.TableName + "_Request_DLongTime],");
            resourceKeys.Append("[DateTime][" + tableState.TableName + "_Request_DShortTime],");
            resourceKeys.Append("[DateTime][" + tableState.TableName + "_Request_DShortDate],");
            resourceKeys.Append("[DateTime][" + tableState.TableName + "_Request_DDate],");
            resourceKeys.Append("[DateTime][" + tableState.TableName + "_Request_DShortDateLongTime],");
            resourceKeys.Append("[DateTime][" + tableState.TableName + "_Request_DDateLongTime],");
            resourceKeys.Append("[DateTime][" + tableState.TableName + "_Request_DDow],");
            resourceKeys.Append("[DateTime][" + tableState.TableName + "_Request_DRDays],");
            resourceKeys.Append("[DateTime][" + tableState.TableName + "_Request_DRHours],");
            resourceKeys.Append("[DateTime][" + tableState.TableName + "_Request_DRMinutes],");
            resourceKeys.Append("[DateTime][" + tableState.TableName + "_Request_DRTiny],");
            resourceKeys.Append("[DateTime][" + tableState.TableName + "_Request_FDays],");
            resourceKeys.Append("[DateTime][" + tableState.TableName + "_Request_FHours],");
            resourceKeys.Append("[DateTime][" + tableState.TableName + "_Request_FMinutes],");
            resourceKeys.Append("[DateTime][" + tableState.TableName + "_Request_FTiny],");
            resourceKeys.Append("[Global][File],");
            resourceKeys.Append("[InfoMessage][" + tableState.TableName + "_Request_Details]");

            // All resource keys are resolved in a single call for the user's locale, and the
            // result is returned to the view as result.Resources.
            var resources = this.resourceService.GetResource(resourceKeys.ToString(), currUser.Language.ToLocaleString());

            var tableColumns = service.GetSelectedServiceFieldsAsText(role);
            var columnNames = tableState.Columns.Select(c => c.Title).ToList();
            DataTable dataTable = StronglyTypeTableFormat.CreateTableAndColumns(tableColumns, columnNames, tableState.Columns.ToArray(), out Type[] types);

            // Here the rows are TaskDetails objects, and RowAdded is called with excel=false, so
            // it writes its flags directly onto each TaskDetails.
            List<TaskDetails> rows = AlraNixTable.FormatExcelRows(dataTable,
                tablePageIds,
                this.GetTaskDetailsQuery(result.ViewableIds, result.TicketCalendarConfig, tableState, currUser.GetCurrentZoneName()),
                tableState,

                (entity, t, excel) =>
                {
                    return FormatRow(entity, t, result.ViewableIds, excel);
                }, (context, t, obj, row) =>
                {
                    RowAdded(context, obj, filter, result.ViewableIds, tableState, serviceId, false, tree, userTimeZoneId, identity, currUser, ref row);
                });

            // sorting
            if (!String.IsNullOrEmpty(orderProperty))
            {
                // The direction comes only from the suffix, compared case-insensitively: "Title
                // desc" and "Title DESC" both give true.
                var desc = orderProperty.EndsWith("DESC", StringComparison.InvariantCultureIgnoreCase);
                // GetSortedSelectedRowsQuery returns the sorted query for the page ids, and qIds
                // receives the sorted id order that rows is later rearranged to match.
                var resultQuery = AlraNixTable.GetSortedSelectedRowsQuery(dc2, out var qIds, tableState, orderProperty, tablePageIds, desc);
                // Count is projected as int?, so a row with no match in the array gets null from
                // the ?. access below instead of 0.
                var attnmntCntQuery = resultQuery.Select(t => new { t.Id, Count = (int?)t.Attachments.Count() });
                var attnmntCntArray = await attnmntCntQuery.ToArrayAsync();
                // Attachment counts are matched to rows by task id, so they do not depend on the
                // order of resultQuery or of rows.
                for (var i = 0; i < rows.Count; i++)
                {
                    var rowId = rows[i].Id;
                    rows[i].AttachmentCount = attnmntCntArray.FirstOrDefault(a => a.Id == rowId)?.Count;
                }

                // Rows are ordered by the position of their id in qIds. For example, qIds 7, 3, 9
                // turns rows with ids 9, 7, 3 into 7, 3, 9.
                rows.Sort((s1, s2) => qIds.IndexOf(s1.Id).CompareTo(qIds.IndexOf(s2.Id)));
            }

            // This CreateExcel overload returns a key stored in ExportToExcelFkey, and it is only
            // called when the converted table has at least one row.
            if (tokenModel != null && tokenModel.ExportExcel)
            {
                var excelSharedTable = AlraNixTable.FormatExcelTableData(dataTable, tableColumns, types);
                if (excelSharedTable.Rows.Count > 0)
                {
                    result.ExportToExcelFkey = ExcelHelper.CreateExcel(excelSharedTable);
                }
            }

            //Prepare data to the view
            result.TableData = rows.ToArray();
            result.ErrorMessage = tableState.ErrorMessage;
            result.SuccessMessage = tableState.SuccessMessage;
            // TotalCount counts every viewable id across all pages, while TableData holds only the
            // current page.
            result.TotalCount = result.ViewableIds.Length;
            result.PageItems = tableState.PageItems;
            result.CurrentPage = tableState.CurrentPage;
            result.OrderProperty = orderProperty;
            result.Resources = resources;

            return result;
        }


        /// <summary>
        /// Builds a flat option list for a service tree. The given service comes first at Index 0,
        /// followed by each allowed service and its descendants, with each name indented by its
        /// depth. A null principal returns null.
        /// </summary>
        public List<ActionSelectListItem> GetTreeData(User user, IAlraNixPrincipal prinicpal, Service service, Role role, Action<int> action, string searchText)
        {
            if (prinicpal == null)
                return null;

            List<ActionSelectListItem> result = new List<ActionSelectListItem>();

            // The ordering keys are the allowed top service's ChildIndex and Id, so each group
            // keeps the order that DescendantsAndSelf yields. Every entry is marked HasChild =
            // true.
            var allAllowServices = (from x in service.GetAllowServices(user, role)
                                    from s in x.DescendantsAndSelf()
                                    orderby x.ChildIndex, x.Id
                                    select new { s.Id, s.NameXml, s.Path, s.ParentId, HasChild = true, s.SortOrder, s.TypeShortName, s.TypeId }).ToList();

            // add root
            result.Add(new ActionSelectListItem
            {
                Index = 0,
                Text = HttpUtility.HtmlEncode(service.GetNameByCurrLanguage(user.Language)),
                Value = service.Id.ToString(),
                OptionAttributes = new { HasChild = true, PathVal = service.Path, Index = 0, FolderIcon = "folder-root" },
                Selected = service.Id == (int)ServicesDefault.Root,
            });

            // Numbering starts at 1 because the root item already uses Index 0, and the closure
            // increments i after each item it adds.
            int i = 1;
            Action<int> addItem = sId =>
            {
                // First returns the first entry with this id, so a service that appears under two
                // allowed roots is added twice with the same data.
                var x = allAllowServices.First(y => y.Id == sId);
                var sb = new StringBuilder();
                // Depth is the number of '|' characters in Path minus one. A path with three '|'
                // characters gets two indent units, which is eight &nbsp; entities.
                for (int j = 0, count = x.Path.Count(c => c == '|') - 1; j < count; j++)
                {
                    sb.Append("&nbsp;&nbsp;&nbsp;&nbsp;");
                }

                // HtmlDecode turns the &nbsp; entities into non-breaking space characters and also
                // decodes entities in the name after its tags are removed.
                result.Add(new ActionSelectListItem
                {
                    Text = WebUtility.HtmlDecode(sb.ToString() + FormatHelper.RemoveTags(LINQHelper.GetCurrentLanguageText(x.NameXml))),
                    OptionAttributes = new { HasChild = x.HasChild, PathVal = x.Path, Index = i, ForbidIcon = x.SortOrder > 0 ? null : "False" },
                    Selected = x.Id == service.Id && !(x.SortOrder > 0),
                    Value = x.Id.ToString(CultureInfo.InvariantCulture)
                });

                i++;
            };

            allAllowServices.ForEach(x => addItem(x.Id));

            return result;

        }

        /// <summary>
        /// Searches the allowed services by name. An empty search returns an empty list with
        /// allPath null. When treeFilterIds is null, non-leaf services whose current-language name
        /// contains the text add their paths, so whole subtrees under those paths match. Otherwise
        /// only the plain Name is matched, and allPath stays null.
        /// </summary>
        public List<ActionSelectListItem> GetTreeSearchData(User user, Service service, Role role, string searchText, List<int> treeFilterIds, out string[] allPath)
        {
            List<ActionSelectListItem> manageServices = new();
            allPath = null;
            if (string.IsNullOrEmpty(searchText))
                return manageServices;

            // The search text and every compared name are lowercased, so matching is
            // case-insensitive under the current culture.
            searchText = searchText.ToLower();
            var paths = new List<string>();
            if (treeFilterIds == null)
            {
                var allServiceText = from x in service.GetAllowServices(user, role)
                                     from s in x.NotLeafDescendantsAndSelf()
                                     select s;

                paths = allServiceText.Where(s => LINQHelper.GetCurrentLanguageText(s.NameXml).ToLower().Contains(searchText)).Select(s => s.Path).ToList();
                allPath = paths.ToArray();
            }

            // A service matches when its Name contains the text, or when its Path starts with one
            // of the matched non-leaf paths, so descendants of a matched folder are included.
            var allAllowServices = from x in service.GetAllowServices(user, role)
                                   from s in x.DescendantsAndSelf()
                                   where s.Name.ToLower().Contains(searchText) || paths.Any(ss => s.Path.StartsWith(ss))
                                   orderby x.ChildIndex, x.Id
                                   select new { s.Id, s.NameXml, s.Path, s.Name, s.ParentId, IsActive = true };

            // hasChild re-enumerates the same filtered query, so a service is flagged only when
            // one of its children also matched the search.
            var result = from e in allAllowServices
                         let hasChild = allAllowServices.Any(q => q.ParentId == e.Id)
                         select new ActionSelectListItem() { Text = e.Name, Value = e.Id.ToString(), OptionAttributes = hasChild ? new { hasChild = true } : null };

            // The final list is sorted by display name rather than by tree order.
            return result.OrderBy(e => e.Text)
                         .ToList();
        }

        /// <summary>
        /// Returns the name and id of a product table, or of a freez table when isFreez is true,
        /// for filterId. It returns null when filterId is null, the table is not found, or the
        /// owning service does not pass AllowView for the user.
        /// </summary>
        public ActionSelectListItem GetFilterName(User user, ApplicationDbContext dc, bool isFreez, int? filterId)
        {
            var queryIdentity = new int?();
            if (filterId.HasValue)
                queryIdentity = filterId.GetValueOrDefault();

            if (queryIdentity.HasValue)
            {
                if (!isFreez)
                {
                    var queryProductTable = from r in dc.ProductTables
                                            where r.Id == queryIdentity.GetValueOrDefault()
                                            select r;

                    var productTable = queryProductTable.FirstOrDefault();
                    if (productTable == null)
                        return null;
                    var service = dc.Services.FirstOrDefault(x => x.Id == productTable.ServiceId);
                    if (service.AllowView(user))
                    {
                        return new ActionSelectListItem() { Text = productTable.Name, Value = productTable.Id.ToString() };
                    }
                }
                else
                {
                    var queryProductTable = from r in dc.FreezTables
                                            where r.Id == queryIdentity.GetValueOrDefault()
                                            select r;

                    var productTable = queryProductTable.FirstOrDefault();
                    if (productTable == null)
                        return null;
                    var service = dc.Services.FirstOrDefault(x => x.Id == productTable.ServiceId);
                    if (service.AllowView(user))
                    {
                        return new ActionSelectListItem() { Text = productTable.Name, Value = productTable.Id.ToString() };
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Renders the current page of the task table as a PDF. It follows the same load, filter
        /// and page steps as the Excel export, but reads views through GetUserSelectedView and
        /// throws localized messages when the table is empty.
        /// </summary>
        public async Task<MemoryStream> RenderTaskTablePdf(IAlraNixPrincipal principal, TableState tableState, string connString)
        {
            if (principal == null)
                return null;

            var identity = (IAlraNixIdentity)principal.Identity;

            User currUser;
            int serviceId;
            Service service;
            Role role;
            IList<TaskTypeView> taskTypeView;
            string userTimeZoneId;

            var dc = new AlraNixDataContext(Db.Get(connString).ConnectionString);
            try
            {
                currUser = await dc.FindUserAsync(identity.UserId);
                serviceId = tableState.CurrentServiceId.GetValueOrDefault();
                service = await dc.FindServiceAsync(serviceId);
                role = await dc.FindRoleAsync(identity.GetTechnicianRoleId());
                // The selected views are projected to their View and materialized with ToArray
                // before the context is disposed.
                taskTypeView = TaskHelper.GetUserSelectedView(dc, currUser.Id).Select(v => v.View).ToArray();
                userTimeZoneId = currUser.Zone.ZoneId;
            }
            finally
            {
                dc.Dispose();
            }

            var perms = currUser.GetUserTaskPerms(service, role);
            Filter<Task> filter = CreateViewFilter(tableState, perms, currUser, taskTypeView);

            var dc2 = new AlraNixDataContext(Db.Get(connString).ConnectionString);
            TaskTableData result;
            List<int> tablePageIds;
            try
            {
                // With tree set to false, GetTaskTableDataAsync returns only the counts, calendar
                // config and viewable ids, without the tree lists.
                result = await GetTaskTableDataAsync(dc2, tableState, service, role, true, false, userTimeZoneId, identity, currUser, filter);

                if (result == null || result.ViewableIds == null)
                    throw new AlraNixException(this.resourceService.GetResource("[Info]Table_IsEmpty", currUser.Language.GetLocaleString(), false));

                if (result.ViewableIds.Length == 0)
                    throw new AlraNixException(this.resourceService.GetResource("[Info]Table_PdfNotContainsSelectedRows", currUser.Language.GetLocaleString(), false));

                var idsQuery = dc2.Tasks.Where(r => result.ViewableIds.Contains(r.Id));
                // Same zero-based paging as the other methods: PageItems rows are taken after
                // skipping CurrentPage times PageItems viewable ids.
                tablePageIds = idsQuery.Skip(tableState.CurrentPage * tableState.PageItems).Take(tableState.PageItems).Select(r => r.Id).ToList();
            }
            finally
            {
                dc2.Dispose();
            }

            var calendarConfig = currUser.GetServiceCalendarConfig(service);

            var tableColumns = service.GetSelectedServiceFieldsAsText(role);
            var columnNames = tableState.Columns.Select(c => c.Title).ToList();

            var dataTable = StronglyTypeTableFormat.CreateTableAndColumns(tableColumns, columnNames, tableState.Columns.ToArray(), out _);
            var resultRows = AlraNixTable.FormatPdfRows(dataTable, tablePageIds,
                GetTaskDetailsQuery(result.ViewableIds, result.TicketCalendarConfig, tableState, currUser.GetCurrentZoneName()),
                tableState,
                (entity, t, excel) =>
                {
                    return FormatRow(entity, t, result.ViewableIds, excel);
                }, (context, t, obj, row) =>
                {
                    // RowAdded gets excel=false, so obj is handled as TaskDetails, and tree=false
                    // skips the HasChild and IsPermitted updates.
                    RowAdded(context, obj, filter, result.ViewableIds, t, serviceId, false, false, userTimeZoneId, identity, currUser, ref row);
                });

            // The page width is derived from the filled DataTable and the table name, so it
            // reflects the columns actually present.
            var pdfPageWidth = PdfPagerHelper.GetPageWidth(dataTable, tableState.TableName);
            return dataTable.PreaparePdfDocument(this.resourceService, currUser.Language.GetLocaleString(), pdfPageWidth, "TaskTable");
        }

        /// <summary>
        /// Starts from the filter built from the table state and permissions, then ApplyViewsFilter
        /// adds the user's views for the current service and product table. Rule conversion uses a
        /// custom task rule filter created with the user's zone id.
        /// </summary>
        static Filter<Task> CreateViewFilter(TableState tableState, TaskPerms perms, User user, IEnumerable<TaskTypeView> views)
        {
            var filter = TaskHelper.CreateTaskFilterFromTableState(tableState, perms, user);

            var basicRuleToExp = new BasicRuleToExpression
            {
                CustomRuleFilters = new ICustomRuleFilter[] { new CustomTaskRuleFilter(user.Zone.ZoneId) }
            };

            return TaskHelper.ApplyViewsFilter(filter, user, tableState.CurrentServiceId, tableState.CurrentProductTableId, views, basicRuleToExp);
        }

        async Task<TaskTableData> GetTaskTableDataAsync(AlraNixDataContext dc, TableState tableState, Service service, Role role, bool excel, bool tree, string userZoneId, IAlraNixIdentity identity, User currUser, Filter<Task> filter)
        {
            // Deleted tasks are included only for a system admin viewing the Deleted default
            // service, and in that case the ServiceId clause is dropped.
            var withDeleted = currUser.IsSystemAdmin() && tableState.CurrentServiceId.GetValueOrDefault() == (int)ServicesDefault.Deleted;
            // In tree mode, treeQuery keeps tasks whose Id appears as the ParentId of a filtered
            // task, which are the parents; otherwise it keeps the filtered ids themselves.
            var idField = tree ? "ParentId" : "Id";
            var treeValidationQuery = TaskHelper.ApplySignTaskType(dc.Tasks, tableState.SignTaskType, currUser.Id, true);
            var serviceWhereClause = withDeleted ? string.Empty : $"ServiceId = {service.Id}";
            var filterWhereClause = filter.ToClause();
            // Empty clauses are dropped before joining. For example, service 12 with filter clause
            // "X" gives "ServiceId = 12 AND X", and with deleted tasks included it gives just "X".
            var whereClause = string.Join(" AND ", new string[] { serviceWhereClause, filterWhereClause }.Where(c => !string.IsNullOrEmpty(c)));
            var validateQuery = treeValidationQuery.Where(whereClause);
            var treeQuery = from p in treeValidationQuery
                            where dc.Tasks.Where(whereClause).Select(idField).Contains(p.Id)
                            select p.Id;

            // viewableIds is materialized once and shared: it sets NumOfTasks and ViewableIds in
            // both branches and is later used for paging and the row callbacks.
            var viewableIds = TaskHelper.ApplyFilterToTask(dc.Tasks, filter, tableState.CurrentServiceId, withDeleted, currUser.Id, false, tableState.SignTaskType, false).Select(p => p.Id).ToArray();
            if (!tree)
            {
                var result = new TaskTableData
                {
                    NumOfTasks = viewableIds.Length,
                    TaskCount = await dc.TaskServices.CountAsync(t => t.ServiceId == service.Id),
                    TicketCalendarConfig = currUser.GetServiceCalendarConfig(service),
                    ErrorMessage = tableState.ErrorMessage,
                    SuccessMessage = tableState.SuccessMessage,
                    ViewableIds = viewableIds
                };

                return result;
            }
            else
            {
                // Tree mode also computes the ids that pass the filter within validateQuery, with
                // the tree flag set, for HasChildMethodAsync.
                var treeViewableIds = TaskHelper.ApplyFilterToTask(validateQuery, filter, tableState.CurrentServiceId, withDeleted, currUser.Id, true, tableState.SignTaskType, false).Select(p => p.Id).ToList();
                // Tree Views
                var treeAllowServices = from x in service.GetAllowServices(currUser, role)
                                        from s in x.DescendantsAndSelf()
                                        orderby x.ChildIndex, x.Id
                                        select new { s.Id, s.NameXml, s.Path, s.ParentId, IsActive = true, s.SortOrder };

                var treeAllowServicesArray = treeAllowServices.ToArray();

                // Services with SortOrder 0 keep their original order and come first, followed by
                // those with a positive SortOrder in ascending order. A null SortOrder matches
                // neither query and is dropped. For example, 0, 3, null, 1, 0 becomes 0, 0, 1, 3.
                var r1 = from x in treeAllowServicesArray
                         where x.SortOrder == 0
                         select x;
                var r2 = from y in treeAllowServicesArray
                         where y.SortOrder > 0
                         orderby y.SortOrder.GetValueOrDefault()
                         select y;
                var rr = r1.Concat(r2).ToList();

                // Parent navigation values come from the table-state parameters, and missing
                // integers default to 0.
                var result = new TaskTableData
                {
                    NextParentId = tableState.Params.GetInt32OrDefault("NextParentId", 0),
                    LastParentId = tableState.Params.GetInt32OrDefault("LastParentId", 0),
                    ParentName = tableState.Params["ParentName"],
                    NumOfTasks = viewableIds.Length,
                    TaskCount = await dc.TaskServices.CountAsync(t => t.ServiceId == service.Id),
                    TicketCalendarConfig = currUser.GetServiceCalendarConfig(service),
                    ErrorMessage = tableState.ErrorMessage,
                    SuccessMessage = tableState.SuccessMessage,
                    ViewableIds = viewableIds
                };

                // These ordered service ids are what HasChildMethodAsync tests to fill
                // SubProViewableIds and ForbiddenIds.
                var services = rr.Select(s => s.Id).ToArray();

                await HasChildMethodAsync(dc, result, services, viewableIds, treeViewableIds, validateQuery, treeQuery, idField, whereClause);

                return result;
            }
        }

        /// <summary>
        /// Fills two lists on result from the ordered service ids. SubProViewableIds keeps positive
        /// ids whose group in the task-to-service join has more than one row. ForbiddenIds keeps
        /// the ids that are not returned by IntersectNestedTask for the where clause.
        /// </summary>
        async System.Threading.Tasks.Task HasChildMethodAsync(AlraNixDataContext dc, TaskTableData result, int[] services, int[] ids, List<int> treeViewableIds, IQueryable<Task> validateQuery, IQueryable<int> treeQuery, string idField, string whereClause)
        {
            //Task Service Mapping
            var q = from p in dc.Tasks
                    join m in dc.TaskServices on p.ServiceId equals m.ServiceId
                    where p.EndDate == null
                    select p;

            var rquery = from p in q
                         where ids.Contains(p.Id)
                         group p by p.Id into g
                         orderby g.Key
                         select new { g.Key, Count = g.Count() };

            // This runs over the in-memory services array, and for each id it runs an Any check
            // against the grouped database query.
            var hasChildIdsQuery = from s in services
                                   where rquery.Any(r => r.Key == s && r.Count > 1)
                                   select s;

            result.SubProViewableIds = hasChildIdsQuery.Where(p => p > 0).ToArray();

            var forbiddenIds = TaskHelper.IntersectNestedTask(dc.Tasks, whereClause, CustomViewMode.ProductsArea).ToArray();
            // ForbiddenIds holds the services that are not in the set returned by
            // IntersectNestedTask.
            result.ForbiddenIds = (from s in services
                                   where !forbiddenIds.Contains(s)
                                   select s).ToArray();
        }

        /// <summary>
        /// Sets per-row flags after a row is formatted. When excel is true, row is a DataRow and
        /// values are written with SetField on dataTable. When excel is false, row is a TaskDetails
        /// and its properties are set. The HasChild and IsPermitted updates run only in tree mode.
        /// </summary>
        void RowAdded(AlraNixDataContext context, object row, Filter<Task> filter, int[] viewableIds, TableState t, int currentServiceId, bool excel, bool tree,
            string userTzoneId, IAlraNixIdentity identity, User currUser, ref DataRow dataTable)
        {
            //Task Service Mapping
            var q = from p in context.Tasks
                    join m in context.TaskServices on p.ServiceId equals m.ServiceId
                    where !p.EndDate.HasValue || (excel ? p: null) != null
                    select p;

            var taskService = row as TaskDetails;
            // In excel mode taskService is null, so every write in that mode must go through
            // dataTable.
            var rowId = excel ? ((DataRow)row).Field<int>(TaskField.Id) : taskService.Id;

            var queryHasNested = from p in q
                                 where p.Id == rowId
                                 group p by p.Id into g
                                 orderby g.Key
                                 select new { g.Key, Count = g.Count() };

            var nestedTask = queryHasNested.FirstOrDefault();

            // A missing group gives null, and null > 1 is false, so a task with no join rows
            // counts as not nested.
            var hasNested = nestedTask?.Count > 1;

            int[] forbiddenIds = null;
            var where = filter.ToClause();
            // The forbidden ids are recomputed for each row from the full filter clause.
            forbiddenIds = TaskHelper.IntersectNestedTask(context.Tasks, where, CustomViewMode.ProductsArea).ToArray();

            if (excel)
                dataTable.SetField(TaskField.SubProductCount, hasNested ? 1 : 0);
            else
                taskService.SubProductCount = hasNested ? 1 : 0;

            int[] treeViewableIds = Array.Empty<int>();
            int[] hasChildViewableIds = Array.Empty<int>();

            if (tree)
            {
                // The ParentId InValues rule is preferred, and the ServiceId rule is used only
                // when the ParentId rule is missing or has no values.
                var pid = filter.Rules.OfType<Rule<Task>.InValues>().FirstOrDefault(p => p.Selector == "ParentId");

                if (pid == null || (pid.Values == null || pid.Values.Length == 0))
                    pid = filter.Rules.OfType<Rule<Task>.InValues>().FirstOrDefault(p => p.Selector == "ServiceId");

                if (pid != null && pid.Values != null && pid.Values.Length > 0)
                {
                    // Single throws InvalidOperationException unless the filter has exactly one
                    // NotInValues rule.
                    treeViewableIds = filter.Rules.OfType<Rule<Task>.NotInValues>().Single().Values;
                    // Grouping on the selector and selecting it gives the distinct ParentId or
                    // ServiceId values present among the filtered tasks.
                    hasChildViewableIds = context.Tasks.Where(filter).GroupBy(pid.Selector).Select(pid.Selector).ToDynamicArray<int>();
                }
            }

            // The service field list is loaded only for nested rows, so TaskServiceClsName is set
            // only when hasNested is true.
            var fields = hasNested ? TaskHelper.GetServiceFieldSelectList(context) : null;
            if (fields != null && excel)
                dataTable.SetField(TaskField.TaskServiceClsName, FormatHelper.RemoveTags(LINQHelper.GetCurrentLanguageText(fields.OfType<dynamic>().FirstOrDefault(p => ((ServiceFieldsSelectItem)p).Id == rowId)).NameXml));
            else if (fields != null)
                taskService.TaskServiceClsName = FormatHelper.RemoveTags(LINQHelper.GetCurrentLanguageText(fields.OfType<dynamic>().FirstOrDefault(p => ((ServiceFieldsSelectItem)p).Id == rowId)).NameXml);

            // A row is forbidden only when its id is in the forbidden ids and it is also nested.
            if (excel)
                dataTable.SetField(TaskField.IsForbidden, Array.IndexOf(forbiddenIds, rowId) != -1 && hasNested);
            else
                taskService.IsForbidden = Array.IndexOf(forbiddenIds, rowId) != -1 && hasNested;

            if (tree)
            {
                if (excel)
                {
                    // A row already marked HasChild 1 keeps the flag only if its id is among the
                    // grouped selector values; otherwise HasChild falls back to hasNested. A row
                    // is permitted when its id is in the NotInValues list or it is not nested.
                    dataTable.SetField(TaskField.HasChild, dataTable.Field<int?>(TaskField.HasChild) == 1 ? hasChildViewableIds.Contains(dataTable.Field<int>("Id")) : hasNested);
                    dataTable.SetField(TaskField.IsPermitted, Array.IndexOf(treeViewableIds, rowId) != -1 || !hasNested);
                }
                else
                {
                    taskService.HasChild = taskService.HasChild ? hasChildViewableIds.Contains(taskService.Id) : hasNested;
                    taskService.IsPermitted = Array.IndexOf(treeViewableIds, rowId) != -1 || !hasNested;
                }
            }
        }
    }
}

/*
 * Builds an Excel workbook from the task table as the caller's current table state describes it.
 * It opens its own data context and resolves the service, the role and the task types. It applies
 * the stored filter, the search and the sorting to get an ordered list of task ids. It then loads
 * task details in batches of 2000 while keeping that order, and turns them into a DataTable with
 * totals for NewExcelService. The optional token model gets progress reports, is checked for
 * cancellation, and receives the result stream or the exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Linq.Dynamic.Core;
using System.Security.Principal;
using AutoMapper;
using AlraNix.Common;
using AlraNix.Common.Table;
using AlraNix.Domain.Enums;
using AlraNix.Domain.Extensions;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using AlraNix.Domain.ViewModels.Table;
using AlraNix.Security;
using LinqKit;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Task = AlraNix.Domain.Models.Task;
using System.Threading.Tasks;

namespace AlraNix.Domain.Services;

public partial class TaskTableService : ITaskTableService
{
    /// <summary>
    /// Returns null when the token's cancellation is requested. Otherwise it returns the workbook
    /// stream, which is also stored on the token model when one is given.
    /// </summary>
    public async Task<MemoryStream> GetTaskTableDataAsync(TableState tableState, IPrincipal principal, TokenModel tokenModel = null, string connString = null)
    {
        try
        {
            // Uses the context's default connection string when none is passed, and the using
            // declaration disposes the context on every exit, including exceptions.
            using var db = new AlraNixDataContext(connString ?? AlraNixDataContext.ConnectionString, false, null);

            // A single page of int.MaxValue rows, so the whole filtered result goes into one
            // export.
            var tableData = new TaskTableData()
            {
                PageSize = int.MaxValue,
                Page = 1,
                PageCount = 1,
                SearchString = tableState.SearchString,
                TableState = tableState,
                TotalCount = false,
                Count = tableState.Count
            };

            await OnExcelProgress(tokenModel);

            var identity = (IAlraNixIdentity)principal.Identity;
            var currUser = await db.Users.FirstOrDefaultAsync(u => u.Id == identity.Id);
            var userTimeZoneId = identity.TimeZoneId;

            var serviceId = GetServiceId(db, tableState.State["tb_serviceid"], false, identity);

            var service = serviceId > 0 ? await db.Services.FirstOrDefaultAsync(
                s => s.Id == serviceId) : new Service { Id = serviceId };

            // With a positive service id, the role comes from the user's membership in that
            // service; otherwise it comes from the user's own role id.
            var role = serviceId > 0 ? await db.ServiceUserSimplyViews
                .Where(x => x.ServiceId == serviceId && x.UserId == identity.Id)
                .Select(x => x.Role)
                .FirstOrDefaultAsync() : await db.Roles
                .FirstOrDefaultAsync(r => r.Id == identity.RoleId);

            // A missing role becomes a role with Id 0, so the permission query below still runs
            // without a null role.
            role = role ?? new Role
            {
                Id = 0
            };

            var permittedStates = await db.RolePermissions
                .Where(x => x.RoleId == role.Id)
                .Select(x => x.Permission.Alias.ToLower())
                .ToArrayAsync();

            var taskTypes = GetTaskTypes(db, serviceId);

            // Keeps only the column names that contain "_merged_column". For example, "Name,
            // Foo_Merged_Column" is lowered, split and trimmed to give ["foo_merged_column"].
            var taskDetailsColumns = (tableState.State["tb_columns"] ?? "").ToLower().Split(',')
                .Where(s => s.Contains("_merged_column")).Select(x => x.Trim()).ToList();

            AddCustomColumns(tableState.Columns, taskDetailsColumns, taskTypes, true);

            // Runs after AddCustomColumns, so the added custom columns are also initialised from
            // the stored state.
            _tableStateService.InitColumns(tableState.Columns, tableState.State);

            var orderingString = tableState.State["tb_orderby"] ?? "";

            var tree = tableState.State["tb_mode"] == "tree";

            await OnExcelProgress(tokenModel);

            var filter = _taskListService.GetTaskFilter(db, service, taskTypes, principal, false);

            filter.Init(tableState.State);

            var query = filter.ApplyFilter(db.Tasks.AsQueryable());

            query = GetTasks(db, query, tableState, serviceId, principal, TAKE_CHOSEN_SERVICE);

            if (tableData.TableState.SearchFilter != null)
                query = TaskSearchHelper.SearchFilter(query, tableData.TableState.SearchFilter);

            IQueryable<Task> taskQuery;

            // In tree mode the export lists sorted root tasks (tasks with no parent) that have at
            // least one filtered task in their tree.
            if (tree)
            {
                // Expression trees capture the variable, not its value. This copy keeps the root
                // lookup bound to the filtered query after query is reassigned to taskQuery below.
                var validateQuery = query;

                taskQuery = db.Tasks.Where(t => t.ParentId == null && validateQuery.Any(x => x.RootId == t.Id));

                taskQuery = _taskListService.Sorting(db, taskQuery, orderingString, identity,
                    tableState.Columns.OfType<TaskCustomColumn>()
                        .DistinctBy(x => x.Id).ToArray());

                // Holds the ids of the filtered tasks whose root is in the tree result. It is
                // computed before query is replaced.
                tableData.ViewableIds = query.Where(x => taskQuery.Any(t => t.Id == x.RootId)).Select(x => x.Id).ToArray();
                query = taskQuery;
            }
            else
            {
                query = _taskListService.Sorting(db, query, orderingString, identity,
                    tableState.Columns.OfType<TaskCustomColumn>()
                        .DistinctBy(x => x.Id).ToArray());
            }

            // Materialises the ids asynchronously only when the query supports IAsyncEnumerable;
            // otherwise it enumerates synchronously.
            var qIds = query is IAsyncEnumerable<Models.Task> ? 
                await query.Select(s => s.Id).ToListAsync() : 
                query.Select(s => s.Id).ToList();
            await OnExcelProgress(tokenModel, qIds.Count + 2, 0);

            var toTake = 2000;
            // For example, 4500 ids give 1 + 2 = 3 batches of 2000, 2000 and 500. Exactly 4000 ids
            // also give 3 iterations, and the last one has an empty id list.
            var iterations = 1 + qIds.Count / toTake;

            // The same dictionary is passed to every TaskDetailsForExcel call, so all batches
            // share it.
            var chosenServices = new Dictionary<int, string>();

            Func<object, TableState, bool, NameValueCollection> baseActionsModifier =
                (tb, tableState, ignoreDetails) =>
                    ActionColumnService.GetTaskActions(tb, tableState, serviceType, identity, ignoreDetails);

            Action<AlraNixDataContext, TableState, object, DataRow> specActionsModifier = (db, state, item, row) =>
                AddActionColumn(db, state, item, row, identity);

            DataTable dataTable = null;

            var taskDetails = new List<TaskDetails>();

            for (var i = 0; i < iterations; i++)
            {
                var ids = qIds.Skip(i * toTake).Take(toTake).ToList();

                var taskBaseQuery = db.Tasks.Where(s => ids.Contains(s.Id));

                var taskDetailsNext = await _taskListService.TaskDetailsForExcel(db, taskBaseQuery, tableState, serviceId, 
                    userTimeZoneId, identity, chosenServices, ids);

                // Puts the batch back into the sorted id order, because the details query does not
                // keep it. IndexOf scans the list once for each row.
                taskDetailsNext = taskDetailsNext.OrderBy(x => ids.IndexOf(x.Id)).ToList();

                taskDetails.AddRange(taskDetailsNext);

                // Cancellation is checked after each batch. Returning here leaves the token's
                // Stream unset.
                if (tokenModel?.Token?.IsCancellationRequested == true)
                    return null;

                await OnExcelProgress(tokenModel, qIds.Count, taskDetails.Count);
            }

            // Rows are built in one pass from all collected details once every batch has loaded.
            dataTable = _tableDataService.GetDataTable(
                db,
                taskDetails.AsQueryable(),
                tableState,
                true,
                baseActionsModifier,
                specActionsModifier);

            PrepareDataTable(db, tableState, identity, true, ref dataTable);

            tableData.Data = dataTable;
            tableData.CountOnPage = dataTable.Rows.Count;
            // PageCount stays 1 in this method, so totals are always calculated here.
            if (tableData.PageCount <= 1)
                tableData.Total = _tableDataService.CalculateTotal(taskDetails.AsQueryable(), dataTable, tableState);
            
            await OnExcelProgress(tokenModel, qIds.Count, taskDetails.Count);

            if (tokenModel?.Token?.IsCancellationRequested == true)
                return null;

            tableData.TaskIssuanceOfSearch = TAKE_CHOSEN_SERVICE;

            var newService = new NewExcelService();

            tableData.Filter = filter;

            // Only the visible columns are written, together with the totals computed above.
            var excelStream = newService.ExportTable(tableData.Data, tableState.VisibleColumns, tableData.Total);

            if (tokenModel != null)
            {
                tokenModel.Stream = excelStream;
                tokenModel.IsSuccess = true;

                // Checked again after the stream and IsSuccess are set on the token, so a late
                // cancellation still returns null.
                if (tokenModel?.Token?.IsCancellationRequested == true) return null;

                await OnExcelProgress(tokenModel, qIds.Count, qIds.Count);
            }

            return excelStream;
        }

        catch (Exception ex)
        {
            // On failure the token records the exception, is taken out of pause and has IsSuccess
            // set to true. The error is then rethrown, wrapped with the same message.
            if (tokenModel != null)
            {
                tokenModel.Exception = ex;
                tokenModel.IsPause = false;
                tokenModel.IsSuccess = true;
            }
            throw new Exception(ex.Message, ex);
        }
    }
}

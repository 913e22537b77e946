/*
 * Fills the report's DataTable with one row per task from the query. A group-header row is
 * inserted whenever the computed group name changes, and a totals row is added at the end. Each
 * task becomes a details object through FillRowAsync, is formatted by FormatRow and is copied cell
 * by cell by its position among the visible columns. Progress is pushed through OnProgressing
 * unless the output is Excel. Asset text is shown only when the user's role may view the task
 * type's assets field.
 */
using System;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Xml.Linq;
using AlraNix.Common.Helpers;
using AlraNix.Common.Table;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.ReportModels;
using AlraNix.Domain.ViewModels;
using AlraNix.Domain.ViewModels.Table;
using AlraNix.Security;
using LinqKit;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Npgsql;
using Task = System.Threading.Tasks.Task;

namespace AlraNix.Domain.Services
{
    public partial class TaskReportService : BaseReportService<Models.Task, TaskReportParam>
    {
        protected override async Task FillDataTable(AlraNixDataContext dc, ReportViewModel<TaskReportParam> vm, IAlraNixPrincipal principal, IQueryable query)
        {
            // Falls back to the table data service's formatter only when none was assigned, so a
            // preset FormatRow is kept.
            if (FormatRow == null)
                FormatRow = _tableDataService.FormatRow;

            UserFields = await dc.UserFields.ToListAsync();
            // Reuses a table already on the view model, so rows are appended to its existing
            // columns.
            var dt = vm.TableData.Data ?? new DataTable();
            vm.TableData.Data = dt;
            Column[] visibleColumns = vm.TableData.TableState.VisibleColumns;
            var systemColumns = vm.TableData.TableState.SystemColumns;
            var primaryKeyNum = vm.TableData.TableState.PrimaryKey;

            var identity = principal.Identity as IAlraNixIdentity;

            try
            {
                var priorities = await dc.Priorities.ToListAsync();
                // Only Id, the mapped name and Path are fetched from the database; names are
                // resolved to the current language after loading.
                var services = (await dc.Services.Select(s => new { s.Id, s.NameXmlMapped, s.Path }).ToListAsync()).Select(s => new IdNameParentId { Id = s.Id, Name = s.NameXmlMapped?.GetCurrentLanguageText(), Path = s.Path }).ToList();

                if (query is not null)
                {
                    // Holds the raw name of the previous group, so consecutive tasks with the same
                    // group share one header row.
                    string lastDetails = null;
                    ///Получаем свойства детали для защиты при форматировании
                    var taskDetailsFormat = typeof(TaskDetails).GetProperties();
                    var user = await dc.Users.FirstOrDefaultAsync(s => s.Id == identity.Id);
                    // The service desk path is computed only for Excel export and is empty
                    // otherwise.
                    var serviceDeskPath = _isExcel ? user.GetServiceDeskPath().TrimEnd('/') : "";
                    // For each task type, loads the assets main field's permission for the current
                    // user's role; it is null when that role has no entry.
                    var mainFields = await dc.TaskTypeMainFields.Where(p => p.MainField == (int)TaskMainFieldsEnum.Assets).Select(s => new { s.TaskTypeId, FiedlRolePermision = s.TaskTypeMainFieldPermissions.FirstOrDefault(c => c.RoleId == user.RoleId) }).ToListAsync();
                    foreach (var q in query.Cast<TaskReportViewModel>().ToList())
                    {
                        ///Формируем деталь
                        var detailsVm = q;
                        // This row is created up front. If a group header is needed, it becomes
                        // the header and a fresh row is created for the task.
                        var groupColumn = vm.TableData.Data.NewRow();

                        var details = await FillRowAsync(detailsVm, principal, dc, services, priorities, vm, serviceDeskPath);

                        // Assets are blanked when the permission check fails, and the empty string
                        // then skips the block below.
                        details.Assets = IsCanViewAssets(mainFields.FirstOrDefault(c => c.TaskTypeId == details.TypeId)?.FiedlRolePermision) ? details.Assets : "";

                        if (vm.TableData.Data.Columns.Contains("Assets") && detailsVm.ActualAssets is not null && details.Assets != "")
                        {
                            // Asset names come from the Name attribute of every descendant of the
                            // asset XML; for Excel, tags are stripped from each name.
                            details.Assets = _isExcel ? string.Join(", ", detailsVm.ActualAssets.ToXElement().Descendants().Select(a => FormatHelper.RemoveTags(a.Attribute("Name").Value))) : string.Join(", ", detailsVm.ActualAssets.ToXElement().Descendants().Select(a => a.Attribute("Name").Value));
                            groupColumn["Assets"] = new ElvetixTableColumnData { Value = details.Assets };
                        }

                        var groupname = GetGroupName(td: details, param: vm.Param, priorities: priorities, services: services, principal: principal);

                        if (groupname is not null && vm.Param.GroupField != TaskReportParam.GroupFieldEnum.None)
                        {
                            if (lastDetails != groupname)
                            {
                                lastDetails = groupname;
                                // The header shows whatever GetGroupValueAsync returns for this
                                // group, while lastDetails keeps the raw name for the comparison.
                                var calcSum = await GetGroupValueAsync(dc, details, groupname, fullQuery, vm);
                                groupname = calcSum;
                                if (!_isExcel)
                                    await OnProgressing(vm.TableData.Data.Rows.Count + 1, 1, groupname, false, false, true);

                                groupColumn["grouptext"] = new ElvetixTableColumnData { Value = groupname };
                                vm.TableData.Data.Rows.Add(groupColumn);
                                groupColumn = vm.TableData.Data.NewRow();
                            }

                        }

                        var formattedRow = FormatRow(details, vm.TableData.TableState, _isExcel);
                        // k is advanced even for skipped columns, so each cell index stays aligned
                        // with its position in visibleColumns.
                        int k = 0;
                        foreach (Column column in visibleColumns)
                        {
                            if (column is TaskCustomColumn || !formattedRow.AllKeys.Contains(column.Id))
                            {
                                k++;
                                continue;
                            }


                            // ParseFormat receives the formatter's text together with the details
                            // and their property list.
                            string displayValue = LINQHelper.ParseFormat(formattedRow[column.Id], details, taskDetailsFormat);

                            if (column is not null && column.IsReplaceHtml && !_isExcel)
                            {
                                // In HTML output, newlines become line breaks and
                                // non-breaking-space entities are removed.
                                displayValue = displayValue.Replace("\n", "<br/>").Replace("&nbsp;", "");
                            }

                            groupColumn[k] = new ElvetixTableColumnData { Value = displayValue };

                            k++;
                            if (!_isExcel)
                                await OnProgressing(RowPos: vm.TableData.Data.Rows.Count + 1, ColPos: k, Value: displayValue);

                        }

                        vm.TableData.Data.Rows.Add(groupColumn);
                        // RowAdded runs after the row is already in the table, so Rows.Count
                        // includes it and the progress calls below use Count rather than Count +
                        // 1.
                        await RowAdded(dc, vm, principal, details, groupColumn);
                        k = 0;
                        var columnForDrop = new string[] { "hours", "price", "hoursminutes", "expensesdate", nameof(TaskDetails.Lifetime), nameof(TaskDetails.ExecutorCompany), nameof(TaskDetails.ClientReactionTimeFact), nameof(TaskDetails.ClearResolutionTimeFact), nameof(TaskDetails.ResolutionTimeFact) };
                        foreach (Column column in visibleColumns)
                        {
                            k++;
                            // When exporting to Excel this always continues; otherwise it reports
                            // only custom columns and the ids listed above.
                            if (column is not TaskCustomColumn && !columnForDrop.Contains(column.Id) || _isExcel)
                                continue;

                            await OnProgressing(RowPos: vm.TableData.Data.Rows.Count, ColPos: k, Value: (groupColumn[column.Id] as ElvetixTableColumnData)?.Value);
                        }
                    }

                }

                // The totals row is added even when query is null, and its label is a resource
                // text chosen by output type.
                var totalText = await GetGroupValueAsync(dc, null, _isExcel ? ResourceHelper.GeneralResource("Reports.TotalExcel") : ResourceHelper.GeneralResource("Reports.TotalBig"), fullQuery, vm);

                var tr = vm.TableData.Data.NewRow();
                vm.TableData.Data.Rows.Add(tr);
                tr["grouptext"] = new ElvetixTableColumnData { Value = totalText };
                var tableData = vm.TableData;
                // This final call signals completion and carries the total text and the paging
                // figures.
                await OnProgressing(null, null, null, true, _isExcel, Data: new { TableData = totalText, tableData.Count, tableData.Page, tableData.PageSize, tableData.PageCount });
            }
            catch (Exception ex)
            {
                // Errors are stored on the view model and sent as a progress message instead of
                // being rethrown, so rows added so far stay in the table.
                vm.Exception = ex;
                await OnProgressing(Message: ex.Message, exception: ex);
            }

        }
    }
}

/*
 * Fills the computed cells of one task's report row after the base report service has added that
 * row. The cells are expense hours and cost (narrowed by an active expenses-date or manual expense
 * filter), lifetime, executor companies, three measured time facts, and extended fields. Expense
 * cells depend on visible columns, while the other cells depend on the row's table columns. Each
 * block queries the data context for this task alone, so every present column adds database round
 * trips per row. Excel output gets plain text, and other output gets HTML markup.
 */
using System;
using System.Data;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Net;
using System.Security.Principal;
using AlraNix.Common.Helpers;
using AlraNix.Common.Table;
using AlraNix.Domain.Filters;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using AlraNix.Domain.ViewModels.Table;
using AlraNix.Security;
using Microsoft.EntityFrameworkCore;

namespace AlraNix.Domain.Services
{
    /// <summary>
    /// Сервис для генерации отчета по заявкам
    /// </summary>
    public partial class TaskReportService : BaseReportService<Task, TaskReportParam>
    {
        protected override async System.Threading.Tasks.Task RowAdded(AlraNixDataContext dc, ReportViewModel<TaskReportParam> vm, IAlraNixPrincipal principal, object _entity, DataRow dr)
        {
            var entity = (TaskDetails)_entity;
            var tableState = vm.TableData.TableState;
            var identity = principal.Identity as IAlraNixIdentity;
            var dataTable = dr.Table;
            // The settings key match ignores case through ToLower, and this lookup runs again for
            // every row.
            var tz = await dc.Settings.Where(s => s.Key.ToLower() == "timezone").Select(s => s.Value).FirstOrDefaultAsync();
            var columns = tableState.VisibleColumns;
            // The user's own time zone wins, and the stored setting is only a fallback.
            var serviceTimeZone = identity.TimeZoneId ?? tz;

            #region expenses

            string[] forExpenses = { "hours", "price", "hoursminutes" };

            // The query is built only when at least one expense column is visible, otherwise it
            // stays null. The blocks below use it only under checks for those same columns.
            var iqTaskExpense = columns.Any(c => forExpenses.Contains(c.Id.ToLower()))
                ? dc.TaskExpenses.Where(te => te.TaskId == entity.Id)
                : null;

            //Если есть дата расходов - фильтруем записи, оставляем расходы, попавшие в интервал
            var expensesDateFilter = vm.TableData.Filter.Conditions.SingleOrDefault(c => c.Column == "expensesdate" && c.Active);
            // SingleOrDefault throws if more than one active expenses-date condition exists.
            if (expensesDateFilter != null)
            {
                var ed = expensesDateFilter as TaskExpensesDateFilterCondition;
                if (columns.Any(c => c.Id.ToLower() == "hours"))
                {
                    dr["hours"] = new ElvetixTableColumnData { Value = Convert.ToDouble(ed.FilterExpenses(iqTaskExpense.AsQueryable()).Sum(e => ((decimal?)e.Minutes / 60))).ToString("0.0") };
                }
                if (columns.Any(c => c.Id.ToLower() == "price"))
                {
                    // Cost is minutes times rate over 60, so 90 minutes at rate 40 gives 60, shown
                    // as "60.00".
                    dr["price"] = new ElvetixTableColumnData { Value = Convert.ToDouble(ed.FilterExpenses(iqTaskExpense.AsQueryable()).Sum(e => ((decimal?)e.Minutes * e.Rate) / 60)).ToString("0.00") };
                }
                if (columns.Any(c => c.Id.ToLower() == "hoursminutes"))
                {
                    // The raw decimal sum is passed here, so for no matching expenses the helper
                    // receives null rather than 0.
                    dr["hoursminutes"] = new ElvetixTableColumnData { Value = FormatHelper.HoursToHoursMinutes(ed.FilterExpenses(iqTaskExpense.AsQueryable()).Sum(e => ((decimal?)e.Minutes / 60))) };
                }
            }

            var manualFilter = vm.TableData.Filter.Conditions.SingleOrDefault(c => c.Column == "manual" && c.Active) as ReportsManualFilter<Task>;
            // A manual filter affects expense cells only when it is flagged as an expense filter.
            if (manualFilter is { IsExpanses: true })
            {
                // This turns a task-level predicate into one on expenses, so
                // "TaskExpenses.Any(Minutes > 30)" becomes "Minutes > 30".
                var s = manualFilter.GetValue().Replace("TaskExpenses.Any(", "");
                if (s[^1] == ')')
                    s = s[..^1];

                if (columns.Any(c => c.Id.ToLower() == "hours"))
                {
                    // Where(string) is parsed by System.Linq.Dynamic.Core. Because this block runs
                    // after the date filter, it overwrites hours and price when both filters are
                    // active, but it never recomputes hoursminutes.
                    dr["hours"] = new ElvetixTableColumnData { Value = Convert.ToDouble(iqTaskExpense.AsQueryable().Where(s).Sum(e => ((decimal?)e.Minutes / 60))).ToString("0.0") };
                }
                if (columns.Any(c => c.Id.ToLower() == "price"))
                {
                    dr["price"] = new ElvetixTableColumnData { Value = Convert.ToDouble(iqTaskExpense.AsQueryable().Where(s).Sum(e => ((decimal?)e.Minutes * e.Rate) / 60)).ToString("0.00") };
                }
            }
            #endregion

            #region lifetime

            if (dataTable.Columns.Contains("Lifetime"))
            {
                // Расчет общего времени работы над заявкой
                var lifetimes = await dc.TaskLifetimes.Where(s => s.TaskId == entity.Id).ToListAsync();
                // The user is cached in a field, so it is loaded once and reused for later rows.
                currUser ??= await dc.Users.FirstOrDefaultAsync(s => s.Id == identity.Id);

                // Both branches return a dictionary keyed by task id; only the produced form
                // differs between Excel and screen output.
                if (_isExcel)
                {
                    var lifetimesStrings = AlraNix.Domain.Models.Task.GetLifetimesString(lifetimes, currUser, new[] { entity.Id });
                    dr["Lifetime"] = new ElvetixTableColumnData { Value = lifetimesStrings[entity.Id] };
                }
                else
                {
                    var lifetimesStrings = AlraNix.Domain.Models.Task.GetLifetimes(lifetimes, currUser, new[] { entity.Id });
                    dr["Lifetime"] = new ElvetixTableColumnData { Value = lifetimesStrings[entity.Id] };
                }
            }
            #endregion

            #region executor company

            if (dataTable.Columns.Contains("ExecutorCompany"))
            {
                // Distinct keeps one entry per company when several executors share it.
                var users = await dc.TaskExecutors.Where(s => s.TaskId == entity.Id)
                    .Select(s => new
                    {
                        Name = s.User.Company.Name,
                        FullName = s.User.Company.FullName,
                    }).Distinct().ToListAsync();

                if (_isExcel)
                {
                    dr["ExecutorCompany"] = new ElvetixTableColumnData { Value = string.Join(", ", users.Select(s => s.FullName)) };
                }
                else
                {
                    // Both names are HTML-encoded before being placed in markup, and the full name
                    // becomes a hover title.
                    dr["ExecutorCompany"] = new ElvetixTableColumnData { Value = string.Join(", ", users.Select(s => $@"<span title=""{WebUtility.HtmlEncode(s.FullName)}"">{WebUtility.HtmlEncode(s.Name)}</span>")) };
                }
            }

            #endregion

            #region ClientReactionTimeFact
            if (dataTable.Columns.Contains("ClientReactionTimeFact"))
            {
                // The third argument selects which measurement is taken, and each time-fact column
                // uses its own value. The result in minutes is formatted as hours and minutes.
                var time = FormatHelper.MinutesToHoursMinutes(await GetResultTimeByTaskHistories(dc, entity.Id, 2, false));
                dr["ClientReactionTimeFact"] = new ElvetixTableColumnData { Value = time };
            }
            #endregion

            #region ClearResolutionTimeFact
            if (dataTable.Columns.Contains("ClearResolutionTimeFact"))
            {
                var time = FormatHelper.MinutesToHoursMinutes(await GetResultTimeByTaskHistories(dc, entity.Id, 1, false));
                dr["ClearResolutionTimeFact"] = new ElvetixTableColumnData { Value = time };
            }
            #endregion

            #region ResolutionTimeFact
            if (dataTable.Columns.Contains("ResolutionTimeFact"))
            {
                var time = FormatHelper.MinutesToHoursMinutes(await GetResultTimeByTaskHistories(dc, entity.Id, 0, false));
                dr["ResolutionTimeFact"] = new ElvetixTableColumnData { Value = time };
            }
            #endregion

            // Extended fields are written last, after the built-in cells, using the resolved
            // service time zone.
            await GenerateExtendedFields(dc, entity, serviceTimeZone, dr);
            GenerateExtendedUserFields(UserFields, entity, serviceTimeZone, ref dr);
        }
    }
}

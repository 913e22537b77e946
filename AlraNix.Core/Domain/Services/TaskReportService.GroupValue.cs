/*
 * Builds the summary label for one group of a task report: it narrows the report's task query to
 * the tasks that share the sample task's group key, then appends the totals that the report
 * parameters ask for. GroupField picks how the query is narrowed. For date fields, the sample
 * task's date is widened to a whole period chosen by DateGroupField. Every total runs as its own
 * query against that same narrowed query. Hours and price are summed from expense rows instead of
 * task totals when an active expenses-date or manual expenses filter is present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.Filters;
using Microsoft.EntityFrameworkCore;
using AlraNix.Domain.ViewModels;
using AlraNix.Domain.Extensions;
using AlraNix.Domain.ReportModels;
using System.Linq.Dynamic.Core;
using AlraNix.Common.Helpers;
using System.Threading.Tasks;

namespace AlraNix.Domain.Services;

public partial class TaskReportService : BaseReportService<Models.Task, TaskReportParam>
{
    /// <summary>
    /// Returns "groupName (part; part; ...)". When task is null no narrowing is applied, so the
    /// totals cover all of fullQuery.
    /// </summary>
    protected async Task<string> GetGroupValueAsync(AlraNixDataContext dc, TaskReportViewModel task, string groupName,
        IQueryable<Models.Task> fullQuery, ReportViewModel<TaskReportParam> vm)
    {
        // Assigned only in the date cases, and captured by the query lambdas built there.
        DateTime startPeriod;
        DateTime finishPeriod;
        if (task != null)
        {
            var servicePath = task.GroupPath;
            List<int> companyIds;
            switch (vm.Param.GroupField)
            {
                case TaskReportParam.GroupFieldEnum.Service:
                    // A prefix match on the service path, so every service whose path begins with
                    // the group's path is counted together with it.
                    fullQuery = fullQuery.Where(s => s.Service.Path.StartsWith(servicePath));
                    break;
                case TaskReportParam.GroupFieldEnum.TaskType:
                    fullQuery = fullQuery.Where(s => s.TypeId == task.TypeId);
                    break;
                case TaskReportParam.GroupFieldEnum.Creator:
                    fullQuery = fullQuery.Where(s => s.CreatorId == task.CreatorId);
                    break;
                case TaskReportParam.GroupFieldEnum.CreatorCompany:
                    {
                        // Company ids are loaded into memory first, so the following Contains runs
                        // against a fixed list of ids; companies are matched by path prefix in the
                        // same way as services.
                        companyIds = await dc.Companies
                            .Where(s => s.Path.StartsWith(task.GroupPath))
                            .Select(s => s.Id)
                            .ToListAsync();
                        fullQuery = fullQuery.Where(s => companyIds.Contains(s.Creator.CompanyId));
                        break;
                    }
                case TaskReportParam.GroupFieldEnum.Editor:
                    // A null editor on the sample task forms the group of tasks that have no
                    // editor.
                    fullQuery = task.EditorId == null 
                        ? fullQuery.Where(s => s.EditorId == null) 
                        : fullQuery.Where(s => s.EditorId != null && s.EditorId == task.EditorId);
                    break;
                case TaskReportParam.GroupFieldEnum.Evaluation:
                    fullQuery = task.EvaluationId == null 
                        ? fullQuery.Where(s => s.EvaluationId == null) 
                        : fullQuery.Where(s => s.EvaluationId != null && s.EvaluationId == task.EvaluationId);
                    break;
                // Here GroupId is a coordinator's user id. A task with several coordinators
                // matches several groups, and null matches tasks with no coordinators at all.
                case TaskReportParam.GroupFieldEnum.Coordinators:
                    fullQuery = task.GroupId == null 
                        ? fullQuery.Where(s => !s.TaskCoordinators.Any()) 
                        : fullQuery.Where(s => s.TaskCoordinators.Any(ss => ss.UserId == task.GroupId));
                    break;
                case TaskReportParam.GroupFieldEnum.Executors:
                    fullQuery = task.GroupId == null 
                        ? fullQuery.Where(s => !s.TaskExecutors.Any()) 
                        : fullQuery.Where(s => s.TaskExecutors.Any(ss => ss.UserId == task.GroupId));
                    break;
                // GroupId is compared with the executor's company id; null matches tasks with no
                // executors, not executors without a company.
                case TaskReportParam.GroupFieldEnum.ExecutorsCompany:
                    fullQuery = task.GroupId == null 
                        ? fullQuery.Where(s => !s.TaskExecutors.Any()) 
                        : fullQuery.Where(s => s.TaskExecutors.Any(ss => ss.User.CompanyId == task.GroupId));
                    break;
                case TaskReportParam.GroupFieldEnum.Category:
                    fullQuery = task.GroupId == null 
                        ? fullQuery.Where(s => !s.TaskCategories.Any()) 
                        : fullQuery.Where(s => s.TaskCategories.Any(ss => ss.CategoryId == task.GroupId));
                    break;
                case TaskReportParam.GroupFieldEnum.Created:
                    // The DateGroupField value is passed as an int to pick the period; BeginOfDay
                    // and EndOfDay stretch the bounds to whole days, so both ends are inclusive.
                    startPeriod = task.Created.GetFirstDate(Convert.ToInt32((int)vm.Param.DateGroupField)).BeginOfDay();
                    finishPeriod = task.Created.GetLastDate(Convert.ToInt32((int)vm.Param.DateGroupField)).EndOfDay();
                    fullQuery = fullQuery.Where(s => s.Created >= startPeriod && s.Created <= finishPeriod);
                    break;
                case TaskReportParam.GroupFieldEnum.ReactionDate:
                    // A missing reaction date groups all tasks without one instead of building a
                    // period.
                    if (task.ReactionDate != null)
                    {
                        startPeriod = task.ReactionDate.Value.GetFirstDate(Convert.ToInt32((int)vm.Param.DateGroupField)).BeginOfDay();
                        finishPeriod = task.ReactionDate.Value.GetLastDate(Convert.ToInt32((int)vm.Param.DateGroupField)).EndOfDay();
                        fullQuery = fullQuery.Where(s => s.ReactionDate != null && s.ReactionDate.Value >= startPeriod && s.ReactionDate.Value <= finishPeriod);
                    }
                    else
                    {
                        fullQuery = fullQuery.Where(s => s.ReactionDate == null);
                    }
                    break;
                case TaskReportParam.GroupFieldEnum.Priority:
                    // The null-forgiving operator only affects compiler warnings; the value is
                    // compared as it is.
                    fullQuery = fullQuery.Where(s => s.PriorityId == task.PriorityId!);
                    break;
                case TaskReportParam.GroupFieldEnum.Deadline:
                    if (task.Deadline != null)
                    {
                        startPeriod = task.Deadline.Value.GetFirstDate(Convert.ToInt32((int)vm.Param.DateGroupField)).BeginOfDay();
                        finishPeriod = task.Deadline.Value.GetLastDate(Convert.ToInt32((int)vm.Param.DateGroupField)).EndOfDay();
                        fullQuery = fullQuery.Where(s => s.Deadline != null && s.Deadline.Value >= startPeriod && s.Deadline.Value <= finishPeriod);
                    }
                    else
                    {
                        fullQuery = fullQuery.Where(s => s.Deadline == null);
                    }
                    break;
                case TaskReportParam.GroupFieldEnum.Status:
                    fullQuery = fullQuery.Where(s => s.StatusId == task.StatusId!);
                    break;
                case TaskReportParam.GroupFieldEnum.Changed:
                    if (task.Changed != null)
                    {
                        startPeriod = task.Changed.Value.GetFirstDate(Convert.ToInt32((int)vm.Param.DateGroupField)).BeginOfDay();
                        finishPeriod = task.Changed.Value.GetLastDate(Convert.ToInt32((int)vm.Param.DateGroupField)).EndOfDay();
                        fullQuery = fullQuery.Where(s => s.Changed != null && s.Changed.Value >= startPeriod && s.Changed.Value <= finishPeriod);
                    }
                    else
                    {
                        fullQuery = fullQuery.Where(s => s.Changed == null);
                    }
                    break;
                case TaskReportParam.GroupFieldEnum.Closed:
                    if (task.Closed != null)
                    {
                        startPeriod = task.Closed.Value.GetFirstDate(Convert.ToInt32((int)vm.Param.DateGroupField)).BeginOfDay();
                        finishPeriod = task.Closed.Value.GetLastDate(Convert.ToInt32((int)vm.Param.DateGroupField)).EndOfDay();
                        fullQuery = fullQuery.Where(s => s.Closed != null && s.Closed.Value >= startPeriod && s.Closed.Value <= finishPeriod);
                    }
                    else
                    {
                        fullQuery = fullQuery.Where(s => s.Closed == null);
                    }
                    break;
            }
        }

        var reportNames = new List<string>();
        // The task count is always the first part of the label, whatever flags are set.
        reportNames.Add($"{ResourceHelper.GeneralResource("Reports.GroupTotal")}: {await fullQuery.CountAsync()}");

        if (vm.Param.IsGroupReaction)
        {
            // Only tasks whose flag is exactly true are counted, so a null flag counts as not
            // overdue.
            var reactionOverdueCount = fullQuery.Count(i => i.ReactionOverdue == true);
            reportNames.Add($"{ResourceHelper.GeneralResource("Reports.GroupReaction")}: {reactionOverdueCount}");
        }

        if (vm.Param.IsGroupResolution)
        {
            var resolutionOverdueCount = fullQuery.Count(i => i.ResolutionOverdue == true);
            reportNames.Add($"{ResourceHelper.GeneralResource("Reports.GroupExecution")}: {resolutionOverdueCount}");
        }

        var filter = vm.Filter;
        if (vm.Param.IsGroupHours)
        {
            decimal? fullHours;
            // SingleOrDefault expects at most one active condition with this column and throws if
            // there are more.
            var manualFilter =
                filter.Conditions.SingleOrDefault(c => c.Column == "manual" && c.Active) as ReportsManualFilter<Models.Task>;
            // Expense-based sums are used when either an active expenses-date condition or a
            // manual filter marked IsExpanses exists.
            if (filter.Conditions.SingleOrDefault(c => c.Column == "expensesdate" && c.Active) != null ||
                (manualFilter != null && manualFilter.IsExpanses))
            {
                // When both are present, the expenses-date condition wins and the manual filter is
                // ignored.
                if (filter.Conditions.SingleOrDefault(c => c.Column == "expensesdate" && c.Active) != null)
                {
                    var needFilter = filter.Conditions.SingleOrDefault(c => c.Column == "expensesdate" && c.Active) as
                        TaskExpensesDateFilterCondition;

                    // Minutes are cast to decimal before dividing, so 90 minutes gives 1.5 hours
                    // rather than a truncated 1.
                    fullHours = needFilter!.FilterExpenses(fullQuery.SelectMany(s => s.TaskExpenses)).Sum(e => ((decimal?)e.Minutes) / 60);
                }
                else
                {
                    // Turns the manual task-level condition into one on expense rows for Dynamic
                    // LINQ, for example "TaskExpenses.Any(Minutes > 30)" becomes "Minutes > 30".
                    // Every occurrence of the prefix is removed, but only one trailing parenthesis
                    // is dropped.
                    var whereString = manualFilter!.GetValue().Replace("TaskExpenses.Any(", "");
                    if (whereString[whereString.Length - 1] == ')')
                    {
                        whereString = whereString.Substring(0, whereString.Length - 1);
                    }

                    fullHours = fullQuery
                       .SelectMany(x => x.TaskExpenses).Where(whereString).Sum(e => ((decimal?)e.Minutes) / 60);
                }
            }
            else
            {
                // Without an expense filter, the task's own Hours value is summed.
                fullHours = fullQuery.Sum(t => t.Hours);
            }
            // A null sum, which occurs when there are no rows, is shown as "0:00".
            reportNames.Add($"{ResourceHelper.GeneralResource("Reports.GroupHours")}: {(fullHours != null ? fullHours.Value.FormatDecimalToTime(true) : "0:00")}");
        }

        if (vm.Param.IsGroupPrice)
        {
            decimal? fullPrice;
            var manualFilter =
                filter.Conditions.SingleOrDefault(c => c.Column == "manual" && c.Active) as ReportsManualFilter<Models.Task>;
            if (filter.Conditions.SingleOrDefault(c => c.Column == "expensesdate" && c.Active) != null ||
                (manualFilter != null && manualFilter.IsExpanses))
            {
                if (filter.Conditions.SingleOrDefault(c => c.Column == "expensesdate" && c.Active) != null)
                {
                    var needFilter = filter.Conditions.SingleOrDefault(c => c.Column == "expensesdate" && c.Active) as
                        TaskExpensesDateFilterCondition;

                    // Cost is minutes times rate, divided by 60. For example, 90 minutes at rate
                    // 20 gives 30.
                    fullPrice = needFilter!.FilterExpenses(fullQuery.SelectMany(s => s.TaskExpenses)).Sum(e => ((decimal?)e.Minutes) * e.Rate / 60);
                }
                else
                {
                    var whereString = manualFilter!.GetValue().Replace("TaskExpenses.Any(", "");
                    if (whereString[whereString.Length - 1] == ')')
                    {
                        whereString = whereString.Substring(0, whereString.Length - 1);
                    }

                    fullPrice = fullQuery
                       .SelectMany(x => x.TaskExpenses).Where(whereString).Sum(e => ((decimal?)e.Minutes) * e.Rate / 60);
                }
            }
            else
            {
                fullPrice = fullQuery.Sum(t => t.Price);
            }

            // A null sum is shown as "0"; otherwise the value is shown with two decimal places.
            reportNames.Add($"{ResourceHelper.GeneralResource("Reports.GroupPrice")}: {(fullPrice != null ? fullPrice.Value.ToString("0.00") : "0")}");
        }

        if (vm.Param.IsGroupEvolution)
        {
            // Tasks without an evaluation are skipped. The average is taken over nullable values,
            // so an empty set gives null, which becomes 0.
            decimal avgEvation = fullQuery.Where(i => i.EvaluationId != null && i.Evaluation != null).Average(i => (decimal?)Convert.ToDecimal(i.Evaluation.Number)).GetValueOrDefault();
            reportNames.Add($"{ResourceHelper.GeneralResource("Reports.AverageEvaluation")}: {avgEvation.ToString("0.0")}");
        }

        if (vm.Param.GroupStatusIds.Count > 0)
        {
            var statuses = new StringBuilder();
            // With more than two statuses, the list starts on a new line.
            if (vm.Param.GroupStatusIds.Count > 2)
            {
                statuses.Append("\n");
            }

            statuses.AppendFormat("{0} - ", ResourceHelper.GeneralResource("Reports.ApplicationsInStatuses"));
            foreach (var sid in vm.Param.GroupStatusIds)
            {
                // Runs one count query for each selected status.
                var statusCount = fullQuery.Count(i => i.StatusId == sid);
                // The display name comes from the _statuses collection, not from the database
                // query.
                var statusName = _statuses.FirstOrDefault(s => s.Id == sid).Name;
                statuses.AppendFormat("{0}: {1} ", statusName, statusCount);
            }

            reportNames.Add(statuses.ToString());
        }

        // Each part has "<br/>" removed and commas replaced with dots. Numbers formatted with a
        // comma as the decimal separator, such as "12,50", therefore appear as "12.50". Commas in
        // the resource texts are replaced as well.
        return $"{groupName} ({string.Join("; ", reportNames.Select(s => s.Replace("<br/>", "").Replace(",", ".")))})";
    }
}

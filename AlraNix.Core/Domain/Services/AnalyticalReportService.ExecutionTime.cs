/*
 * Computes one analytics indicator for a set of tasks over a date interval and returns the value
 * together with a comma-separated string of the task ids behind it. A switch on the indicator name
 * picks one of four patterns: a plain count from GetIndicatorQueryByName, a time total from
 * TaskTimeHelper.GetResultTimeByTaskHistories, a percentage or average built from several
 * PreFilterData or indicator queries, or a sum over task expenses. The list of final status ids is
 * loaded into the _endStatusIds field only while it is null, so later calls on the same instance
 * reuse it. An unknown indicator name throws InvalidOperationException.
 */
using AlraNix.Domain.Enums;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using LinqKit;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Task = AlraNix.Domain.Models.Task;


namespace AlraNix.Domain.Services
{
    public partial class AnalyticalReportService : BaseReportService<Task, AnalyticalReportParam>
    {
        /// <summary>
        /// Item1 is boxed and its type depends on the case: int for plain counts, double for the
        /// average and the two percent cases that cast to double, decimal or nullable decimal for
        /// the others. itemId is only read by Hours and Budget.
        /// </summary>
        public async Task<Tuple<object, string>>
            GetExecutionTime(AlraNixDataContext dc, IQueryable<Task> tasks, string indicatorName,
                Interval<DateTime> interval, int itemId)
        {
            // Hours, Budget and AverageEvaluation append to this string with a leading comma, so
            // their id list starts with ",".
            string taskIds = "";
            // для расчета показателей показываем выполненные и закрытые задачи
            if (_endStatusIds == null)
                _endStatusIds = dc.GetStatuses().Where(s => s.IsFinal).Select(s => s.Id).ToList();

            switch (indicatorName)
            {
                // All these names share one path: the indicator query is applied, its ids are
                // loaded, and the value is their count. An empty result gives 0 and an empty id
                // string.
                case "NewTasksCount":
                case "TotalExecuted":
                case "OverdueExecution":
                case "CompletedOnTime":
                case "OverdueReaction":
                case "OverdueCount":
                case "ReOpen":
                case "CompletedImmediately":
                    tasks = GetIndicatorQueryByName(dc, indicatorName, tasks, interval);
                    var indicatorTaskIds = await tasks.Select(s => s.Id).ToListAsync();
                    taskIds = string.Join(",", indicatorTaskIds);

                    return Tuple.Create<object, string>(indicatorTaskIds.Count, taskIds);

                // Here and in the next two cases, isAverage false asks for a total, and the
                // condition argument is 1 here, 2 for ClientReactionTimeFact and 0 for
                // ResolutionTimeFact. taskIds goes by ref, so the helper fills the returned id
                // string.
                case "ClearResolutionTimeFact":
                    tasks = GetIndicatorQueryByName(dc, indicatorName, tasks, interval);
                    return Tuple.Create<object, string>(
                        TaskTimeHelper.GetResultTimeByTaskHistories(dc, tasks, interval, isAverage: false,
                        taskIds: ref taskIds, condition: 1), taskIds);

                case "ClientReactionTimeFact":
                    tasks = GetIndicatorQueryByName(dc, indicatorName, tasks, interval);
                    return Tuple.Create<object, string>(
                        TaskTimeHelper.GetResultTimeByTaskHistories(dc, tasks, interval, isAverage: false,
                        taskIds: ref taskIds, condition: 2), taskIds);

                case "ResolutionTimeFact":
                    tasks = GetIndicatorQueryByName(dc, indicatorName, tasks, interval);
                    return Tuple.Create<object, string>(
                        TaskTimeHelper.GetResultTimeByTaskHistories(dc, tasks, interval, isAverage: false,
                        taskIds: ref taskIds, condition: 0), taskIds);

                // The total comes from tasks pre-filtered as ClearResolutionTimeFact, but the
                // divisor is the count of the AverageTimeFact query. For example, a total of 30
                // over 4 tasks gives 7.5. When that query is empty the value is 0.
                case "AverageTimeFact":
                    var completedOnTimeTasks = PreFilterData(tasks, interval, ReportTypeEnum.ClearResolutionTimeFact);

                    // The conversion to double makes the later division floating point.
                    var whole = Convert.ToDouble(
                        TaskTimeHelper.GetResultTimeByTaskHistories(dc, completedOnTimeTasks, interval,
                            isAverage: false,
                        taskIds: ref taskIds, condition: 1));

                    tasks = GetIndicatorQueryByName(dc, indicatorName, tasks, interval);
                    var tasksIds = await tasks.Select(s => s.Id).ToListAsync();
                    // This overwrites the id string the helper wrote by ref, so only the
                    // AverageTimeFact task ids are returned.
                    taskIds = string.Join(",", tasksIds);

                    return Tuple.Create<object, string>(
                        tasksIds.Count != 0 ? whole / tasksIds.Count  : 0, taskIds);

                case "CompletedOnTimePercent":

                    // Count() runs synchronously, unlike the awaited query after it.
                    var onTimeCount = PreFilterData(tasks, interval, ReportTypeEnum.CompletedOnTime).Count();

                    tasks = GetIndicatorQueryByName(dc, indicatorName, tasks, interval);
                    var tasksByReolutionTimeSla = await tasks.Select(s => s.Id).ToListAsync();
                    taskIds = string.Join(",", tasksByReolutionTimeSla);

                    // Percentage of the indicator's tasks that were on time. For example, 3
                    // on-time tasks out of 4 gives 75. No tasks gives 0.
                    return Tuple.Create<object, string>(
                        tasksByReolutionTimeSla.Count > 0 ? (((double)onTimeCount) / ((double)tasksByReolutionTimeSla.Count) * 100) : 0, taskIds);

                case "ReactionInTimePercent":
                    var onTimeOverdueReactionCount = PreFilterData(tasks, interval, ReportTypeEnum.OverdueReaction).Count();

                    tasks = GetIndicatorQueryByName(dc, indicatorName, tasks, interval);
                    var reactionTaskIds = await tasks.Select(s => s.Id).ToListAsync();
                    taskIds = string.Join(",", reactionTaskIds);

                    // Percentage of reaction tasks that were not overdue. For example, 10 tasks
                    // with 2 overdue gives (10 - 2) / 10 * 100 = 80.
                    return Tuple.Create<object, string>(
                        reactionTaskIds.Count > 0 ? (((double)reactionTaskIds.Count - (double)onTimeOverdueReactionCount) / ((double)reactionTaskIds.Count) * 100) : 0, taskIds);

                // Executed and overdue task ids are loaded separately, and each list supplies one
                // term of the ratio.
                case "ITIL":
                    var executedTasks = await PreFilterData(tasks, interval, ReportTypeEnum.TotalExecuted).Select(s => s.Id).
                        ToListAsync();

                    var executed = Convert.ToDecimal(executedTasks.Count());

                    var tasksOverdueCount = await PreFilterData(tasks, interval, ReportTypeEnum.OverdueCount)
                        .Select(s=>s.Id).ToListAsync();

                    decimal overdueCount = Convert.ToDecimal(tasksOverdueCount.Count());

                    var executedIds = executedTasks.Union(tasksOverdueCount).Distinct().ToList();
                    taskIds = string.Join(",", executedIds);

                    return Tuple.Create<object, string>(
                        executed + overdueCount > 0 ? (executed / (executed + overdueCount) * 100) : 0 , taskIds);

                // A task found in several of the three lists adds to each term of the denominator
                // but appears only once in the id string.
                case "QualityOfService":

                    var tasksTotalExecutedIds =
                        (await PreFilterData(tasks, interval, ReportTypeEnum.TotalExecuted).
                            Select(s => s.Id).ToListAsync());

                    // Количество задач с превышением срока
                    var tasksOverdueReactionCount = (await PreFilterData(tasks, interval, ReportTypeEnum.OverdueReaction).
                        Select(s => s.Id).ToListAsync());


                    var tasksOverdueExecutionCount = (await PreFilterData(tasks, interval, ReportTypeEnum.OverdueExecution).
                        Select(s => s.Id).ToListAsync());

                    var tasksOverdueCountTotal = tasksOverdueReactionCount.Count();

                    decimal tasksTotalExecutedCount = Convert.ToDecimal(tasksTotalExecutedIds.Count());

                    decimal tasksOverdueCountResult = Convert.ToDecimal(tasksOverdueCountTotal);

                    decimal tasksOverdueExecutionCountResult = Convert.ToDecimal(tasksOverdueExecutionCount.Count());

                    var allTasks = tasksTotalExecutedIds.Union(tasksOverdueReactionCount)
                        .Union(tasksOverdueExecutionCount).Distinct().ToList();

                    taskIds = string.Join(",", allTasks);

                    // For example, 6 executed, 2 overdue reactions and 2 overdue executions give 6
                    // / 10 * 100 = 60.
                    return Tuple.Create<object, string>(
                        tasksTotalExecutedCount + tasksOverdueCountResult + tasksOverdueExecutionCountResult > 0 ?
                        (tasksTotalExecutedCount / (tasksTotalExecutedCount + tasksOverdueCountResult +
                                                    tasksOverdueExecutionCountResult) * 100) : 0, taskIds);

                // Uses the named indicator queries rather than PreFilterData. The id string holds
                // only the reopened tasks, not the executed ones in the denominator.
                case "ReOpenPercent":
                    var tasksByReOpen = await GetIndicatorQueryByName(dc, "ReOpen", tasks, interval).
                        Select(s => s.Id).ToListAsync();

                    var tasksTotalExecuted = await GetIndicatorQueryByName(dc, "TotalExecuted", tasks, interval).
                        Select(s => s.Id).ToListAsync();

                    var tasksTotalExecutedCountResult = Convert.ToDecimal(tasksTotalExecuted.Count());

                    var tasksByReOpenCount = Convert.ToDecimal(tasksByReOpen.Count());

                    var result = tasksByReOpen;

                    taskIds = string.Join(",", result);

                    // For example, 2 reopened out of 8 executed gives 25. No executed tasks gives
                    // 0, even when some tasks were reopened.
                    return Tuple.Create<object, string>(
                        tasksTotalExecutedCountResult > 0 ? (tasksByReOpenCount / tasksTotalExecutedCountResult * 100) : 0, taskIds);

                case "Hours":
                    // Expenses are kept when their date falls inside the interval, with both ends
                    // included.
                    var expensesQueryForHours = tasks.SelectMany(x => x.TaskExpenses.
                        Where(e => e.Date >= interval.Min && e.Date <= interval.Max));

                    // A positive itemId keeps only that user's expenses. Otherwise an expense
                    // counts only when its user is one of the executors of the task.
                    expensesQueryForHours = itemId > 0
                        ? expensesQueryForHours.Where(e => e.UserId == itemId)
                        : expensesQueryForHours.Where(e => e.Task.TaskExecutors.Any(te => te.UserId == e.UserId));

                    // Minutes are turned into hours, so 90 minutes gives 1.5. This sum runs
                    // synchronously.
                    var hours = expensesQueryForHours.
                        Sum(e => (decimal?)e.Minutes / 60);

                    // The ids here are every task in the input query, including tasks with no
                    // matching expense.
                    var taskIdsForHours = await tasks.Select(t => t.Id).ToListAsync();
                    taskIds += "," + string.Join(",", taskIdsForHours);

                    return Tuple.Create<object, string>(hours, taskIds);

                case "Budget":
                    var expensesQueryForBudget = tasks.SelectMany(x => x.TaskExpenses.
                        Where(e => e.Date >= interval.Min && e.Date <= interval.Max));

                    expensesQueryForBudget = itemId > 0
                        ? expensesQueryForBudget.Where(e => e.UserId == itemId)
                        : expensesQueryForBudget.Where(e => e.Task.TaskExecutors.Any(te => te.UserId == e.UserId));

                    // Cost is minutes times rate over 60. For example, 90 minutes at rate 20 gives
                    // 30.
                    var money = await expensesQueryForBudget.
                        SumAsync(e => (decimal?)e.Minutes * e.Rate / 60);

                    // Unlike Hours, the ids here come from the filtered expenses, so only tasks
                    // with a counted expense are listed.
                    var taskIdsForBudget = await expensesQueryForBudget.Select(t => t.TaskId).Distinct().ToListAsync();

                    taskIds += "," + string.Join(",", taskIdsForBudget);

                    return Tuple.Create<object, string>(money, taskIds);
                case "AverageEvaluation":
                    // The pre-filtered query is run three times: once for ids, once for the sum
                    // and once for the count.
                    var tasksWithEvaluation = PreFilterData(tasks, interval, ReportTypeEnum.AverageEvaluation);

                    // Tasks without an evaluation still appear in the id string, but the sum and
                    // count below skip them.
                    taskIds += "," + string.Join(",",tasksWithEvaluation.Select(t => t.Id).ToList());

                    var sumEvaluation = tasksWithEvaluation.Where(x => x.Evaluation != null).Sum(y => (decimal?)y.Evaluation.Number);

                    var countEvaluation = tasksWithEvaluation.Count(x => x.Evaluation != null);

                    // The average is the sum of evaluation numbers over the number of evaluated
                    // tasks. With none, the sum itself is returned instead of a quotient.
                    return Tuple.Create<object, string>(countEvaluation > 0 ? sumEvaluation / countEvaluation : sumEvaluation, taskIds);
                // Any name not handled above ends up here.
                default:

                    throw new InvalidOperationException($"parameter {indicatorName} not found");
            }
        }
    }
}

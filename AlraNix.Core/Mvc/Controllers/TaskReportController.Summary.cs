/*
 * Builds a one-line summary for a group of report tasks: the title, then figures in parentheses
 * separated by semicolons. Flags read from the report's request state choose which figures appear:
 * overdue reaction and resolution counts, total hours, total price, average evaluation and counts
 * per status. Hours and price come from expense records when an expense-date filter or an
 * expense-based manual filter is active, and otherwise from the tasks' own totals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text;
using AlraNix.Common;
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Filters;
using AlraNix.Domain.Models;
using AlraNix.Security;
using Microsoft.AspNetCore.Mvc;
using Task = AlraNix.Domain.Models.Task;

namespace AlraNix.Mvc.Controllers
{
	internal partial class TaskReportController : ReportController<AlraNixDataContext, Task>
	{
		/// <summary>
		/// Items are de-duplicated and turned into a list once, so the later counts and sums do not
		/// enumerate the caller's source again.
		/// </summary>
		private string GenerateSummary(AlraNixDataContext dc, string title, IEnumerable<Task> items)
		{
			StringBuilder mainTitle = new StringBuilder();
			StringBuilder details = new StringBuilder();

			// A flag counts as on only when its value is "true" in any letter case; a missing or
			// empty value leaves that figure out.
			string groupReaction = State["tb_gr_reaction"];
			string groupResolution = State["tb_gr_resolution"];
			string groupHours = State["tb_gr_hours"];
			string groupTime = State["tb_gr_price"];
			// This key holds a comma-separated list of status ids, and any non-empty value turns
			// the status section on.
			string groupStatus = State["tb_gr_sid"];
			string groupEvolution = State["tb_gr_evolution"];

			//отсекаем повторные вхождения в случае объединения отчётов
			items = items.Distinct().ToList();

			mainTitle.Append(title).Append(" (");

			// The total is always written first, so details is never empty after this line and
			// each later enabled figure is preceded by "; ".
			int groupTotal = items.Count();
			details.AppendFormat("{0}: {1}", ResourceHelper.GeneralResource("Reports.GroupTotal"), groupTotal);

			if (details.Length > 0 && !string.IsNullOrEmpty(groupReaction) && groupReaction.ToLower() == "true")
			{
				details.Append("; ");
			}

			if (!string.IsNullOrEmpty(groupReaction) && groupReaction.ToLower() == "true")
			{
				// Comparing with true counts only tasks whose flag is true, so both null and false
				// are left out.
				int reactionCount = items.Count(i => i.ReactionOverdue == true);
				details.AppendFormat("{0}: {1}", ResourceHelper.GeneralResource("Reports.GroupReaction"), reactionCount);
			}

			if (details.Length > 0 && !string.IsNullOrEmpty(groupResolution) && groupResolution.ToLower() == "true")
			{
				details.Append("; ");
			}

			if (!string.IsNullOrEmpty(groupResolution) && groupResolution.ToLower() == "true")
			{
				int executionCount = items.Count(i => i.ResolutionOverdue == true);
				details.AppendFormat("{0}: {1}", ResourceHelper.GeneralResource("Reports.GroupExecution"), executionCount);
			}

			if (details.Length > 0 && !string.IsNullOrEmpty(groupHours) && groupHours.ToLower() == "true")
			{
				details.Append("; ");
			}

			if (!string.IsNullOrEmpty(groupHours) && groupHours.ToLower() == "true")
			{
				decimal? hours;
				// A manual condition of any other type becomes null here; SingleOrDefault throws
				// if more than one active condition shares the column.
				var manualFilterCondition = Filter.Conditions.SingleOrDefault(c => (c.Column == "manual") && c.Active) as ReportsManualFilter<Task>;
				if ((Filter.Conditions.SingleOrDefault(c => (c.Column == "expensesdate") && c.Active) != null) || (manualFilterCondition != null && manualFilterCondition.IsExpanses))
				{
					// An active expense-date filter takes priority over an expense-based manual
					// filter when both are present.
					if (Filter.Conditions.SingleOrDefault(c => (c.Column == "expensesdate") && c.Active) != null)
					{
						// Expenses for the listed tasks are read from the data context and then
						// narrowed by the date filter, so hours cover only that period.
						var filteredTE = (Filter.Conditions.SingleOrDefault(c => (c.Column == "expensesdate") && c.Active) as TaskExpensesDateFilterCondition).FilterExpenses(
							dc.TaskExpenses.Where(te => items.Contains(te.Task))
							);
						// Minutes become hours, so 90 minutes gives 1.5, which FormatDecimalToTime
						// then renders as a time value.
						hours = filteredTE.Sum(e => (decimal?)e.Minutes / 60);
					}
					else
					{
						// The prefix and one trailing parenthesis are removed to leave the inner
						// predicate of the TaskExpenses.Any(...) call. That predicate is then
						// applied with Dynamic LINQ to the tasks' expenses in memory.
						string options = manualFilterCondition.GetValue().Replace("TaskExpenses.Any(", "");
						if (options[options.Length - 1] == ')')
							options = options.Substring(0, options.Length - 1);
						var filteredTE = items.SelectMany(x => x.TaskExpenses).AsQueryable().Where(options);
						hours = filteredTE.Sum(e => (decimal?)e.Minutes / 60);
					}
				}
				else
				{
					// Without an expense filter, the tasks' stored hours are summed.
					hours = items.Sum(t => t.Hours);
				}
				details.AppendFormat("{0}: {1}", ResourceHelper.GeneralResource("Reports.GroupHours"), hours.HasValue ? FormatHelper.FormatDecimalToTime(hours.Value, true) : "0:00");
			}

			if (details.Length > 0 && !string.IsNullOrEmpty(groupTime) && groupTime.ToLower() == "true")
			{
				details.Append("; ");
			}

			if (!string.IsNullOrEmpty(groupTime) && groupTime.ToLower() == "true")
			{
				decimal? price;
				var manualFilterCondition = Filter.Conditions.SingleOrDefault(c => (c.Column == "manual") && c.Active) as ReportsManualFilter<Task>;
				if ((Filter.Conditions.SingleOrDefault(c => (c.Column == "expensesdate") && c.Active) != null) || (manualFilterCondition != null && manualFilterCondition.IsExpanses))
				{

					if (Filter.Conditions.SingleOrDefault(c => (c.Column == "expensesdate") && c.Active) != null)
					{
						var filteredTE = (Filter.Conditions.SingleOrDefault(c => (c.Column == "expensesdate") && c.Active) as TaskExpensesDateFilterCondition).FilterExpenses(
							dc.TaskExpenses.Where(te => items.Contains(te.Task))
							);
						// Price is minutes times rate divided by 60, so 90 minutes at a rate of 20
						// gives 30.00.
						price = filteredTE.Sum(e => (decimal?)e.Minutes * e.Rate / 60);
					}
					else
					{
						string options = manualFilterCondition.GetValue().Replace("TaskExpenses.Any(", "");
						if (options[options.Length - 1] == ')')
							options = options.Substring(0, options.Length - 1);
						var filteredTE = items.SelectMany(x => x.TaskExpenses).AsQueryable().Where(options);
						price = filteredTE.Sum(e => (decimal?)e.Minutes * e.Rate / 60);
					}
				}
				else
				{
					price = items.Sum(t => t.Price);
				}

				details.AppendFormat("{0}: {1}", ResourceHelper.GeneralResource("Reports.GroupPrice"), price.HasValue ? price.Value.ToString("0.00") : "0");
			}

			if (details.Length > 0 && !string.IsNullOrEmpty(groupEvolution) && groupEvolution.ToLower() == "true")
			{
				details.Append("; ");
			}

			if (!string.IsNullOrEmpty(groupEvolution) && groupEvolution.ToLower() == "true")
			{
				// Tasks without an evaluation are skipped rather than counted as zero; when none
				// have one, the average shows 0.0.
				var taskWithEvaluation = items.Where(i => i.EvaluationId.HasValue && i.Evaluation != null);
				decimal evaluation = decimal.Zero;
				if (taskWithEvaluation.Any())
					evaluation = taskWithEvaluation.Average(i => Convert.ToDecimal(i.Evaluation.Number));
				details.AppendFormat("{0}: {1}", ResourceHelper.GeneralResource("Reports.AverageEvaluation"), evaluation.ToString("0.0"));
			}

			if (details.Length > 0 && !string.IsNullOrEmpty(groupStatus))
			{
				details.Append("; ");
			}

			if (!string.IsNullOrEmpty(groupStatus))
			{
				details.AppendFormat("{0} - ", ResourceHelper.GeneralResource("Reports.ApplicationsInStatuses"));

				string[] sids = groupStatus.Split(',');
				foreach (var sid in sids)
				{
					// Ids are compared as text with each list entry exactly as split, with no
					// trimming.
					int count = items.Count(i => i.StatusId.ToString() == sid);

					// Single throws when no status has that id, or when more than one does.
					Status status = dc.Status.Single(s => s.Id.ToString() == sid);
					string name = status.Name;

					// Each status entry ends in a space, so status entries are separated by spaces
					// rather than semicolons.
					details.AppendFormat("{0}: {1} ", name, count);
				}
			}

			mainTitle.Append(details).Append(")");

			// The replacement covers the whole string, so decimal commas from culture formatting
			// in hours, price or evaluation become periods, and so does any comma in the title or
			// resource texts.
			mainTitle.Replace(",", ".");
			return mainTitle.ToString();
		}
	}
}

/*
 * View-model types for expense reporting: TaskExpensePair couples an expense with its task, and
 * the filter conditions' string predicates reach rows through these two property names, e.g.
 * TaskExpense.Date or Task.Created.
 */
#region

using AlraNix.Domain.Models;
using AlraNix.Domain.ReportModels;
using System.Collections.Generic;

#endregion

namespace AlraNix.Mvc.ViewModels
{
    public class TaskExpensePair
    {
        public TaskExpense TaskExpense { get; set; }
        public Task Task { get; set; }
    };

    public class TaskExpenseReportTableRow
    {
        public TaskExpenseReportTableRow()
        {
            Cells = new List<ReportTableCell>();
            // Both collections start empty rather than null; an array has a fixed size, so
            // ChildRows must be replaced, not added to.
            ChildRows = new ReportTableRow[0];
        }

        public IList<ReportTableCell> Cells
        {
            get; set;
        }
        public TaskExpenseReportModel Source
        {
            get; set;
        }

        public IList<ReportTableRow> ChildRows
        {
            get; set;
        }
    }
}

/*
 * Builds the column set and per-row link data for a task report over any data context and entity
 * type, on top of ReportBaseController. CreateColumns adds the base columns first, then one column
 * per entry in Statuses, then a fixed set of total, overdue, completion, budget and quality
 * columns. It picks Excel or HTML settings by whether ViewData holds an "excel" key.
 * PrepareDataTable then walks the resulting rows, always adding status links and adding overdue or
 * on-time links only when those columns are visible. GetTimeFormat turns a decimal hour count into
 * an hours:minutes string.
 */
using System;
using DocumentFormat.OpenXml;
using System.Data;
using System.Linq;
using AlraNix.Domain.Models;
using AlraNix.Common.Table;
using AlraNix.Security;
using AlraNix.Web.Infrastructure;
using System.Linq.Expressions;
using System.Linq.Dynamic.Core.Exceptions;
using AlraNix.Common;
using AlraNix.Common.Domain;

namespace AlraNix.Mvc.Controllers
{
	public abstract class ReportController<TDataContext, TEntity> : ReportBaseController<TDataContext, TEntity>
		where TDataContext : AlraNixDataContext, ISubmitChanges, new()
		where TEntity : class, IEntity, new() {

		protected override void CreateColumns(TDataContext dc)
		{
			// Base columns come first, so the status and metric columns always follow them in
			// display and export order.
			base.CreateColumns(dc);
			// The "excel" key only needs to be present; its value is not read here. Excel status
			// columns get the plain status name as title, a width of 3, and Excel type and width
			// settings.
			if (ViewData.ContainsKey("excel"))
			{
				foreach (Status s in Statuses)
				{
					Columns.Add(new Column { Id = "Status" + s.Id, Title = s.Name, SortAlias = null, Width = 3, CountTotal = true, Format = "", CssClass = "numeric2", ExcelDataType = "linkid", ExcelWidth = 60, HeaderClass = "task-status-img" });
				}
			}
			else
			{
				foreach (Status s in Statuses)
				{
					// For the web view each status column is one unit wide and shows the status
					// icon from img/statuses/ as its short header, with the full localized title
					// repeated as the image tooltip; these columns set no Excel data type or
					// width.
					Columns.Add(new Column { Id = "Status" + s.Id, Title = ResourceHelper.GeneralResource("Reports.NumberOfRequestsInStatus") + s.Name + "&quot;.", ShortTitle = String.Format("<img src='{0}' title='{1}' />", "img/statuses/" + s.Image16, ResourceHelper.GeneralResource("Reports.NumberOfRequestsInStatus") + s.Name + "&quot;."), SortAlias = null, Width = 1, CountTotal = true, Format = "", CssClass = "numeric2", HeaderClass = "task-status-img" });
				}
			}
			// Status-1 holds the total across statuses; its Id follows the same "Status" + id
			// pattern as the per-status columns, with -1 in place of a status id.
			Columns.Add(new Column { Id = "Status-1", Title = ResourceHelper.GeneralResource("Reports.TotalBig"), SortAlias = null, Width = 2, CountTotal = true, Format = "", CssClass = "numeric2", ExcelDataType = "linkid", ExcelWidth = 50 });
			Columns.Add(new Column { Id = "reactionoverdue", Title = ResourceHelper.GeneralResource("Reports.TimeExpired"), ShortTitle = ResourceHelper.GeneralResource("Reports.Reaction"), SortAlias = null, Width = 2, CountTotal = true, Format = "", CssClass = "numeric2", ExcelDataType = "linkid", ExcelWidth = 80 });
			// Percentage and average columns (this one, completedontimepercent, servicequality and
			// averagecompletetime) set CountTotal to false, unlike the count columns around them.
			Columns.Add(new Column { Id = "reactionintimepercent", Title = ResourceHelper.GeneralResource("Reports.ReactionInTimePercent"), ShortTitle = ResourceHelper.GeneralResource("Reports.ReactionInTimePercent"), SortAlias = null, Width = 2, CountTotal = false, Format = "", CssClass = "numeric2", ExcelDataType = "linkid", ExcelWidth = 80 });
			Columns.Add(new Column { Id = "resolutionoverdue", Title = ResourceHelper.GeneralResource("Reports.DeadlineExpired"), ShortTitle = ResourceHelper.GeneralResource("Reports.Execution"), SortAlias = null, Width = 2, CountTotal = true, Format = "", CssClass = "numeric2", ExcelDataType = "linkid", ExcelWidth = 80 });
			Columns.Add(new Column { Id = "hours", Title = ResourceHelper.GeneralResource("Reports.Hours"), SortAlias = null, Width = 2, CountTotal = true, Format = "", CssClass = "numeric2", ExcelDataType = "", ExcelWidth = 50 });
			Columns.Add(new Column { Id = "money", Title = ResourceHelper.GeneralResource("Reports.Budget"), SortAlias = null, Width = 2, CountTotal = true, Format = "", CssClass = "numeric2", ExcelDataType = "numeric", ExcelWidth = 50 });
			Columns.Add(new Column { Id = "averageevaluation", Title = ResourceHelper.GeneralResource("Reports.AverageEvaluation"), SortAlias = null, Width = 2, CountTotal = true, Format = "", CssClass = "numeric2", ExcelDataType = "numeric", ExcelWidth = 50 });
			Columns.Add(new Column { Id = "completedontime", Title = ResourceHelper.GeneralResource("Reports.CompletedOnTime"), SortAlias = null, Width = 2, CountTotal = true, Format = "", CssClass = "numeric2", ExcelDataType = "linkid", ExcelWidth = 50 });
			Columns.Add(new Column { Id = "completedontimepercent", Title = ResourceHelper.GeneralResource("Reports.CompletedOnTimePercent"), SortAlias = null, Width = 2, CountTotal = false, Format = "", CssClass = "numeric2", ExcelDataType = "linkid", ExcelWidth = 50 });
			Columns.Add(new Column { Id = "completedtotal", Title = ResourceHelper.GeneralResource("Reports.CompletedTotal"), SortAlias = null, Width = 2, CountTotal = true, Format = "", CssClass = "numeric2", ExcelDataType = "linkid", ExcelWidth = 50 });
			Columns.Add(new Column { Id = "inprogressoverdue", Title = ResourceHelper.GeneralResource("Reports.InProgressOverdue"), SortAlias = null, Width = 2, CountTotal = true, Format = "", CssClass = "numeric2", ExcelDataType = "linkid", ExcelWidth = 50 });
			Columns.Add(new Column { Id = "servicequality", Title = ResourceHelper.GeneralResource("Reports.ServiceQuality"), SortAlias = null, Width = 2, CountTotal = false, Format = "", CssClass = "numeric2", ExcelDataType = "", ExcelWidth = 50 });
			Columns.Add(new Column { Id = "averagecompletetime", Title = ResourceHelper.GeneralResource("Reports.AverageCompleteTime"), SortAlias = null, Width = 2, CountTotal = false, Format = "", CssClass = "numeric2", ExcelDataType = "", ExcelWidth = 50 });
		}

		protected override void PrepareDataTable(TDataContext dc, ref DataTable dt)
		{
			// Rows are visited by index; the table passed by ref is changed in place and never
			// replaced here.
			for (Int32 i = 0; i < dt.Rows.Count; i++)
			{
				DataRow row = dt.Rows[i];
				// The row's Id, as a string, is passed to every link helper for this row; a DBNull
				// Id becomes an empty string through Convert.ToString.
				String head = Convert.ToString(row["Id"]);
				AddLinksFromStatuses(dc, row, head);
				// Overdue links are built only when the reaction or the resolution overdue column
				// is visible, so hidden columns cost no extra calls.
				if (VisibleColumns.Any(c => c.Id == "reactionoverdue") || VisibleColumns.Any(c => c.Id == "resolutionoverdue"))
				{
					AddLinksFromOverdueTasks(dc, row, head);
				}
				// Only the completedontime column's visibility is checked here, not the
				// completedontimepercent column.
				if (VisibleColumns.Any(c => c.Id == "completedontime"))
				{
					AddLinksFromQualitiesParamsTasks(dc, row, head);
				}
			}			
		}

		protected String GetTimeFormat(Decimal? time)
		{
			// time must have a value, since .Value on a null Decimal? throws
			// InvalidOperationException. Example: 2.75 gives d1H 2 and m1S 0.75 × 60 = 45,
			// producing "02:45".
			Decimal d1H = decimal.Floor(time.Value);
			Decimal m1S = (time.Value - d1H) * 60.0m;
			Int32 h = (Int32)Math.Floor(d1H);
			Int32 m = (Int32)Math.Floor(m1S);

			// Minutes are floored, so 1.999 gives 59 minutes and never 60; hours are padded to two
			// digits but not capped, so 125.5 yields "125:30".
			return string.Format("{0:00}:{1:00}", h, m);
		}
	}
}

/*
 * Fills and orders the rows of the task report. RowAdded runs per data row: it recomputes hours,
 * price and hours-minutes from the task's expenses when an active expenses-date or manual expense
 * filter narrows them. It then writes task-type and user field values, formatting dates for the
 * screen or, when ViewData holds "excel", for export. Order sorts the query by the group column
 * and tb_orderby, or leaves it unsorted so PrepareDataTable can sort the finished DataTable on a
 * per-row field column. GroupQuery and IsCanViewAssets are small helpers for grouping and field
 * permissions.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using AlraNix.Common;
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Common.Table;
using AlraNix.Domain;
using AlraNix.Domain.Filters;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.Services;
using AlraNix.Domain.TaskGroupReport;
using GroupResult = AlraNix.Domain.TaskGroupReport.GroupResult;
using AlraNix.Domain.ViewModels;
using AlraNix.Mvc.Helpers;
using AlraNix.Mvc.Infrastructure;
using AlraNix.Security;
using AlraNix.Web.Toolkit;
using LZMA;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Web;
using Settings = AlraNix.Common.Settings;

namespace AlraNix.Mvc.Controllers
{
	internal partial class TaskReportController : ReportController<AlraNixDataContext, Task>
	{
        /// <summary>
        /// Overrides the base row hook: dr already holds the base values for this task, and only
        /// the columns recomputed or filled below are overwritten.
        /// </summary>
        protected override void RowAdded(AlraNixDataContext dc, object _entity, ref DataRow dr)
        {
            TaskDetails entity = (TaskDetails)_entity;
            string globalTimeZoneId = Settings.DBSettings["TimeZone"];
            // The user's own time zone wins; the TimeZone database setting is the fallback for
            // users without one.
            string UserTimeZoneId = base.Identity.TimeZoneId ?? globalTimeZoneId;

            // Only this task's expenses are kept, so every sum below is per row.
            List<AlraNix.Domain.Models.TaskExpense> expenses = TaskExpenses.Where(te => te.TaskId == entity.Id).ToList();

            // With an active expenses-date condition, the totals cover only expenses inside that
            // date range rather than all of the task's expenses.
            if (Filter.Conditions.SingleOrDefault(c => c.Column == "expensesdate" && c.Active) != null)
            {
                TaskExpensesDateFilterCondition dfc = Filter.Conditions.SingleOrDefault(c => c.Column == "expensesdate" && c.Active) as TaskExpensesDateFilterCondition;
                if (VisibleColumns.Any(c => c.Id.ToLower() == "hours"))
                {
                    // Minutes are summed as hours with one decimal, e.g. expenses of 60 and 30
                    // minutes give 1.5 and the cell "1.5".
                    dr["hours"] = Convert.ToDouble(dfc.FilterExpenses(expenses.AsQueryable()).Sum(e => e.Minutes / (decimal)60)).ToString("0.0");
                }

                if (VisibleColumns.Any(c => c.Id.ToLower() == "price"))
                {
                    // Each expense is priced as minutes times rate over 60, e.g. 90 minutes at
                    // rate 40 gives 60 and the cell "60.00".
                    dr["price"] = Convert.ToDouble(dfc.FilterExpenses(expenses.AsQueryable()).Sum(e => e.Minutes * e.Rate / (decimal)60)).ToString("0.00");
                }

                if (VisibleColumns.Any(c => c.Id.ToLower() == "hoursminutes"))
                {
                    dr["hoursminutes"] = dfc.FilterExpenses(expenses.AsQueryable()).Sum(e => e.Minutes / (decimal?)60).HoursToHoursMinutes();
                }
            }

            // A manual filter on expenses runs after the date filter, so when both are active its
            // hours and price replace the ones set above.
            var manual = Filter.Conditions.SingleOrDefault(c => c.Column == "manual" && c.Active) as ReportsManualFilter<Task>;
            if (manual != null && manual.IsExpanses)
            {
                // The manual condition's text is turned into a predicate on one expense by
                // dropping the wrapper, e.g. "TaskExpenses.Any(Minutes > 30)" becomes "Minutes >
                // 30".
                var hoursPart = ((ManualFilterCondition<Task>)manual).GetValue().Replace("TaskExpenses.Any(", "");
                if (hoursPart[hoursPart.Length - 1] == ')') hoursPart = hoursPart.Substring(0, hoursPart.Length - 1);
                if (VisibleColumns.Any(c => c.Id.ToLower() == "hours"))
                {
                    // The predicate string is applied through System.Linq.Dynamic.Core to this
                    // task's expenses.
                    dr["hours"] = Convert.ToDouble(expenses.AsQueryable().Where(hoursPart).Sum(e => e.Minutes / (decimal)60)).ToString("0.0");
                }

                if (VisibleColumns.Any(c => c.Id.ToLower() == "price"))
                {
                    dr["price"] = Convert.ToDouble(expenses.AsQueryable().Where(hoursPart).Sum(e => e.Minutes * e.Rate / (decimal)60)).ToString("0.00");
                }
            }

            // Custom field columns are filled last, after the expense totals.
            GenerateExtendedFields(TaskTypes, entity, UserTimeZoneId, ref dr);
            GenerateExtendedUserFields(UserFields, entity, UserTimeZoneId, ref dr);
        }

        /// <summary>
        /// Walks every field of every task type, not only the entity's own type, and writes a value
        /// only where the table has the field's own column or a merged column keyed by the field
        /// name.
        /// </summary>
        private void GenerateExtendedFields(IEnumerable<TaskType> taskTypes, TaskDetails entity, string userTimeZoneId, ref DataRow dr)
        {
            foreach (var taskType in taskTypes)
            {
                foreach (var field in taskType.TaskTypeFields)
                {
                    string columnKey = $"field{field.Id}";
                    // The merged column gathers fields with the same name across task types into
                    // one column.
                    string mergedColumnKey = $"_merged_column['{field.Name}']";
                    if (dr.Table.Columns.Contains(columnKey) || dr.Table.Columns.Contains(mergedColumnKey))
                    {
                        // For select fields the stored attribute is a key, and the shown text is
                        // looked up in the combobox values; other types use the raw attribute.
                        string value = field.FieldType == FieldType.Select ? field.GetDictionaryComboboxValues(TaskTypeComboBoxes).FirstOrDefault(x => x.Key == entity.GetAttribute(field.Id)).Value : entity.GetAttribute(field.Id);
                        if (field.FieldType == FieldType.String || field.FieldType == FieldType.Text)
                            value = HtmlHelper.EscapeHtml(value);
                        // Screen output gets time-zone-adjusted friendly dates; Excel output gets
                        // a fixed sortable text format.
                        if (!ViewData.ContainsKey("excel"))
                        {
                            if (field.FieldType == FieldType.Date && value.Length > 0)
                            {
                                DateTime dt;
                                if (DateTime.TryParse(value, out dt))
                                {
                                    // Values that do not parse as dates are written unchanged.
                                    value = FormatHelper.ToSmartDateString(FormatHelper.ConvertToTimeZone(dt, userTimeZoneId), false);
                                }
                            }

                            if (dr.Table.Columns.Contains(columnKey))
                            {
                                dr[columnKey] = value;
                            }
                            // Empty values skip the merged column so a same-named field that has
                            // no value cannot overwrite one that another field already wrote.
                            if (dr.Table.Columns.Contains(mergedColumnKey) && !string.IsNullOrEmpty(value))
                            {
                                dr[mergedColumnKey] = value;
                            }
                        }
                        else //excel
                        {
                            if (field.FieldType == FieldType.Date && value.Length > 0)
                            {
                                DateTime dt;
                                if (DateTime.TryParse(value, out dt))
                                {
                                    // The DateTime extremes are written as empty cells; other
                                    // dates keep their stored time without time zone conversion.
                                    if (dt == DateTime.MinValue || dt == DateTime.MaxValue) value = "";
                                    else value = dt.ToString("yyyy-MM-dd HH:mm");
                                }
                            }

                            if (dr.Table.Columns.Contains(columnKey))
                            {
                                dr[columnKey] = value;
                            }
                            if (dr.Table.Columns.Contains(mergedColumnKey) && !string.IsNullOrEmpty(value))
                            {
                                dr[mergedColumnKey] = value;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same date handling as GenerateExtendedFields for user fields, without select lookup,
        /// HTML escaping or merged columns.
        /// </summary>
        private void GenerateExtendedUserFields(IEnumerable<UserField> userField, TaskDetails entity, string userTimeZoneId, ref DataRow dr)
        {
            foreach (var field in userField)
            {
                string columnKey = $"userfield{field.Id}";
                string value = entity.GetUserAttribute(field.Id);
                if (!ViewData.ContainsKey("excel"))
                {
                    if (field.FieldType == FieldType.Date && value.Length > 0)
                    {
                        DateTime dt;
                        if (DateTime.TryParse(value, out dt))
                        {
                            value = FormatHelper.ToSmartDateString(FormatHelper.ConvertToTimeZone(dt, userTimeZoneId), false);
                        }
                    }

                    if (dr.Table.Columns.Contains(columnKey))
                    {
                        dr[columnKey] = value;
                    }
                }
                else // excel
                {
                    if (field.FieldType == FieldType.Date && value.Length > 0)
                    {
                        DateTime dt;
                        if (DateTime.TryParse(value, out dt))
                        {
                            if (dt == DateTime.MinValue || dt == DateTime.MaxValue) value = "";
                            else value = dt.ToString("yyyy-MM-dd HH:mm");
                        }
                    }

                    if (dr.Table.Columns.Contains(columnKey))
                    {
                        dr[columnKey] = value;
                    }
                }
            }
        }

        /// <summary>
        /// With a group column the group alias is always the first sort key, so rows of one group
        /// stay together.
        /// </summary>
        protected override IQueryable<Task> Order(AlraNixDataContext dc, IQueryable<Task> query)
        {
            if (_groupColumn != null)
            {
                if (_groupColumn.IsOneToMany)
                {
                    // Если группируем по многопозиционному полю, то запрещаем выводить журнал
                    _taskIds = new int[0];
                    _taskIds = query.Select(o => o.Id).ToArray();
                    // One-to-many groups are computed from the collected ids, and the journal
                    // query returns no rows.
                    return query.Where(o => false);
                }
                // Tree groups also record the ids but still list the rows.
                if (_groupColumn.IsTree)
                {
                    _taskIds = new int[0];
                    _taskIds = query.Select(o => o.Id).ToArray();
                }


                // SortAlias overrides the group alias; for trees the path alias is used so that
                // children sort under their parent.
                string groupColumnAlias = (!string.IsNullOrEmpty(_groupColumn.SortAlias)) ? _groupColumn.SortAlias : _groupColumn.GroupAlias;
                if (_groupColumn.IsTree)
                {
                    groupColumnAlias = (!string.IsNullOrEmpty(_groupColumn.SortAlias)) ? _groupColumn.SortAlias : _groupColumn.PathAlias;
                }

                // Date groups, and an empty or blank tb_orderby, sort by the group alone.
                if (_groupColumn.IsDate || string.IsNullOrEmpty(State["tb_orderby"]) || (State["tb_orderby"] != null && string.IsNullOrEmpty(State["tb_orderby"].Trim())))
                    query = query.OrderBy_(groupColumnAlias);
                else
                {
                    string[] order = State["tb_orderby"].Trim().Split(' ');
                    string column = order[0];
                    // tb_orderby is "column [dir]"; e.g. "name desc" gives column "name" and dir
                    // "desc", and "name" alone gives "asc".
                    string dir = (order.Length == 2 ? order[1] : ("asc")) ?? "asc";

                    // If the user sorts by the group column itself only its direction applies;
                    // otherwise the user column sorts within each group, while the group keeps
                    // ascending order.
                    query = groupColumnAlias == column ?
                        dir == "asc" ? query.OrderBy_(groupColumnAlias) : query.OrderByDescending_(groupColumnAlias) :
                        dir == "asc" ? query.OrderBy_(groupColumnAlias).ThenBy_(column) : query.OrderBy_(groupColumnAlias).ThenByDescending_(column);
                }
            }
            else if (OrderField == null)
                query = base.Order(dc, query);
            // Without a group column, a tb_orderby naming a field column leaves the query unsorted
            // here because those values exist only after RowAdded.
            return query;
        }

        /// <summary>
        /// The task or user field column (field5, userfield1) that tb_orderby names, else null. Its
        /// values are made per row in RowAdded, so the rows are sorted on them in PrepareDataTable.
        /// </summary>
        private string OrderField
        {
            get
            {
                // A missing tb_orderby yields an empty column name, which matches neither prefix
                // and gives null.
                var column = (State["tb_orderby"] ?? "").Trim().Split(' ')[0];
                return column.StartsWith("field") || column.StartsWith("userfield") ? column : null;
            }
        }

        protected override void PrepareDataTable(AlraNixDataContext dc, ref DataTable dt)
        {
            base.PrepareDataTable(dc, ref dt);
            if (OrderField != null && dt.Columns.Contains(OrderField))
            {
                // DataView.Sort accepts the "column dir" text of tb_orderby, and ToTable copies
                // the rows in that order into a new table handed back through ref.
                dt.DefaultView.Sort = State["tb_orderby"];
                dt = dt.DefaultView.ToTable();
            }
        }

        private IEnumerable<GroupResult> GroupQuery(IEnumerable<Task> query)
        {
            // Groups the tasks on the group alias; a null result becomes an empty list so callers
            // can enumerate without a check.
            var groupResult = LinqHelper.GroupByMany(query, _groupColumn.GroupAlias);
            if (groupResult == null)
                return new List<GroupResult>();
            return groupResult;
        }

        /// <summary>
        /// Access follows CanEdit when it is set; a missing permission or an unset CanEdit yields
        /// false.
        /// </summary>
        private bool IsCanViewAssets(TaskTypeMainFieldPermission taskMainFieldsPermission)
        {
            if (taskMainFieldsPermission != null)
            {
                if (taskMainFieldsPermission.CanEdit.HasValue)
                {
                    return taskMainFieldsPermission.CanEdit.Value;
                }
            }
            return false;
        }
	}
}

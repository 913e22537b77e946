/*
 * Fills a report DataRow's columns for task-type fields and user fields. Each value is formatted
 * for the on-screen table or for the Excel export, depending on _isExcel. A task-type field's
 * value comes from the task's non-deleted TaskFieldValues row, or else from the entity attribute.
 * Select values are option keys, turned into labels through option lists cached per task type in
 * TaskTypeComboBoxes, a cache shared by every row this service instance builds. Two static helpers
 * measure a task's result time from its histories and a status duration, either by schedule or by
 * plain difference.
 */
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Common.Table;
using AlraNix.Domain.Filters;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.ReportModels;
using AlraNix.Domain.ViewModels;
using AlraNix.Domain.ViewModels.Table;
using AlraNix.Security;
using LinqKit;
using Microsoft.EntityFrameworkCore;
using NPOI.SS.Formula.Functions;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Task = System.Threading.Tasks.Task;

namespace AlraNix.Domain.Services
{
    public partial class TaskReportService : BaseReportService<Models.Task, TaskReportParam>
    {
        /// <summary>
        /// Option lists keyed by task type id. GetComboboxValues fills an entry on first request
        /// and nothing removes it, so each type's options are queried at most once per service
        /// instance.
        /// </summary>
        private Dictionary<int, List<TaskTypeComboboxViewModel>> TaskTypeComboBoxes = new();

        private async Task GenerateExtendedFields(AlraNixDataContext dc, TaskDetails entity, string userTimeZoneId, DataRow dr)
        {
            // The card keeps the values in TaskFieldValues: the actual row is read, as the task list reads it, else the Data;
            // the rows are read once, for the first field column the report shows.
            List<TaskFieldValues> values = null;
            // Only the entity's own task type is visited, so if no type matches, no column is
            // written.
            var tp = dc.GetTaskTypes().Where(s => s.Id == entity.TypeId);
            foreach (var t in tp)
            {
                foreach (var ttf in t.TaskTypeFields)
                {
                    // One field can feed two columns: its own column by id and a merged column by
                    // name. For example, field 7 named Priority targets field7 and
                    // _merged_column['Priority'].
                    string columnName = $"field{ttf.Id}";
                    string mergedColumnName = $"_merged_column['{ttf.Name}']";
                    // Fields the report does not show are skipped before any database query runs.
                    if (dr.Table.Columns.Contains(columnName) || dr.Table.Columns.Contains(mergedColumnName))
                    {
                        string taskFieldValue;
                        // The ??= runs the query only for the first shown field, and the remaining
                        // fields reuse the same list.
                        values ??= await dc.TaskFieldValues.Where(v => v.TaskId == entity.Id && !v.IsDeleted).ToListAsync();
                        // A Select field's row holds its option key, as the Data does.
                        var actual = values.FirstOrDefault(v => v.FieldId == ttf.Id);
                        // A missing row or a null value falls back to the entity attribute.
                        // Non-Select values first go through TaskService.FieldValue for their
                        // field type.
                        var stored = (ttf.FieldType == FieldType.Select ? actual?.Value : TaskService.FieldValue(actual, ttf.FieldType)) ?? entity.GetAttribute(ttf.Id);

                        if (ttf.FieldType == FieldType.Select)
                        {
                            var dictionary = await GetComboboxValues(dc, t.Id, ttf);
                            // An unknown or null key matches no entry, so the default pair is
                            // returned and the label is null.
                            taskFieldValue = dictionary.FirstOrDefault(x => x.Key == stored).Value;
                        }
                        else
                        {
                            taskFieldValue = stored;
                        }

                        if (ttf.FieldType == FieldType.String || ttf.FieldType == FieldType.Text)
                        {
                            // String and Text values are HTML-encoded for both the screen output
                            // and the Excel output.
                            taskFieldValue = System.Web.HttpUtility.HtmlEncode(taskFieldValue);
                        }

                        if (!_isExcel)
                        {
                            // Only non-empty text that parses as a date is converted to the user's
                            // time zone. Any other text is written unchanged.
                            if (ttf.FieldType == FieldType.Date && taskFieldValue.Length > 0 && DateTime.TryParse(taskFieldValue, out var dt))
                            {
                                taskFieldValue = dt.ConvertToTimeZone(userTimeZoneId).ToSmartDateString(false);
                            }

                            if (dr.Table.Columns.Contains(columnName))
                            {
                                dr[columnName] = new ElvetixTableColumnData { Value = taskFieldValue };
                            }


                            // Empty values are not written here, so they never overwrite what the
                            // merged column already holds.
                            if ((dr.Table.Columns.Contains(mergedColumnName)) && (!string.IsNullOrEmpty(taskFieldValue)))
                            {
                                dr[mergedColumnName] = new ElvetixTableColumnData { Value = taskFieldValue };
                            }

                        }
                        else
                        {
                            if (ttf.FieldType == FieldType.Date && taskFieldValue.Length > 0 && DateTime.TryParse(taskFieldValue, out var dt))
                            {
                                // DateTime.MinValue and MaxValue act as "no date" and become blank
                                // cells. Other dates get a fixed 24-hour 'yyyy-MM-dd HH:mm' text
                                // with no time-zone conversion.
                                if (dt == DateTime.MinValue || dt == DateTime.MaxValue)
                                    taskFieldValue = "";
                                else
                                    taskFieldValue = dt.ToString("yyyy-MM-dd HH:mm");
                            }

                            if (dr.Table.Columns.Contains(columnName))
                            {
                                dr[columnName] = new ElvetixTableColumnData { Value = taskFieldValue };
                            }

                            if ((dr.Table.Columns.Contains(mergedColumnName)) && (!string.IsNullOrEmpty(taskFieldValue)))
                            {
                                dr[mergedColumnName] = new ElvetixTableColumnData { Value = taskFieldValue };
                            }

                        }
                    }
                }
            }
        }

        private async System.Threading.Tasks.Task<Dictionary<string, string>> GetComboboxValues(AlraNixDataContext dc, int taskTypeId, TaskTypeFieldView ttf)
        {
            // On a cache miss, the options of every Select field of this task type are loaded in
            // one query. Later Select fields of the same type then read from the cache.
            if (!TaskTypeComboBoxes.ContainsKey(taskTypeId))
            {
                var selectTypeids = await dc.TaskTypeFields.Where(s => s.TypeId == taskTypeId && s.FieldTypeId == (int)FieldType.Select).Select(s => s.Id).ToListAsync();
                var list = await dc.TaskTypeComboBoxes.Where(x => selectTypeids.Contains(x.TaskTypeFieldId)).Select(s => new TaskTypeComboboxViewModel
                {
                    Id = s.Id,
                    NameXmlMapped = s.NameXmlMapped,
                    IsArchive = s.IsArchive,
                    ParentId = s.ParentId,
                    Path = s.Path,
                    TaskTypeFieldId = s.TaskTypeFieldId,
                    SortOrder = s.SortOrder
                }).ToListAsync();

                // The list is stored before the result is returned, so the next call for this type
                // takes the cached path below.
                TaskTypeComboBoxes.Add(taskTypeId, list);

                // The type-wide list is narrowed to this field's key/label pairs by the field id.
                return TaskTypeFieldView.GetDictionaryComboboxValues(ttf.Id, list);
            }
            return TaskTypeFieldView.GetDictionaryComboboxValues(ttf.Id, TaskTypeComboBoxes[taskTypeId]);
        }

        /// <summary>
        /// Writes userfield{Id} columns from the entity's user attributes. Dates are handled as for
        /// task-type fields, but there is no HTML encoding and no merged column.
        /// </summary>
        private void GenerateExtendedUserFields(IEnumerable<UserField> userField, TaskDetails entity, string userTimeZoneId, ref DataRow dr)
        {
            foreach (var utf in userField)
            {
                string columnName = $"userfield{utf.Id}";
                string userFieldValue = entity.GetUserAttribute(utf.Id);
                if (!_isExcel)
                {
                    // The on-screen table shows dates in the user's time zone, using the smart
                    // short format.
                    if (utf.FieldType == FieldType.Date && userFieldValue.Length > 0 && DateTime.TryParse(userFieldValue, out var dt))
                    {
                        userFieldValue = dt.ConvertToTimeZone(userTimeZoneId).ToSmartDateString(false);
                    }
                    if (dr.Table.Columns.Contains(columnName))
                    {
                        dr[columnName] = new ElvetixTableColumnData { Value = userFieldValue };
                    }
                }
                else
                {
                    if (utf.FieldType == FieldType.Date && userFieldValue.Length > 0 && DateTime.TryParse(userFieldValue, out var dt))
                    {
                        if (dt == DateTime.MinValue || dt == DateTime.MaxValue)
                            userFieldValue = "";
                        else
                            userFieldValue = dt.ToString("yyyy-MM-dd HH:mm");
                    }
                    if (dr.Table.Columns.Contains(columnName))
                    {
                        dr[columnName] = new ElvetixTableColumnData { Value = userFieldValue };
                    }
                }
            }
        }


        /// <summary>
        /// Measures one task over the whole DateTime range, so no history entry is cut off by the
        /// interval. The condition and isAverage arguments pass straight through, and the ids text
        /// the helper fills is dropped.
        /// </summary>
        public static async System.Threading.Tasks.Task<long?> GetResultTimeByTaskHistories(AlraNixDataContext dc, int taskId, int condition = 0, bool isAverage = false)
        {
            string ids = "";
            return TaskTimeHelper.GetResultTimeByTaskHistories(dc, dc.Tasks.Where(x => x.Id == taskId), new Interval<DateTime>(DateTime.MinValue, DateTime.MaxValue), isAverage, ref ids, condition);
        }

        /// <summary>
        /// With a schedule, the duration is the schedule's estimated time between the interval
        /// ends; without one, it is the raw difference between them.
        /// </summary>
        private static TimeSpan GetStatusDuration(Interval<DateTime> interval, Schedule schedule, Interval<DateTime> statusDuration)
        {
            var statusDurationTime = schedule != null
                ? schedule.GetEstimatedTime(statusDuration.Min, statusDuration.Max)
                : (statusDuration.Max - statusDuration.Min);

            // A null or non-positive result becomes zero. For example, an end 30 minutes before
            // the start yields TimeSpan.Zero, not minus 30 minutes.
            return (statusDurationTime == null || statusDurationTime.Value.TotalMinutes <= 0)
                ? new TimeSpan()
                : statusDurationTime.Value;
        }
    }
}

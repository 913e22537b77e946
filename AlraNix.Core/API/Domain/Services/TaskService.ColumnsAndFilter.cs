/*
 * Builds the custom-column list for a task table from task type fields, narrows a task query by
 * the values set in a TaskFilter, and flattens a nested list of task type fields into display
 * order. GetCustomColumnsForTask makes one column per field and files the same column objects in
 * two dictionaries, one keyed by a normalized field name and one keyed by task type name. Any name
 * shared by more than one field becomes merged columns, and the ids of the per-type objects are
 * then rewritten to point at them. FilterTaskList only stacks Where clauses onto the IQueryable,
 * so nothing runs until the caller enumerates it. GetTaskTypeFieldFlatList walks the container
 * tree depth-first.
 */
using AlraNix.API.Domain.Models;
using AlraNix.API.Domain.Models.Views;
using AlraNix.Common.Helpers;
using AlraNix.Common.Table;
using AlraNix.Domain;
using AlraNix.Domain.Enums;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using AlraNix.Domain.ViewModels.Table;
using AlraNix.Helpers;
using AlraNix.Security;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Web;
using TaskTypeView = AlraNix.API.Domain.Models.Views.TaskTypeView;

namespace AlraNix.API.Domain.Services
{
    /// <summary>
    /// Задача
    /// </summary>
    public partial class TaskService : BaseService, ITaskService
    {
        /// <summary>
        /// Получить список колонок
        /// </summary>
        private List<Column> GetCustomColumnsForTask(List<TaskTypeView> tasktypes)
        {
            // Result list, holding merged columns for shared names and the original column for
            // every other field.
            List<Column> taskCustomColumns = new List<Column>();

            // Keyed by trimmed task type name, so two types whose names trim to the same text
            // share one list. It holds the same column objects as the by-name dictionary, so the
            // id rewrite done through it also changes unmerged columns already added to the
            // result.
            var taskCustomColumnsByTaskType = new Dictionary<string, List<TaskCustomColumn>>();
            var taskCustomColumnsByName = new Dictionary<string, List<TaskCustomColumn>>();

            foreach (var tt in tasktypes)
            {
                foreach (var ftt in tt.TaskTypeFields)
                {
                    // The column id comes from the field id, so field 17 gets "field17". The
                    // owning task type id is kept for grouping merged fields later.
                    TaskCustomColumn field = new TaskCustomColumn($"field{ftt.Id}", ftt.Name, (int)ColumnType.Text, tt.Id);
                    field.GroupName = tt.Name;
                    field.TaskTypeFieldId = ftt.Id;
                    field.FieldType = (FieldType)ftt.FieldTypeId;

                    // Normalizes the name by trimming it and upper-casing its first character, so
                    // " cost" and "Cost" from different types fall into one bucket. An empty or
                    // whitespace-only name makes First() throw InvalidOperationException.
                    string newNameField = ftt.Name.Trim().First().ToString().ToUpper() + ftt.Name.Trim().Substring(1);

                    if (taskCustomColumnsByName.ContainsKey(newNameField))
                    {
                        taskCustomColumnsByName[newNameField].Add(field);
                    }
                    else
                    {
                        taskCustomColumnsByName.Add(newNameField, new List<TaskCustomColumn>
                        {
                            field
                        });
                    }

                    // Группируем поля по типам
                    var typeAlias = tt.Name.Trim();
                    if (taskCustomColumnsByTaskType.ContainsKey(typeAlias))
                    {
                        taskCustomColumnsByTaskType[typeAlias].Add(field);
                    }
                    else
                    {
                        taskCustomColumnsByTaskType.Add(typeAlias, new List<TaskCustomColumn>
                        {
                            field
                        });
                    }
                }
            }

            // Each bucket is handled on its own: a single entry is kept as it is, and several
            // entries are replaced by merged columns.
            foreach (var taskCustomColumn in taskCustomColumnsByName)
            {
                var items = taskCustomColumn.Value;

                // One merged column is emitted per field in the bucket, so "Cost" in types 1 and 2
                // yields two columns. Both have id "_merged_column['Cost']", but each keeps its
                // own field's GroupName, CssClass and FieldType.
                if (items.Count > 1)
                {
                    foreach (var item in items)
                    {
                        TaskCustomColumn mergedColumn = new TaskCustomColumn($"_merged_column['{taskCustomColumn.Key}']", taskCustomColumn.Key, (int)ColumnType.Text, 0);
                        // Spaces are stripped from the sort alias, so "Due date" gives
                        // "mergedfieldDuedate".
                        mergedColumn.SortAlias = $"mergedfield{taskCustomColumn.Key.Replace(" ", string.Empty)}";
                        mergedColumn.CssClass = item.CssClass;
                        mergedColumn.GroupName = item.GroupName;
                        // Every merged column from a bucket gets the same map of task type id to
                        // (field id to field type) covering all fields in that bucket.
                        // ToDictionary throws ArgumentException if one type lists the same field
                        // id twice.
                        mergedColumn.MergedFields = items.GroupBy(x => x.TaskTypeId).ToDictionary(x => x.Key,
                            x => x.ToDictionary(c => c.TaskTypeFieldId, c => c.FieldType));
                        mergedColumn.FieldType = item.FieldType;

                        taskCustomColumns.Add(mergedColumn);
                    }
                }
                else
                {
                    // A name used by only one field keeps its "fieldN" column and its own task
                    // type id.
                    taskCustomColumns.Add(items[0]);
                }
            }

            // Проставляем Id колонок с учетом объединения
            foreach (var tasktypeCustomColumn in taskCustomColumnsByTaskType)
            {
                // The by-name key is rebuilt from Title with the same trim-and-capitalize rule.
                // The indexer throws KeyNotFoundException unless Title normalizes to the key the
                // field was stored under.
                foreach (TaskCustomColumn customColumn in tasktypeCustomColumn.Value)
                {
                    string newNameField = customColumn.Title.Trim().First().ToString(CultureInfo.InvariantCulture).ToUpper() + customColumn.Title.Trim().Substring(1);
                    // Fields in a shared bucket take the merged id, so per-type views refer to the
                    // merged column. Other fields only have their existing id trimmed.
                    customColumn.Id = taskCustomColumnsByName[newNameField].Count() > 1 ? $"_merged_column['{newNameField}']" : customColumn.Id.Trim();
                }
            }

            return taskCustomColumns;
        }

        /// <summary>
        /// Returns the query unchanged when taskFilter is null. Each filter part is applied only
        /// when set, and arrays only when non-empty, with every added condition ANDed onto the
        /// previous ones.
        /// </summary>
        private IQueryable<Task> FilterTaskList(IQueryable<Task> tasks, TaskFilter taskFilter, int serviceid, IAlraNixIdentity identity)
        {
            if (taskFilter != null)
            {
                // Filter service ids are used only when serviceid is -1. Any other serviceid
                // leaves service filtering out of this method.
                if (serviceid == -1 && taskFilter.ArrayOfServiceIds != null && taskFilter.ArrayOfServiceIds.Length > 0)
                {
                    tasks = tasks.Where(t => taskFilter.ArrayOfServiceIds.Contains(t.ServiceId));
                }

                if (taskFilter.ArrayOfTypeIds != null && taskFilter.ArrayOfTypeIds.Length > 0)
                {
                    tasks = tasks.Where(t => taskFilter.ArrayOfTypeIds.Contains(t.TypeId));
                }

                if (taskFilter.ArrayOfStatusIds != null && taskFilter.ArrayOfStatusIds.Length > 0)
                {
                    tasks = tasks.Where(t => taskFilter.ArrayOfStatusIds.Contains(t.StatusId));
                }

                if (taskFilter.ArrayOfPriorityIds != null && taskFilter.ArrayOfPriorityIds.Length > 0)
                {
                    tasks = tasks.Where(t => taskFilter.ArrayOfPriorityIds.Contains(t.PriorityId));
                }

                // With the filter set to false, tasks whose flag is false or null match. With it
                // set to true, only tasks whose flag is true match.
                if (taskFilter.ResolutionOverdue != null)
                {
                    tasks = tasks.Where(t => (!taskFilter.ResolutionOverdue.Value && (!t.ResolutionOverdue.HasValue || t.ResolutionOverdue == taskFilter.ResolutionOverdue.Value)) || (taskFilter.ResolutionOverdue.Value && t.ResolutionOverdue == taskFilter.ResolutionOverdue.Value));
                }

                // Same three-state rule as resolution overdue, applied to ReactionOverdue.
                if (taskFilter.ReactionOverdue != null)
                {
                    tasks = tasks.Where(t => (!taskFilter.ReactionOverdue.Value && (!t.ReactionOverdue.HasValue || t.ReactionOverdue == taskFilter.ReactionOverdue.Value)) || (taskFilter.ReactionOverdue.Value && t.ReactionOverdue == taskFilter.ReactionOverdue.Value));
                }

                // Upper bounds use EndOfDay and lower bounds use BeginOfDay on the filter value.
                // Each bound goes through FormatHelper.ConvertToTimeZone with identity.TimeZoneId
                // and TimeZoneInfo.Local.Id before it is compared.
                if (taskFilter.ChangedLessThan != null)
                {
                    tasks = tasks.Where(t => t.Changed <= FormatHelper.ConvertToTimeZone(taskFilter.ChangedLessThan.EndOfDay(), identity.TimeZoneId, TimeZoneInfo.Local.Id));
                }

                if (taskFilter.ChangedMoreThan != null)
                {
                    tasks = tasks.Where(t => t.Changed >= FormatHelper.ConvertToTimeZone(taskFilter.ChangedMoreThan.BeginOfDay(), identity.TimeZoneId, TimeZoneInfo.Local.Id));
                }

                if (taskFilter.Changed != null)
                {
                    // A single date becomes a half-open range from that day's midnight up to, but
                    // not including, the next midnight. Both ends are converted, so a task changed
                    // at any time on that day matches.
                    tasks = tasks.Where(t => t.Changed >= FormatHelper.ConvertToTimeZone(taskFilter.Changed.Value.Date, identity.TimeZoneId, TimeZoneInfo.Local.Id) && t.Changed < FormatHelper.ConvertToTimeZone(taskFilter.Changed.Value.Date.AddDays(1), identity.TimeZoneId, TimeZoneInfo.Local.Id));
                }

                if (taskFilter.CreatedLessThan != null)
                {
                    tasks = tasks.Where(t => t.Created <= FormatHelper.ConvertToTimeZone(taskFilter.CreatedLessThan.EndOfDay(), identity.TimeZoneId, TimeZoneInfo.Local.Id));
                }

                if (taskFilter.CreatedMoreThan != null)
                {
                    tasks = tasks.Where(t => t.Created >= FormatHelper.ConvertToTimeZone(taskFilter.CreatedMoreThan.BeginOfDay(), identity.TimeZoneId, TimeZoneInfo.Local.Id));
                }

                if (taskFilter.Created != null)
                {
                    tasks = tasks.Where(t => t.Created >= FormatHelper.ConvertToTimeZone(taskFilter.Created.Value.Date, identity.TimeZoneId, TimeZoneInfo.Local.Id) && t.Created < FormatHelper.ConvertToTimeZone(taskFilter.Created.Value.Date.AddDays(1), identity.TimeZoneId, TimeZoneInfo.Local.Id));
                }
                
                if (taskFilter.ClosedLessThan != null)
                {
                    // Closed is compared through lifted operators, so a task with no Closed value
                    // fails every Closed bound and drops out as soon as any Closed filter is set.
                    tasks = tasks.Where(t => t.Closed <= FormatHelper.ConvertToTimeZone(taskFilter.ClosedLessThan.EndOfDay(), identity.TimeZoneId, TimeZoneInfo.Local.Id));
                }

                if (taskFilter.ClosedMoreThan != null)
                {
                    tasks = tasks.Where(t => t.Closed >= FormatHelper.ConvertToTimeZone(taskFilter.ClosedMoreThan.BeginOfDay(), identity.TimeZoneId, TimeZoneInfo.Local.Id));
                }

                if (taskFilter.Closed != null)
                {
                    tasks = tasks.Where(t => t.Closed >= FormatHelper.ConvertToTimeZone(taskFilter.Closed.Value.Date, identity.TimeZoneId, TimeZoneInfo.Local.Id) && t.Closed < FormatHelper.ConvertToTimeZone(taskFilter.Closed.Value.Date.AddDays(1), identity.TimeZoneId, TimeZoneInfo.Local.Id));
                }

                if (taskFilter.DeadlineLessThan != null)
                {
                    // Deadline filters follow the same pattern of inclusive day bounds and a
                    // half-open exact day.
                    tasks = tasks.Where(t => t.Deadline <= FormatHelper.ConvertToTimeZone(taskFilter.DeadlineLessThan.EndOfDay(), identity.TimeZoneId, TimeZoneInfo.Local.Id));
                }

                if (taskFilter.DeadlineMoreThan != null)
                {
                    tasks = tasks.Where(t => t.Deadline >= FormatHelper.ConvertToTimeZone(taskFilter.DeadlineMoreThan.BeginOfDay(), identity.TimeZoneId, TimeZoneInfo.Local.Id));
                }

                if (taskFilter.Deadline != null)
                {
                    tasks = tasks.Where(t => t.Deadline >= FormatHelper.ConvertToTimeZone(taskFilter.Deadline.Value.Date, identity.TimeZoneId, TimeZoneInfo.Local.Id) && t.Deadline < FormatHelper.ConvertToTimeZone(taskFilter.Deadline.Value.Date.AddDays(1), identity.TimeZoneId, TimeZoneInfo.Local.Id));
                }
                
                if (taskFilter.ReactionDateLessThan != null)
                {
                    // Planned reaction date uses the same bound and exact-day rules as the other
                    // dates.
                    tasks = tasks.Where(t => t.ReactionDate <= FormatHelper.ConvertToTimeZone(taskFilter.ReactionDateLessThan.EndOfDay(), identity.TimeZoneId, TimeZoneInfo.Local.Id));
                }

                if (taskFilter.ReactionDateMoreThan != null)
                {
                    tasks = tasks.Where(t => t.ReactionDate >= FormatHelper.ConvertToTimeZone(taskFilter.ReactionDateMoreThan.BeginOfDay(), identity.TimeZoneId, TimeZoneInfo.Local.Id));
                }

                if (taskFilter.ReactionDate != null)
                {
                    tasks = tasks.Where(t => t.ReactionDate >= FormatHelper.ConvertToTimeZone(taskFilter.ReactionDate.Value.Date, identity.TimeZoneId, TimeZoneInfo.Local.Id) && t.ReactionDate < FormatHelper.ConvertToTimeZone(taskFilter.ReactionDate.Value.Date.AddDays(1), identity.TimeZoneId, TimeZoneInfo.Local.Id));
                }
                
                if (taskFilter.ReactionDateFactLessThan != null)
                {
                    // Actual reaction date: the same rules apply, and tasks with no value are
                    // excluded by any bound.
                    tasks = tasks.Where(t => t.ReactionDateFact <= FormatHelper.ConvertToTimeZone(taskFilter.ReactionDateFactLessThan.EndOfDay(), identity.TimeZoneId, TimeZoneInfo.Local.Id));
                }

                if (taskFilter.ReactionDateFactMoreThan != null)
                {
                    tasks = tasks.Where(t => t.ReactionDateFact >= FormatHelper.ConvertToTimeZone(taskFilter.ReactionDateFactMoreThan.BeginOfDay(), identity.TimeZoneId, TimeZoneInfo.Local.Id));
                }

                if (taskFilter.ReactionDateFact != null)
                {
                    tasks = tasks.Where(t => t.ReactionDateFact >= FormatHelper.ConvertToTimeZone(taskFilter.ReactionDateFact.Value.Date, identity.TimeZoneId, TimeZoneInfo.Local.Id) && t.ReactionDateFact < FormatHelper.ConvertToTimeZone(taskFilter.ReactionDateFact.Value.Date.AddDays(1), identity.TimeZoneId, TimeZoneInfo.Local.Id));
                }

                if (taskFilter.ResolutionDateFactLessThan != null)
                {
                    // Actual resolution date: the same rules apply.
                    tasks = tasks.Where(t => t.ResolutionDateFact <= FormatHelper.ConvertToTimeZone(taskFilter.ResolutionDateFactLessThan.EndOfDay(), identity.TimeZoneId, TimeZoneInfo.Local.Id));
                }

                if (taskFilter.ResolutionDateFactMoreThan != null)
                {
                    tasks = tasks.Where(t => t.ResolutionDateFact >= FormatHelper.ConvertToTimeZone(taskFilter.ResolutionDateFactMoreThan.BeginOfDay(), identity.TimeZoneId, TimeZoneInfo.Local.Id));
                }

                if (taskFilter.ResolutionDateFact != null)
                {
                    tasks = tasks.Where(t => t.ResolutionDateFact >= FormatHelper.ConvertToTimeZone(taskFilter.ResolutionDateFact.Value.Date, identity.TimeZoneId, TimeZoneInfo.Local.Id) && t.ResolutionDateFact < FormatHelper.ConvertToTimeZone(taskFilter.ResolutionDateFact.Value.Date.AddDays(1), identity.TimeZoneId, TimeZoneInfo.Local.Id));
                }

                if (taskFilter.ArrayOfEditorIds != null && taskFilter.ArrayOfEditorIds.Length > 0)
                {
                    // Tasks without an editor are excluded whenever editor ids are given.
                    tasks = tasks.Where(t => t.EditorId.HasValue && taskFilter.ArrayOfEditorIds.Contains(t.EditorId.Value));
                }

                if (taskFilter.ArrayOfCreatorIds != null && taskFilter.ArrayOfCreatorIds.Length > 0)
                {
                    // The creator filter applies directly to CreatorId.
                    tasks = tasks.Where(t => taskFilter.ArrayOfCreatorIds.Contains(t.CreatorId));
                }

                if (taskFilter.ArrayOfExecutorIds != null && taskFilter.ArrayOfExecutorIds.Length > 0)
                {
                    // A task matches if at least one of its executors is in the list. It does not
                    // need all of them.
                    tasks = tasks.Where(t => t.TaskExecutors.Any(te => taskFilter.ArrayOfExecutorIds.Contains(te.UserId)));
                }

                if (taskFilter.ArrayOfExecutorGroupIds != null && taskFilter.ArrayOfExecutorGroupIds.Length > 0)
                {
                    // The group check requires ExecutorGroupId, so tasks without a group drop out.
                    tasks = tasks.Where(t => t.ExecutorGroupId.HasValue && taskFilter.ArrayOfExecutorGroupIds.Contains(t.ExecutorGroupId.Value));
                }

                if (taskFilter.ArrayOfObserverIds != null && taskFilter.ArrayOfObserverIds.Length > 0)
                {
                    // Observers are matched through TaskParticipants, and any single listed
                    // participant is enough.
                    tasks = tasks.Where(t => t.TaskParticipants.Any(te => taskFilter.ArrayOfObserverIds.Contains(te.UserId)));
                }

                if (taskFilter.ArrayOfCategoryIds != null && taskFilter.ArrayOfCategoryIds.Length > 0)
                {
                    // Category and asset filters also match on any one linked record.
                    tasks = tasks.Where(t => t.TaskCategories.Any(tc => taskFilter.ArrayOfCategoryIds.Contains(tc.CategoryId)));
                }

                if (taskFilter.ArrayOfAssetIds != null && taskFilter.ArrayOfAssetIds.Length > 0)
                {
                    tasks = tasks.Where(t => t.TaskAssets.Any(tc => taskFilter.ArrayOfAssetIds.Contains(tc.AssetId)));
                }

                if (taskFilter.ArrayOfParentIds != null && taskFilter.ArrayOfParentIds.Length > 0)
                {
                    // A null ParentId becomes 0, so including 0 in ArrayOfParentIds also selects
                    // tasks that have no parent.
                    tasks = tasks.Where(t => taskFilter.ArrayOfParentIds.Contains(t.ParentId.GetValueOrDefault()));
                }
            }

            return tasks;
        }

        /// <summary>
        /// Flattens the field tree starting from containerId, where null means top-level fields.
        /// Each field is followed at once by its own descendants, so A containing B, with C a
        /// sibling of A, gives A, B, C. Fields whose container is never reached from the start are
        /// left out.
        /// </summary>
        private List<TaskTypeField> GetTaskTypeFieldFlatList(List<TaskTypeField> taskTypeFields, int? containerId)
        {
            var typeFieldList = new List<TaskTypeField>();

            // Siblings are sorted by container order, then group order, then field order. ToList
            // materializes them before the recursive calls.
            foreach (var typeField in taskTypeFields.Where(tf => tf.ContainerId == containerId).OrderBy(tf => tf.OrderNumContainer).ThenBy(tf => tf.OrderNumGroup).ThenBy(tf => tf.OrderNumField).ToList())
            {
                typeFieldList.Add(typeField);
                // Recursion uses the field's own id as the next container. A field that is,
                // directly or indirectly, its own container would recurse without end.
                typeFieldList.AddRange(GetTaskTypeFieldFlatList(taskTypeFields, typeField.Id));
            }

            return typeFieldList;
        }
    }
}

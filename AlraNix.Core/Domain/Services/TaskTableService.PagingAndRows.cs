/*
 * Narrows, sorts and pages task queries for flat or tree tables, loads task types with their
 * fields, turns tasks into detail rows, and builds the per-column cell templates and custom-field
 * cell values for display or Excel. Paginate writes its results back onto TaskTableData (Count,
 * PageCount, page settings and ViewableIds), and FormatRow later reads those ViewableIds to grey
 * out tree rows that did not match. ConvertQueryToResultAsync delegates to
 * ConvertItemToObjectAsync, which builds the upper-case server column list handed to
 * _taskListService. GenerateExtendedFields writes formatted custom-field values into the matching
 * DataRow cells.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using System.Text;
using System.Threading.Tasks;
using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Common.Table;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Hubs;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using AlraNix.Domain.ViewModels.Table;
using AlraNix.Security;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Task=System.Threading.Tasks.Task;

namespace AlraNix.Domain.Services
{
    public partial class TaskTableService : ITaskTableService
    {
        /// <summary>
        /// Returns the page of rows to show; in tree mode it returns paged root tasks, not the
        /// matching tasks. It also changes tableData: Count when TotalCount is set, Page, PageCount
        /// and PageSize for Excel, and PageCount and ViewableIds in tree mode.
        /// </summary>
        private IQueryable<Models.Task> Paginate(AlraNixDataContext dc, TaskTableData tableData, bool tree,
            bool excel, string orderby,
            IQueryable<Models.Task> query, Filter<Models.Task> filter, int taskIssuanceOfSearch,
            IAlraNixIdentity identity, TaskCustomColumn[] customColumns = null)
        {
            if (query == null) throw new ArgumentNullException(nameof(query));
            // numberOfPages stays 1, so each page takes PageSize + 1 rows, for example Page 3 with
            // PageSize 20 skips 40 and takes 21.
            int numberOfPages = 1;
            IQueryable<Models.Task> rootTasks = null;

            if (tableData.TableState.SearchFilter != null)
                query = TaskSearchHelper.SearchFilter(query, tableData.TableState.SearchFilter);

            // With search words the count is capped at taskIssuanceOfSearch, matching the cap
            // applied to the rows below: 500 matches with a cap of 100 gives Count 100.
            if (tableData.TotalCount)
                tableData.Count =
                    tableData.TableState.SearchWords != null && tableData.TableState.SearchWords.Count() > 0
                        ? query.Take(taskIssuanceOfSearch).Select(x => x.Id).Count()
                        : query.Select(x => x.Id).Count();


            if (tree)
            {
                // Captures the filtered, still unsorted query so the root subquery below runs
                // against the search result.
                IQueryable<Models.Task> ids = query;

                // Roots are the tasks with no parent that some matching task names as its RootId,
                // so a child that matches still brings in its root, and a root comes once however
                // many of its tasks match.
                rootTasks = dc.Tasks.Where(t => t.ParentId == null && ids.Any(s => s.RootId == t.Id));

                rootTasks = _taskListService.Sorting(dc, rootTasks, orderby, identity, customColumns);
            }
            else
            {
                query = _taskListService.Sorting(dc, query, orderby, identity, customColumns);
            }

            // Excel export shows everything on one page: Skip becomes (1 - 1) * PageSize = 0 and
            // Take becomes int.MaxValue.
            if (excel)
            {
                tableData.Page = 1;
                tableData.PageCount = 1;
                tableData.PageSize = int.MaxValue - 1; // +1 row below must not overflow
            }

            if (tree)
            {
                // A PageSize of zero or less leaves the roots unpaged.
                if (tableData.PageSize > 0 && rootTasks != null)
                    rootTasks = rootTasks.Skip((tableData.Page - 1) * tableData.PageSize)
                        .Take(tableData.PageSize * numberOfPages + 1);

                var rootIds = rootTasks.Select(x => x.RootId).ToList();
                // PageCount here holds the number of root rows fetched.
                tableData.PageCount = rootIds.Count;

                // Duplicates are removed only after PageCount is set, so PageCount counts fetched
                // root rows, not distinct ids.
                rootIds = rootIds.Distinct().ToList();
                // Taken from the filtered but unpaged query, so ViewableIds lists every matching
                // task whose RootId is among this page's roots; FormatRow uses it to grey out rows
                // outside the match.
                tableData.ViewableIds = query.Where(t => rootIds.Contains(t.RootId)).Select(x => x.Id).ToArray();

                return rootTasks;
            }
            else
            {
                if (tableData.TableState.SearchWords == null || tableData.TableState.SearchWords.Count() == 0)
                {
                    if (tableData.PageSize <= 0)
                    {
                        return query;
                    }
                    else
                    {
                        return query.Skip((tableData.Page - 1) * tableData.PageSize)
                            .Take(tableData.PageSize * numberOfPages + 1);
                    }
                }
                else
                {
                    // Search results are first cut to taskIssuanceOfSearch rows and then paged
                    // inside that cut.
                    if (tableData.PageSize <= 0)
                    {
                        return query.Take(taskIssuanceOfSearch);
                    }
                    else
                    {
                        // Example: a cap of 100 with Page 5 and PageSize 25 takes 100, skips 100
                        // and returns nothing.
                        return query.Take(taskIssuanceOfSearch)
                            .Skip((tableData.Page - 1) * tableData.PageSize)
                            .Take(tableData.PageSize * numberOfPages + 1);
                    }
                }
            }
        }


        /// <summary>
        /// Returns task types ordered by SortOrder, limited to those linked to the service when
        /// serviceId is positive, otherwise all types.
        /// </summary>
        private TaskTypeView[] GetTaskTypes(AlraNixDataContext dc, int serviceId)
        {
            IQueryable<TaskType> query;

            if (serviceId > 0)
            {
                query = dc.ServiceTaskTypes.Where(stt => stt.ServiceId == serviceId).Select(x => x.TaskType);
            }
            else
            {
                query = dc.TaskTypes.AsQueryable();
            }

            // All fields of the chosen types are loaded in one query and matched to each type in
            // memory by TypeId.
            var tasktypefields = serviceId > 0
                ? dc.ServiceTaskTypes.Where(stt => stt.ServiceId == serviceId)
                    .Select(x => x.TaskType).SelectMany(s => s.TaskTypeFields)
                    .ToList()
                : dc.TaskTypes.SelectMany(s => s.TaskTypeFields).ToList();

            var orderedQuery = query.OrderBy(x => x.SortOrder);

            // The types are materialized before projection, so ToXElement runs in memory on
            // NameXmlMapped rather than in the database query.
            return orderedQuery.ToList()
                .Select(s => new {Id = s.Id, NameXmlMapped = s.NameXmlMapped}).ToList()
                .Select(t => new TaskTypeView
                {
                    Id = t.Id,
                    NameXml = t.NameXmlMapped.ToXElement(),
                    TaskTypeFields = tasktypefields.Where(td => td.TypeId == t.Id).Select(ttf =>
                        new TaskTypeFieldView
                        {
                            Id = ttf.Id,
                            FieldType = (FieldType)ttf.FieldTypeId,
                            NameXml = ttf.NameXml,
                            ShowAdditionalFields = ttf.ShowAdditionalFields,
                        }
                    ).ToArray()
                }).ToArray();
        }

        /// <summary>
        /// Wraps the detail rows from ConvertItemToObjectAsync as an IQueryable; taskTableData is
        /// not used.
        /// </summary>
        private async Task<IQueryable> ConvertQueryToResultAsync(AlraNixDataContext dc,
            IQueryable<Models.Task> query, TableState tableState,
            TaskTableData taskTableData, int serviceId, string userTimeZoneId, IAlraNixIdentity identity,
            bool excel = false, bool tree = false, bool hasChildren = false)
        {
            return (await ConvertItemToObjectAsync(dc, query, tableState, serviceId,
                userTimeZoneId, identity, excel, tree, hasChildren)).AsQueryable();
        }

        private async Task<IEnumerable<TaskDetails>> ConvertItemToObjectAsync(AlraNixDataContext dc,
            IQueryable<Models.Task> query, TableState tableState, int serviceId, string userTimeZoneId, IAlraNixIdentity identity,
            bool excel = false, bool tree = false, bool hasChildren = false)
        {
            var columns = tableState.VisibleColumns;

            // Column ids are upper-cased here, so the server column list is matched
            // case-insensitively by name.
            List<string> serverColumns =
                new List<string>(columns.Select(x => x.Id.ToUpper()));
            serverColumns.Add("SERVICENAMEPATH");
            // Each column's Relations entries add their own columns, trimmed and upper-cased.
            serverColumns.AddRange(columns.Where(x => x.Relations != null).SelectMany(x => x.Relations)
                .Select(d => d.Trim().ToUpper()));

            // Tree rows need the hierarchy fields that FormatRow reads for indentation.
            if (tree)
            {
                serverColumns.Add("HASCHILDREN");
                serverColumns.Add("PARENTID");
                serverColumns.Add("PATH");
            }

            // Custom columns are passed once per Id even if several visible columns share it.
            var customColumns = columns.OfType<TaskCustomColumn>()
                .DistinctBy(x => x.Id)
                .ToArray();

            // These three columns are requested for every row whatever columns are visible.
            serverColumns.Add("RESOLUTIONTIMELEFT");
            serverColumns.Add("DEADLINE");
            serverColumns.Add("STATUSISPAUSED");

            try
            {
                var rows = await _taskListService.ConvertTasksToTaskDetailsAsync(dc, query,
                    serverColumns, customColumns,
                    serviceId,
                    userTimeZoneId, excel, identity);

                return rows;
            }
            catch
            {
                throw;
            }
        }

        private NameValueCollection FormatRow(object rawEntity, TableState tableState, int[] viewableIds, bool excel,
            bool tree)
        {
            // Cells of these columns are never wrapped in a task link.
            var chkCols = new[] {"ID", "PRIORITYID", "STATUSID", "OPTIONS"};
            TaskDetails entity = (TaskDetails) rawEntity;

            var result = new NameValueCollection();
            var columns = tableState.VisibleColumns;
            var pk = tableState.PrimaryKey;

            foreach (var column in columns)
            {
                // Excel templates ignore ExcelFormat for NAME and skip link wrapping because of
                // the continue.
                if (excel)
                {
                    if (column.Id.ToUpperInvariant() == "NAME")
                    {
                        result[column.Id] = "{@Name}";
                    }
                    else
                    {
                        result[column.Id] = column.ExcelFormat ?? "{@" + column.Id + "}";
                    }

                    continue;
                }

                var col = column.Id.ToUpperInvariant();
                switch (col)
                {
                    case "PRIORITYID":
                        result[column.Id] = column.Format ?? "{@" + column.Id + "}";
                        break;
                    case "SERVICENAME":
                        result[column.Id] = column.Format ?? "{@" + column.Id + "}";
                        break;
                    case "NAME":
                        if (tree)
                        {
                            if (entity.ParentId.HasValue)
                            {
                                // Depth counts '/' in Path; the spacer is 10 pixels at depth 1,
                                // then 15 per level, e.g. 30 at depth 2 and 45 at depth 3, with no
                                // spacer at depth 0.
                                int depth = entity.Path.Count(c => c == '/');
                                string offset = depth == 0
                                    ? string.Empty
                                    : "<img src=\"img/_.gif\" width=\"" +
                                      (depth == 1
                                          ? (depth * 15 - 5)
                                          : depth * 15) +
                                      "\" height=\"1\" />" +
                                      "<img src=\"img/children.png\"/>";
                                // Child rows fall back to the {@Name} placeholder as root rows do.
                                result[column.Id] = offset + (column.Format ?? "{@" + column.Id + "}");
                            }
                            else
                            {
                                result[column.Id] = column.Format ?? "{@" + column.Id + "}";
                            }

                            // Rows not in ViewableIds, such as roots present only because a
                            // descendant matched, get their name wrapped in a light grey span.
                            if (!viewableIds.Contains(entity.Id))
                            {
                                result[column.Id] = NonActive(result[column.Id]);
                            }
                        }
                        else
                            result[column.Id] = column.Format ?? "{@" + column.Id + "}";

                        break;
                    case "ATTACHMENTICON":
                        // An empty AttachmentIcon keeps the placeholder; otherwise the column
                        // Format is used.
                        result[column.Id] = string.IsNullOrEmpty(entity.AttachmentIcon)
                            ? ("{@" + column.Id + "}")
                            : column.Format;
                        break;
                    default:
                        result[column.Id] = column.Format ?? "{@" + column.Id + "}";
                        break;
                }

                // Typed columns outside chkCols get their template passed to AddLinkToTaskCell.
                if (column.Type != ColumnType.None && !chkCols.Contains(col))
                {
                    result[column.Id] = TableRowFormatHelper.AddLinkToTaskCell(result[column.Id], column);
                }
            }

            // The primary key placeholder is added even when its column is not visible.
            if (!string.IsNullOrEmpty(pk) && columns.All(vc => vc.Id != pk)) result[pk] = "{@" + pk + "}";
            if (tableState.HasRowClass) result["RowClass"] = "{@RowClass}";
            return result;
        }

        private string NonActive(string s)
        {
            return $"<span class=\"lightgrey\">{s}</span>";
        }

        /// <summary>
        /// Sets Value on the ElvetixTableColumnData objects held in dr cells, one per custom field
        /// of the task.
        /// </summary>
        private void GenerateExtendedFields(AlraNixDataContext dc, TaskDetails entity,
            string userTimeZoneId, bool excel, ref DataRow dr)
        {
            if (entity.TaskTypeFields != null && entity.TaskTypeFields.Any())
            {
                // Each cell of dr holds an ElvetixTableColumnData, so its Value is set through
                // this cast.
                Func<object, ElvetixTableColumnData> convert = o => (ElvetixTableColumnData) o;

                bool isBeatTfv = Models.Task.IsBetaTfv;
                foreach (var field in entity.TaskTypeFields)
                {
                    // With the beta flag set, display reads the raw Value as a string, which
                    // yields null for non-string values; Excel always uses GetValue. Null becomes
                    // an empty string.
                    var value = isBeatTfv && !excel ? field.Value as string : field.GetValue();
                    value = value != null ? value : "";

                    string s = value;
                    if (field.FieldType == FieldType.Bool)
                    {
                        // Any value other than "true" in any case, including empty, shows the No
                        // resource.
                        s = !String.IsNullOrWhiteSpace(s) && s.ToUpper() == "TRUE"
                            ? ResourceHelper.GeneralResource("Common.Yes")
                            : ResourceHelper.GeneralResource("Common.No");
                    }

                    if (field.FieldType == FieldType.Text || field.FieldType == FieldType.String)
                    {
                        // Text and string values are HTML-encoded before the display wrapping
                        // below.
                        s = System.Net.WebUtility.HtmlEncode(s);
                    }

                    if (!excel)
                    {
                        // Parsable dates are shown in the user's time zone; unparsable text is
                        // kept as it is.
                        if (field.FieldType == FieldType.Date && !string.IsNullOrWhiteSpace(s) &&
                            DateTime.TryParse(s, out DateTime d))
                        {
                            s = FormatHelper.ConvertToTimeZone(d, userTimeZoneId).ToSmartDateString();
                        }

                        // excel is false inside this branch, so ReplaceBr always runs here.
                        s = excel ? s : s.ReplaceBr();

                        // File fields show one link per non-deleted file of this task and field,
                        // joined by ", ".
                        if (field.FieldType == FieldType.File && !string.IsNullOrWhiteSpace(s))
                        {
                            var files = dc.TaskFiles.Where(tf =>
                                tf.TaskId == entity.Id && tf.FieldId == field.FieldId && !tf.IsDeleted);
                            var sb = new StringBuilder();
                            foreach (var f in files)
                            {
                                sb.AppendFormat("<a class=\"{0}\" href=\"Task/viewfile/{1}\">{2}</a>, ", "noul", f.Id,
                                    System.Net.WebUtility.HtmlEncode(f.Name));
                            }

                            var fileLinks = sb.ToString();
                            // Drops the trailing ", " left after the last link.
                            if (fileLinks.Length >= 2)
                                fileLinks = fileLinks.Substring(0, fileLinks.Length - 2);

                            convert(dr[field.ColumnId]).Value = fileLinks;
                        }
                        else if (dr.Table.Columns.Contains(field.ColumnId))
                            convert(dr[field.ColumnId]).Value =
                                "<a class=\"openlink\" href=\"Task/view/" + entity.Id + "\">" +
                                s +
                                "</a>";
                    }
                    else
                    {
                        if (field.FieldType == FieldType.Date && !string.IsNullOrWhiteSpace(s) &&
                            DateTime.TryParse(s, out DateTime d))
                        {
                            // MinValue and MaxValue dates export as an empty cell.
                            if (d == DateTime.MinValue || d == DateTime.MaxValue)
                            {
                                s = string.Empty;
                            }
                            else
                            {
                                // Excel dates use a fixed 24-hour format in the user's time zone.
                                s = FormatHelper.ConvertToTimeZone(d, userTimeZoneId).ToString("yyyy-MM-dd HH:mm");
                            }
                        }

                        if (dr.Table.Columns.Contains(field.ColumnId))
                            convert(dr[field.ColumnId]).Value = s;
                    }
                }
            }
        }
    }
}

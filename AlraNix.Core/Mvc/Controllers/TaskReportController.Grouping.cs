/*
 * Groups a report's tasks for display and pages the result. The Paginate override stores the full
 * query, fills _fullGroups either by date periods (GroupByDate) or by GroupQuery, and puts each
 * group's summary into ViewData["groups"]. It then keeps only tasks whose navigation chain to the
 * grouping column is non-null and hands the query to the base paging. The helpers look up Name and
 * Path values in the table named by TableAlias, where a path is a '|'-separated list of ids. The
 * second Paginate pages OneToManyGroup sequences and writes the paging values into ViewData.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using AlraNix.Domain.Models;
using AlraNix.Web.Infrastructure;
using AlraNix.Helpers;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc;
using AlraNix.Common;
using Npgsql;
using AngleSharp.Common;
using AlraNix.Common.Helpers;
using AlraNix.Security;
using AlraNix.Domain;
using AlraNix.Domain.TaskGroupReport;
using GroupResult = AlraNix.Domain.TaskGroupReport.GroupResult;
using System.Web;
using NPOI.SS.Formula.Functions;

namespace AlraNix.Mvc.Controllers
{
    partial class TaskReportController : ReportController<AlraNixDataContext, Task>
    {
        #region Group
        /// <summary>
        /// Splits tasks into consecutive periods of the "tb_date_group" period code (DatePeriod), from the day of the
        /// earliest grouped date to the end of the day of the latest. Returns an empty list when
        /// the setting is empty or not positive, or when no task has a date.
        /// </summary>
        private IEnumerable<GroupResult> GroupByDate(IQueryable<Task> query)
        {
            // Convert.ToInt32 is applied to this setting further down, so a non-empty, non-numeric
            // value throws there.
            var days = State["tb_date_group"];
            if (!string.IsNullOrEmpty(days))
            {
                List<GroupResult> grpMonths = new List<GroupResult>();
                // The tasks are loaded once so that each period's filter below runs in memory
                // instead of issuing one database query per period.
                var items = query.ToList().AsQueryable();
                var dates = query.Where(string.Format("it.{0}!=null", _groupColumn.GroupAlias)).Select(_groupColumn.GroupAlias).Cast<DateTime>();
                if (dates.Any())
                {
                    var minDate = dates.Min();
                    var maxDate = dates.Max();
                    // A default (MinValue) date would make the day arithmetic meaningless, so
                    // grouping is skipped and an empty list is returned.
                    if (Convert.ToInt32(days) > 0 && minDate != default(DateTime) && maxDate != default(DateTime))
                    {
                        TimeSpan span = maxDate.EndOfDay() - minDate.BeginOfDay();
                        DateTime beginTime = minDate.BeginOfDay();

                        while (span.TotalSeconds >= 0)
                        {
                            // The period ends at the end of the configured period, or at the end
                            // of the last day when that would pass the latest date. The ">
                            // beginTime" test stops a non-advancing step from looping forever.
                            var end = (beginTime.Add(Convert.ToInt32(days)) < maxDate) && beginTime.Add(Convert.ToInt32(days)) > beginTime ? beginTime.Add(Convert.ToInt32(days)) : maxDate.EndOfDay();
                            // The period bounds are converted between the user's time zone and the
                            // server zone before they are compared with the stored dates.
                            var tasks = items.Where(string.Format("it.{0} !=null && it.{0} >= @0 && it.{0} <=@1", _groupColumn.GroupAlias), beginTime.ConvertToTimeZone(Identity.TimeZoneId, TimeZoneInfo.Local.Id), end.ConvertToTimeZone(Identity.TimeZoneId, TimeZoneInfo.Local.Id)).Cast<Task>().ToList();
                            if (tasks.Any())
                            {
                                var oldGroup = "";
                                if (_fullGroups.Count > 0)
                                {
                                    // When _fullGroups already holds groups, the title reuses the
                                    // key of the group that contains this period's first task.
                                    // Single throws if that task is in no group or in more than
                                    // one.
                                    oldGroup = _fullGroups.Single(g => g.Items.Cast<Task>().Contains(tasks.First())).Key.ToString();
                                }
                                var beginDate = beginTime.BeginOfDay().GetFirstDate(Convert.ToInt32(days)).BeginOfDay();
                                var endDate = end.EndOfDay().GetLastDate(Convert.ToInt32(days)).EndOfDay() ;
                                string title = String.IsNullOrEmpty(oldGroup) ? string.Format(ResourceHelper.GeneralResource(@"Reports.GroupByDate"), _groupColumn.Title, (endDate - beginDate).Days + 1, beginDate, endDate) : oldGroup;
                                // "tb_orderby" holds a column and an optional direction, as in
                                // "Name desc". A single word sorts ascending, and any second word
                                // other than "asc" sorts descending.
                                string order = State["tb_orderby"].Trim().Split(' ')[0];
                                string descOrder = State["tb_orderby"].Trim().Split(' ').Length == 2 ? State["tb_orderby"].Trim().Split(' ')[1] ?? "asc" : "asc";
                                var orderedTasks = descOrder == "asc" ? tasks.AsQueryable().OrderBy(order) : tasks.AsQueryable().OrderByDescending_(order);
                                grpMonths.Add(new GroupResult() { Count = tasks.Count(), Items = orderedTasks.ToList(), Key = title });

                            }
                            // The span shrinks by the whole days this period covered, counted
                            // inclusively. Once it goes negative the loop ends, and the next
                            // period starts on the day after this one ends.
                            span -= new TimeSpan((end - beginTime).Days + 1, 0, 0, 0);
                            beginTime = end.AddDays(1).BeginOfDay();

                        }
                        return grpMonths;
                    }
                }
            }
            return new List<GroupResult>();
        }
        private Dictionary<string, List<Task>> GetGroupTasks(AlraNixDataContext dc, IEnumerable<int> ids)
        {
            // The prefix is GroupAlias cut at the position of the last '.' in PathAlias, so both
            // aliases must share it. For example, "Project.Name" and "Project.Path" give
            // "Project".
            var prefix = _groupColumn.GroupAlias.Substring(0, _groupColumn.PathAlias.LastIndexOf("."));
            var Items = new Dictionary<string, List<Task>>();
            foreach (int id in ids)
            {
                var gitems = dc.Tasks.Where(string.Format("it.{0}.Id=@0", prefix), id);
                // The key is the row's Id as text, or "" when TableAlias names no table.
                // Dictionary.Add throws if two ids produce the same key.
                var groupName = dc.GetTableByName(_groupColumn.TableAlias)?.Where("Id=@0", id).Select("Id").First().ToString() ?? "";
                Items.Add(groupName, gitems.InRange(t => t.Id, 2000, _taskIds).ToList());
            }
            return Items;
        }
        private string GetNameById(AlraNixDataContext dc, int id)
        {
            // First throws when no row has this id. An empty Name falls back to the id's text.
            var groupName = dc.GetTableByName(_groupColumn.TableAlias)?.Where("Id=@0", id).Select("Name").First();
            if (!string.IsNullOrEmpty(groupName?.ToString()))
                return groupName.ToString();
            return id.ToString();
        }
        private string GetPathById(AlraNixDataContext dc, int? id)
        {
            if (dc == null || !id.HasValue)
                return null;
            // If no Path is stored, the id's own text is returned in its place.
            var path = dc.GetTableByName(_groupColumn.TableAlias)?.Where("Id=@0", id).Select("Path").First()?.ToString();

            if (!string.IsNullOrEmpty(path))
                return path;
            return id.ToString();
        }
        private int Level(GroupResult groupResult)
        {
            return Level(groupResult.Items.Cast<Task>().AsQueryable(), null, null);
        }
        private int Level(IQueryable<Task> items, AlraNixDataContext dc, int? id)
        {
            // The path comes from the first item; when there are no items it is looked up by id.
            // With a null dc or id, that lookup returns null.
            string path = items.Select(_groupColumn.PathAlias).Cast<String>().FirstOrDefault() ?? GetPathById(dc, id);
            if (string.IsNullOrEmpty(path))
                return 0;
            // Level is the number of '|' characters minus one. For example, "|3|7|" has three bars
            // and gives level 2.
            return path.Count(c => c == '|') - 1;
        }
        private IEnumerable<int> TreePathIds(GroupResult groupResult)
        {
            var path = groupResult.Items.Cast<Task>().AsQueryable().Select(_groupColumn.PathAlias).Cast<String>().FirstOrDefault();
            if (string.IsNullOrEmpty(path))
                return new int[] { };
            // Empty pieces are dropped, so "|3|7|12|" yields 3, 7 and 12. The last id, which is
            // the group itself, is then removed, leaving the ancestors 3 and 7.
            var ids = path.Split('|').Where(p => !string.IsNullOrEmpty(p)).Select(p => Convert.ToInt32(p)).ToList();
            ids.RemoveAt(ids.Count() - 1);
            return ids.ToArray();
        }
        private IEnumerable<int> FullTreePathIds(IQueryable<Task> items, AlraNixDataContext dc, int? id)
        {
            var path = items.Select(_groupColumn.PathAlias).Cast<String>().FirstOrDefault() ?? GetPathById(dc, id);
            if (string.IsNullOrEmpty(path))
                return new int[] { };
            // Rows whose Path starts with this path are the node and all of its descendants.
            return dc.GetTableByName(_groupColumn.TableAlias).Where("it.Path.StartsWith(@0)", path).Select("Id").Cast<int>();
        }
        private IEnumerable<OneToManyGroup> Paginate(System.Collections.Generic.IEnumerable<OneToManyGroup> query)
        {
            Count = query.Count();
            if (!ViewData.ContainsKey("excel"))
            {
                // With Count 45 and PageSize 20, PageCount is ceil(2.25) = 3. When Count is at
                // most PageSize, PageCount keeps its previous value.
                if (Count > PageSize)
                    PageCount = (int)Math.Ceiling((double)Count / (double)PageSize);

                // A page number outside 1..PageCount falls back to page 1.
                if (Page > PageCount || Page <= 0)
                    Page = 1;
            }
            else
            {
                // For Excel export, everything goes on a single page of up to 65500 groups.
                Page = 1;
                PageCount = 1;
                PageSize = 65500;
            }

            ViewData["Page"] = Page;
            ViewData["PageCount"] = PageCount;
            ViewData["Count"] = Count;
            ViewData["PageSize"] = PageSize;

            if (PageSize > 0)
            {
                // Skip and Take on the IEnumerable are re-evaluated by the Count below and again
                // by the caller's enumeration.
                query = query.Skip((Page - 1) * PageSize).Take(PageSize);
            }
            ViewData["CountOnPage"] = query.Count();
            return query;
        }
        #endregion Group
        protected override IQueryable<Task> Paginate(AlraNixDataContext dc, IQueryable<Task> query)
        {
            // The unpaged query is kept in _fullQuery, and _fullGroups is reset for each request
            // before it is refilled.
            _fullQuery = query;
            _fullGroups = new List<GroupResult>();
            if (_groupColumn != null && !_groupColumn.IsOneToMany)
            {
                _fullGroups.AddRange( _groupColumn.IsDate ? GroupByDate(query) : GroupQuery(query));
                // The page shows each group's title with its count and the totals chosen on the grouping form.
                ViewData["groups"] = _fullGroups.Select(g => GenerateSummary(dc, g)).ToList();
                // The last segment of the alias is dropped, so "Project.Client.Name" produces the
                // condition "it.Project!=null && it.Project.Client!=null". A one-segment alias
                // keeps that segment and tests the column itself.
                var names = _groupColumn.GroupAlias.Split('.').ToList();
                var name = "";
                var conditions = new List<string>();
                if (names.Count > 1)
                    names.RemoveAt(names.Count - 1);

                foreach (var item in names)
                {
                    if (!string.IsNullOrEmpty(name))
                        name += ".";
                    name += item;
                    conditions.Add(string.Format("it.{0}!=null", name));
                }
                var cond = string.Join(" && ", conditions.ToArray());
                query = query.Where(cond);
                return base.Paginate(dc, query);
            }
            // One-to-many and ungrouped reports are returned without calling base.Paginate.
            return query;
        }

        private string GenerateSummary(AlraNixDataContext dc,GroupResult groupResult)
        {
            return GenerateSummary(dc, groupResult.Key.ToString(), groupResult.Items.Cast<Task>());
        }
    }
}

/*
 * Builds the row groups and status-transition lists that source reports use for tasks. The first
 * GenerateQuery reads the group entities for a chosen grouping from the context and materializes
 * them as GroupInRowModel rows. It then gives each row a deferred Tasks query that narrows the
 * caller's task query to that group, and returns the list as an in-memory IQueryable. GetChilds
 * does the same for rows below a tree node, matched by a Path prefix. The second GenerateQuery
 * turns task lifetime records into TransitionViewModel entries, querying the substitute role once
 * per service and editor pair.
 */
using AlraNix.Mvc.Enums;
using AlraNix.Mvc.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using Microsoft.EntityFrameworkCore;

namespace AlraNix.Mvc.Helpers
{
    public static class SourceReportHelper
    {
        /// <summary>
        /// Returns one row per group for the chosen property. Each Tasks value is an unexecuted
        /// query over taskQuery, so task rows are read only when a caller enumerates a group's
        /// Tasks. Group rows come from the whole context, not from taskQuery, so a group with no
        /// matching tasks still gets a row whose Tasks yields nothing.
        /// </summary>
        public static IQueryable<GroupInRowModel> GenerateQuery(AlraNixDataContext dc, IQueryable<Task> taskQuery, ReprotType reportType, ReportGroupProperty? type, bool useExecutorsFromExpenses = false)
        {
            // In this report type, grouping is ignored: a single row without Id or name carries
            // the whole, unfiltered task query.
            if (reportType == ReprotType.IndecatorsInTheRows)
            {
                return new List<GroupInRowModel>() { new GroupInRowModel() { Tasks = taskQuery } }.AsQueryable();
            }
            else
            {
                // A null type, or a value without a case below, falls through to the exception at
                // the end of the method.
                switch (type)
                {
                    case ReportGroupProperty.Services:
                        // Only root services, those without ParentId, become rows here, in
                        // OrderNumber order; their descendants are reached through GetChilds.
                        var rootServices = dc.Services.Where(x => !x.ParentId.HasValue).OrderBy(x => x.OrderNumber);
                        var resultServices = rootServices.Select(x => new GroupInRowModel
                        {
                            NameXml = x.NameXmlMapped,
                            GroupProperty = ReportGroupProperty.Services,
                            Path = x.Path,
                            Id = x.Id,
                            HasChild = dc.Services.Any(s => s.ParentId == x.Id),
                            ParentId = x.ParentId
                        }).ToList();
                        // The lambda captures each materialized row, so every row's Tasks filters
                        // on its own service Id.
                        resultServices.ForEach(x => { x.Tasks = taskQuery.Where(t => t.ServiceId == x.Id); });
                        return resultServices.AsQueryable();
                    case ReportGroupProperty.Categories:
                        // Root categories are ordered by Id after projection; a task listed under
                        // several categories appears in each of their rows.
                        var rootCategories = dc.Categories.Where(x => !x.ParentId.HasValue);
                        var resultCategories = rootCategories.Select(x => new GroupInRowModel
                        {
                            GroupProperty = ReportGroupProperty.Categories,
                            Path = x.Path,
                            Id = x.Id,
                            NameXml = x.NameXmlMapped,
                            HasChild = dc.Categories.Any(s => s.ParentId == x.Id),
                            ParentId = x.ParentId
                        }).OrderBy(x => x.Id).ToList();
                        resultCategories.ForEach(c => { c.Tasks = taskQuery.Where(t => t.TaskCategories.Any(x => x.CategoryId == c.Id)); });
                        return resultCategories.AsQueryable();
                    case ReportGroupProperty.TaskType:
                        var taskTypes = dc.TaskTypes;
                        var resultTaskTypes = taskTypes.Select(tt => new GroupInRowModel
                        {
                            Id = tt.Id,
                            GroupProperty = ReportGroupProperty.TaskType,
                            NameXml = tt.NameXmlMapped
                        }).OrderBy(x => x.Id).ToList();
                        // Every task type in the context becomes a row, matched through the task's
                        // TaskType navigation rather than a foreign key column.
                        resultTaskTypes.ForEach(tt => { tt.Tasks = taskQuery.Where(t => t.TaskType.Id == tt.Id); });
                        return resultTaskTypes.AsQueryable();
                    case ReportGroupProperty.Executors:
                        if (!useExecutorsFromExpenses)
                        {
                            // Candidates are every user who is an executor of any task in the
                            // context, deduplicated, ordered by name.
                            var executors = dc.TaskExecutors.Select(x => x.User).Distinct();
                            var executorGroups = executors.Select(e => new GroupInRowModel
                            {
                                Id = e.Id,
                                GroupProperty = ReportGroupProperty.Executors,
                                Name = e.Name
                            }).OrderBy(x => x.Name).ToList();
                            executorGroups.ForEach(e => { e.Tasks = taskQuery.Where(t => t.TaskExecutors.Any(x => x.UserId == e.Id)); });
                            return executorGroups.AsQueryable();
                        }
                        else
                        {
                            // Each list runs its own query and collects the users attached to the
                            // filtered tasks, either as executors or through expenses.
                            var taskExecutorIds = taskQuery.SelectMany(t => t.TaskExecutors).Select(x => x.User).Distinct().Select(ae => ae.Id).ToList();
                            var taskExpenseExecutorIds = taskQuery.SelectMany(t => t.TaskExpenses).Select(x => x.User).Distinct().Select(ae => ae.Id).ToList();
                            var ids = new List<int>();
                            ids.AddRange(taskExecutorIds);
                            ids.AddRange(taskExpenseExecutorIds);

                            // Ids from executors and expense users are concatenated and may
                            // repeat. InRange receives 2000 and the id array; as in the other
                            // branches, groups are materialized and Tasks is assigned afterwards.
                            var query = dc.Users.InRange(u => u.Id, 2000, ids.ToArray()).Select(e => new GroupInRowModel
                            {
                                Id = e.Id,
                                GroupProperty = ReportGroupProperty.Executors,
                                Name = e.Name
                            }).OrderBy(x => x.Name).ToList();
                            // A task counts for a user if the user is among its executors or
                            // recorded one of its expenses, so one task can appear under several
                            // users.
                            query.ForEach(e => { e.Tasks = taskQuery.Where(t =>t.TaskExecutors.Any(x => x.UserId == e.Id) || t.TaskExpenses.Any(te => te.UserId == e.Id)); });
                            return query.AsQueryable();
                        }
                    case ReportGroupProperty.ExecutorsGroup:
                        // Each executor group is matched on the task's ExecutorGroupId; tasks
                        // without a group fall into no row.
                        var allExecutorGroups = dc.ExecutorGroups;
                        var res = allExecutorGroups.Select(e => new GroupInRowModel
                        {
                            Id = e.Id,
                            GroupProperty = ReportGroupProperty.ExecutorsGroup,
                            Name = e.Name
                        }).OrderBy(x => x.Name).ToList();
                        res.ForEach(e => { e.Tasks = taskQuery.Where(t => t.ExecutorGroupId == e.Id); });
                        return res.AsQueryable();
                    case ReportGroupProperty.IssuersDepartments:
                        // Root companies stand for issuer departments; tasks are matched by the
                        // company of the task's creator.
                        var rootDepartments = dc.Companies.Where(x => !x.ParentId.HasValue);
                        var resultDepartments = rootDepartments.Select(x => new GroupInRowModel
                        {
                            Id = x.Id,
                            GroupProperty = ReportGroupProperty.IssuersDepartments,
                            Name = x.Name,
                            Path = x.Path,
                            HasChild = dc.Companies.Any(s => s.ParentId == x.Id),
                            ParentId = x.ParentId
                        }).OrderBy(x => x.Name).ToList();
                        resultDepartments.ForEach(c => { c.Tasks = taskQuery.Where(t => t.Creator.CompanyId == c.Id); });
                        return resultDepartments.AsQueryable();
                    case ReportGroupProperty.IssuersUser:
                        // Candidates are every distinct creator across all tasks in the context,
                        // not only those in taskQuery.
                        var creators = dc.Tasks.Select(x => x.Creator).Distinct();
                        var result = creators.Select(e => new GroupInRowModel
                        {
                            Id = e.Id,
                            GroupProperty = ReportGroupProperty.IssuersUser,
                            Name = e.Name
                        }).OrderBy(x => x.Name).ToList();
                        result.ForEach(c => { c.Tasks = taskQuery.Where(t => t.CreatorId == c.Id); });
                        return result.AsQueryable();
                    case ReportGroupProperty.Asset:
                        // Root assets are loaded first and projected in memory, so Name can come
                        // from GenerateFullName. For each root, HasChild loads the asset table
                        // again and checks for a matching ParentId in memory.
                        return dc.Assets.Where(x => !x.ParentId.HasValue).ToList()
                            .Select(u => new GroupInRowModel()
                            {
                                HasChild = dc.Assets.ToList().Any(s => s.ParentId == u.Id),
                                GroupProperty = ReportGroupProperty.Asset,
                                Id = u.Id,
                                Path = u.Path,
                                Name = u.GenerateFullName(),
                                Tasks = taskQuery.Where(t => t.TaskAssets.Any(a => a.AssetId == u.Id)),
                                ParentId = u.ParentId
                            }).OrderBy(x => x.Name).AsQueryable();
                    case ReportGroupProperty.AssetType:
                        // All asset types are loaded and projected in memory; a task falls in a
                        // type's row when any of its assets has that TypeId.
                        return dc.AssetTypes.ToList().Select(at => new GroupInRowModel
                        {
                            Id = at.Id,
                            GroupProperty = ReportGroupProperty.AssetType,
                            Name = at.Name,
                            Tasks = taskQuery.Where(t => t.TaskAssets.Any(a => a.Asset.TypeId == at.Id))
                        }).OrderBy(x => x.Name).AsQueryable();
                    case ReportGroupProperty.ServiceOwner:
                        // The name order is applied in the database, and the in-memory projection
                        // that follows keeps it.
                        var serviceOwners = dc.Users.Where(x => x.ServiceOwners.Any(so => !so.IsSubstitute))
                            .OrderBy(u => u.Name);

                        // Service ids are materialized per owner before building groups, so each
                        // Tasks filter uses a local list. Owners with only substitute links are
                        // excluded by the earlier filter, and substitute service links do not
                        // count in serviceIds.
                        return serviceOwners
                            .Select(s => new { s.Id, s.Name, serviceIds = s.ServiceOwners.Where(ss => !ss.IsSubstitute).Select(ss => ss.ServiceId).ToList() })
                            .ToList()
                            .Select(x => new GroupInRowModel
                            {
                                Name = x.Name,
                                GroupProperty = ReportGroupProperty.ServiceOwner,
                                Id = x.Id,
                                Tasks = taskQuery.Where(t => x.serviceIds.Contains(t.ServiceId))
                            }).AsQueryable();
                }
                // Reached for a null type or one without a case, such as a value added to the enum
                // later.
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Produces one entry per recorded status change of the tasks in taskQuery. A change whose
        /// editor is set is kept only when that editor holds the substitute role on the task's
        /// service. The result is a materialized list, not a query.
        /// </summary>
        public static IList<TransitionViewModel> GenerateQuery(AlraNixDataContext dc, IQueryable<TaskLifetime> taskQuery)
        {
            var transitionViewModels = new List<TransitionViewModel>();
            // Caches the substitute check per service and editor pair, keyed as
            // "ServiceId_EditorId", so each pair hits the database once per call.
            var serviceUserIdSupps = new Dictionary<string, bool>();
            // The projection runs in the database, and grouping by TaskId happens in memory after
            // ToList.
            var taskLifeTimes = taskQuery.Select(tl => new { tl.TaskId, tl.Task.ServiceId, tl.Date, tl.EditorId, tl.StatusId, tl.OldStatusId }).ToList().GroupBy(tl => tl.TaskId);
            var taskIds = taskLifeTimes.Select(s => s.Key).ToList();
            // The earliest date across all tasks bounds the lookup of earlier records; with no
            // records Min yields null and a fixed fallback date is used, though no task is then
            // processed.
            var mDate = taskLifeTimes.Min(s => new DateTime?(s.Min(ss => ss.Date))) ?? new DateTime(2001, 1, 1);
            // Only records older than that global earliest date are fetched, for the same task
            // ids, as candidates for each task's preceding state.
            var lastTaskLifeTimes = dc.TaskLifetimes.Where(s => s.Date < mDate &&
                                                                   taskIds.Contains(s.TaskId))
                                                                   .Select(s => new { s.TaskId, s.Task.ServiceId, s.Date, s.EditorId, s.StatusId, s.OldStatusId }).ToList();

            foreach (var task in taskLifeTimes)
            {
                var tlts = task.OrderBy(t => t.Date).ToArray();
                var minDate = tlts.Min(ttl => ttl.Date);
                // Of the fetched earlier records, the one closest before this task's first
                // in-query record is taken; ordering by date and taking the last picks the latest.
                var lastBefore = lastTaskLifeTimes.Where(tl => tl.TaskId == task.Key && tl.Date < minDate).OrderBy(tl => tl.Date).LastOrDefault();
                // Prepending it lets the loop below, which starts at index 1, still emit the first
                // in-query record. Example: in-query dates d3, d5 and an earlier d1 give [d1, d3,
                // d5], so d3 and d5 are emitted; without d1 only d5 is.
                if (lastBefore != null) tlts = new[] { lastBefore }.Concat(tlts).ToArray();
                for (var i = 1; i < tlts.Length; i++)
                {
                    var stop = tlts[i];
                    // Records without a previous status do not describe a transition and are
                    // skipped.
                    if (stop.OldStatusId != null)
                    {
                        //Проверяется, является ли исполнитель заместителем
                        if (stop.EditorId != null)
                        {
                            var serviceUserIdStr = $"{stop.ServiceId}_{stop.EditorId}";
                            var isSubstitute = false;
                            if (!serviceUserIdSupps.ContainsKey(serviceUserIdStr))
                            {
                                isSubstitute = dc.ServiceUserSimplyViews.Any(su =>su.ServiceId == stop.ServiceId &&
                                     su.UserId == stop.EditorId &&
                                     su.Role.TypeId == (int)RoleTypeEnum.Substitute);
                                serviceUserIdSupps[serviceUserIdStr] = isSubstitute;
                            }
                            else
                            {
                                isSubstitute = serviceUserIdSupps[serviceUserIdStr];
                            }
                            // Changes made by a user without the substitute role on this service
                            // are dropped. Changes with no editor skip this check and are kept,
                            // with UserId 0 from GetValueOrDefault.
                            if (!isSubstitute) continue;
                        }

                        transitionViewModels.Add(new TransitionViewModel
                        {
                            Date = stop.Date,
                            Transition = new Transition { IdFrom = stop.OldStatusId.GetValueOrDefault(), IdTo = stop.StatusId.GetValueOrDefault() },
                            UserId = stop.EditorId.GetValueOrDefault(),
                            TaskId = task.Key,
                            ServiceId = task.First().ServiceId,
                            StatusId = stop.StatusId.GetValueOrDefault()
                        });
                    }
                }
            }
            return transitionViewModels;
        }

        /// <summary>
        /// Builds the prefix "rootId|", for example "7|" for root 7, and delegates to the pattern
        /// overload.
        /// </summary>
        public static IQueryable<GroupInRowModel> GetChilds(AlraNixDataContext dc, IQueryable<Task> baseQuery, ReportGroupProperty type, int rootId)
        {
            var pattern = string.Format("{0}|", rootId);
            return GetChilds(dc, baseQuery, type, pattern);
        }

        /// <summary>
        /// Returns rows for every non-root entity whose Path starts with pattern, each with a
        /// deferred Tasks filter over baseQuery as in GenerateQuery. Types without a case return
        /// null, so callers must check for it. GroupProperty is not set on these rows.
        /// </summary>
        public static IQueryable<GroupInRowModel> GetChilds(AlraNixDataContext dc, IQueryable<Task> baseQuery, ReportGroupProperty type, string pattern)
        {
            switch (type)
            {
                case ReportGroupProperty.IssuersDepartments:
                    // StartsWith is a plain prefix test on Path, so depth below the root is not
                    // limited by this filter.
                    var childDepartments = dc.Companies.Where(c => c.ParentId.HasValue && c.Path.StartsWith(pattern));
                    var resultDepartments = childDepartments.Select(c => new GroupInRowModel()
                    {
                        Id = c.Id,
                        Name = c.Name,
                        Path = c.Path,
                        HasChild = dc.Companies.Any(s => s.ParentId == c.Id),
                        ParentId = c.ParentId
                    }).ToList();
                    resultDepartments.ForEach(x => { x.Tasks = baseQuery.Where(t => t.Creator.CompanyId == x.Id); });
                    return resultDepartments.AsQueryable();
                case ReportGroupProperty.Services:
                    // Unlike the root services, child service rows are not sorted here; they keep
                    // whatever order the database returns.
                    var childServices = dc.Services.Where(x => x.ParentId.HasValue && x.Path.StartsWith(pattern));
                    var resultServices = childServices.Select(x => new GroupInRowModel
                    {
                        NameXml = x.NameXmlMapped,
                        Path = x.Path,
                        Id = x.Id,
                        HasChild = dc.Services.Any(s => s.ParentId == x.Id),
                        ParentId = x.ParentId
                    }).ToList();
                    resultServices.ForEach(x => { x.Tasks = baseQuery.Where(t => t.ServiceId == x.Id); });
                    return resultServices.AsQueryable();
                case ReportGroupProperty.Categories:
                    var childCategories = dc.Categories.Where(x => x.ParentId.HasValue && x.Path.StartsWith(pattern));
                    var resultCategories = childCategories.Select(c => new GroupInRowModel
                    {
                        Path = c.Path,
                        Id = c.Id,
                        NameXml = c.NameXmlMapped,
                        HasChild = dc.Categories.Any(s => s.ParentId == c.Id),
                        ParentId = c.ParentId
                    }).ToList();
                    resultCategories.ForEach(c => { c.Tasks = baseQuery.Where(t => t.TaskCategories.Any(x => x.CategoryId == c.Id)); });
                    return resultCategories.AsQueryable();
                case ReportGroupProperty.Asset:
                    // Child asset rows use Name directly, while root asset rows are named through
                    // GenerateFullName.
                    var childAssets = dc.Assets.Where(x => x.ParentId.HasValue && x.Path.StartsWith(pattern));
                    var resultAssets = childAssets.Select(u => new GroupInRowModel()
                    {
                        Id = u.Id,
                        Path = u.Path,
                        Name = u.Name,
                        HasChild = dc.Assets.Any(s => s.ParentId == u.Id),
                        ParentId = u.ParentId
                    }).ToList();
                    resultAssets.ForEach(x => { x.Tasks = baseQuery.Where(t => t.TaskAssets.Any(a => a.AssetId == x.Id)); });
                    return resultAssets.AsQueryable();
                default:
                    // Any grouping without a tree structure here gives null instead of an empty
                    // sequence.
                    return null;
            }
        }
    }
}

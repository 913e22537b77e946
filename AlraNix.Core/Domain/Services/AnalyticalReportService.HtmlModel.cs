/*
 * Builds the analytical task report that is shown as HTML: it filters tasks by the report
 * parameters and returns one sorted page of mapped rows as JSON. GenerateHtmlModel starts from
 * Queryable(vm) and hands it to GenerateIQueryable, which narrows it in three passes: a combined
 * Where over the selected parameters, a date window chosen by DatesFilter, and then the simple and
 * saved user filters. It then lists one FilterContainer per non-empty selection, plus one for
 * dates, and hands them to ExcludeRange. Everything stays a deferred query until the mapper output
 * is sorted, paged and materialized.
 */
using AlraNix.Domain.Constants;
using AlraNix.Domain.Interfaces;
using Microsoft.EntityFrameworkCore;
using AlraNix.Domain.ReportModels;
using AlraNix.Helpers;
using AlraNix.Helpers.Extensions;
using AlraNix.Domain.Models;
using AlraNix.Mvc.Infrastructure.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AlraNix.Domain.ViewModels;
using AlraNix.Domain.ReportModels.ExcelContentHandlers;
using AlraNix.Domain.ViewModels.Mappers;
using AlraNix.Security;

namespace AlraNix.Domain.Services
{
    public partial class AnalyticalReportService : BaseReportService<Models.Task, AnalyticalReportParam>
    {
        /// <summary>
        /// Sorting defaults to "Number" descending when vm.Sorter gives no order. Paging is applied
        /// after sorting, so each page is a slice of the ordered result.
        /// </summary>
        public override async Task<Tuple<dynamic, string>> GenerateHtmlModel(ReportViewModel<AnalyticalReportParam> vm, IAlraNixPrincipal principal)
        {
            // Every lookup and the task query itself use the data context taken from the
            // principal, so they all read from the same context.
            var dc = principal.GetDataContext(Context);
            // GenerateIQueryable is declared to return a non-generic IQueryable, so its result is
            // cast back to IQueryable<Models.Task> here.
            var query = (IQueryable<Models.Task>)await GenerateIQueryable(vm, principal, Queryable(vm), dc);

            return await new ResultMvcModel
            {
                ViewData = vm,
                Data = new
                {
                    Columns = (await new AnalyticalReportMapper().ToModelQuery(query)
                        .ApplySorting(vm.Sorter, "Number", AppearanceSortDirectionConstants.DESC)
                        .ApplyPaging(vm.Pager)
                        .ToListAsync())
                }
            }.ToJson();
        }

        /// <summary>
        /// Returns the filtered task query without running it. Only the lookup lists built at the
        /// start and the executor name loop query the database early.
        /// </summary>
        private async Task<IQueryable> GenerateIQueryable(ReportViewModel<AnalyticalReportParam> vm,
            IAlraNixPrincipal principal,
            IQueryable<Models.Task> query,
            AlraNixDataContext dc)
        {
            // Service ids come from GetNotRecursive over the selected services and are loaded into
            // memory as a plain id list.
            var services = (await dc.Services.GetNotRecursive(vm.Param.Services).ToListAsync()).Select(s => s.Id);            
            var departments = (await dc.Companies.Where(c => vm.Param.Deps.Contains(c.Id)).ToListAsync()).Select(c => c.Name);
            var assets = (await dc.Assets.Where(a => vm.Param.Assets.Contains(a.Id) || 
                vm.Param.Categories.Contains(a.CategoryId) ||
                vm.Param.Types.Contains(a.TypeId)).ToListAsync()).Select(s => s.Name);
            var categories = dc.Categories
                .Where(s => vm.Param.Categories.Contains(s.Id))
                .Select(c => c.Name);
            var types = dc.TaskTypes
                .Where(u => vm.Param.Types.Contains(u.Id))
                .Select(c => c.Name);
            var executorGroups = dc.ExecutorGroups
                .Where(v => vm.Param.ExecutorGroups.Contains(v.Id))
                .Select(c => c.Name);
            // Takes every department that appears on any task as executor or initiator department
            // and keeps those that are also a department of a user returned by GetForDepartments.
            // For example, task departments {3, 5, 7} and user departments {5, 9} give {5}.
            var deptExecutors = (await dc.Tasks
                .Select(u => u.DepartmentExecutorId)
                .Concat(dc.Tasks.Select(u => u.DepartmentInitiatorId))
                .Where(u => u != null)
                .Distinct()
                .ToListAsync())
                .Where(b => b != null)
                .Intersect((await dc.Users.GetForDepartments(vm.Param.DeptExecutors).Select(u => u.DepartmentId).ToListAsync()))
                .ToHashSet();
            // Keeps executor ids that are also users of the selected departments. With no
            // department selected, an id passes when no executor was chosen or it is one of the
            // chosen executors; for example, Executors [4] keeps only 4. Otherwise it must be in
            // deptExecutors.
            var executorIds = await dc.Tasks
                .Where(u => u.ExecutorId != null)
                .Select(u => u.ExecutorId)
                .Intersect(
                    dc.Users.GetForDepartments(vm.Param.DeptExecutors)
                    .Select(u => (int?)u.Id)
                ).Where(s => !vm.Param.DeptExecutors.Any() && 
                    (!vm.Param.Executors.Any() || vm.Param.Executors.Contains((int)s!)) ||
                    deptExecutors.Contains(s)
                ).Distinct()
                .ToListAsync();
            // Each executor id is resolved to a user name with its own awaited query, so this
            // costs one round trip per id.
            var executors = new List<string>();
            foreach (var executorId in executorIds)
            {
                executors.Add(await dc.Users.GetUserName(executorId));
            }
            
            // An empty selection switches its own filter off. IsClose 2 keeps both closed and open
            // tasks, 1 keeps tasks where CloseDate is true, and any other value keeps those where
            // it is false. Pk 0 ignores repair status, 1 keeps IsOutRepair tasks, and other values
            // keep IsNotOutRepair tasks.
            query = query
                    .Where(u => (/* Service filter */
                        (!vm.Param.Services.Any() || services.Intersect(u.Services.Select(s => s.Id)).Any()) &&

                        (/* DeptInitiator filter */
                        !vm.Param.Deps.Any() || 
                            vm.Param.Deps.Contains((int)u.DepartmentInitiatorId
                        )) &&

                        (/* DeptExecutor filter */
                        !vm.Param.DeptExecutors.Any() ||
                        vm.Param.DeptExecutors.Contains((int)u.DepartmentExecutorId!))
                    )
                 && (/* Executor filter */
                !vm.Param.Executors.Any() || u.Executors.Any(s =>
                  vm.Param.Executors.Contains((int)s.Id))) &&
                  (/* State filter */
                 !vm.Param.States.Any() || vm.Param.States.Contains(u.State.Id)) &&
                        (/* Date filter */
                 (vm.Param.IsClose == 2 ? (u.CloseDate || !u.CloseDate) :
                 vm.Param.IsClose == 1 ? (u.CloseDate) : (!u.CloseDate)) &&
                 (vm.Param.Pk == 0 || (vm.Param.Pk == 1 ?
                            u.IsOutRepair : u.IsNotOutRepair))));
            // DatesFilter 1 filters on creation date, 2 on perform date, and any other value on
            // close date time.
            if (vm.Param.DatesFilter == 1)
            {
                // The start bound is the start of its day and the end bound goes through EndDay,
                // so both whole days are included.
                query = query.Where(u => vm.Param.FilterStart == null || u.CreateDate >= vm.Param.FilterStart.GetValueOrDefault().Date)
                        .Where(u => vm.Param.FilterEnd == null || u.CreateDate <= vm.Param.FilterEnd.EndDay());
            }
            else if (vm.Param.DatesFilter == 2)
            {
                // Only the date part of PerformDate is compared, so the time of day plays no part
                // at the start bound.
                query = query.Where(u => vm.Param.FilterStart == null || u.PerformDate.Value.Date >= vm.Param.FilterStart.GetValueOrDefault().Date)
                    .Where(u => vm.Param.FilterEnd == null || u.PerformDate.Value.Date <= vm.Param.FilterEnd.EndDay());
            }
            else
            {
                query = query.Where(u => vm.Param.FilterStart == null || u.CloseDateTime >= vm.Param.FilterStart.GetValueOrDefault().Date)
                    .Where(u => vm.Param.FilterEnd == null || u.CloseDateTime <= vm.Param.FilterEnd.EndDay());
            }
            // The simple filter runs after the parameter and date filters, on the query already
            // narrowed by them.
            query = Filter(query, vm.SimpleFilter);

            // Saved filters are skipped when they are deleted or when NeedToRun returns false.
            foreach (var item in vm.Filters.Where(f => !f.IsDeleted).Where(u => u.NeedToRun()))
            {
                // ToExpression also gives back an optional current-user expression. When that is
                // null, a filter that is always true is used in its place, so the chain stays the
                // same either way.
                query = query.Where(item.ToExpression<IPerformersUsernames>(
                out var currentUser,
                    n => principal.HasInRole(n)))
                        .Where(currentUser != null ? currentUser : u => true);
            }

            // These lookups turn the names gathered above back into ids, as subqueries over the
            // same context.
            var assetIds = dc.Assets.Where(a => assets.Contains(a.Name)).Select(s => s.Id);
            var categoryIds = dc.Categories
                .Where(s => categories.Contains(s.Name)).Select(c => c.Id);
            var typeIds = dc.TaskTypes
                .Where(u => types.Contains(u.Name)).Select(c => c.Id);
            var executorGroupIds = dc.ExecutorGroups
                .Where(v => executorGroups.Contains(v.Name)).Select(c => c.Id);
            // AsNoTracking keeps the department lookups out of change tracking; they are only used
            // inside other queries.
            var depInitiatorIds = dc.Companies.AsNoTracking().Where(c => departments.Contains(c.Name)).Select(c => c.Id);
            var depExecutorsIds = dc.Companies.AsNoTracking().Where(s => deptExecutors.Contains(s.Id)).Select(c => c.Id);
            var executorsIds = executors;
            // Each container wraps a query over all tasks for one selection. One is added only
            // when that selection is non-empty, and nullable foreign keys fall back to 0.
            var filterContainers = new List<FilterContainer<Models.Task>>();

            if (vm.Param.Assets.Any())
                filterContainers.Add(new FilterContainer<Models.Task>(false, dc.Tasks.Where(t => assetIds.Contains(t.AssetId ?? 0))));
            if (vm.Param.Categories.Any())
                filterContainers.Add(new FilterContainer<Models.Task>(false, dc.Tasks.Where(t => categoryIds.Contains(t.CategoryId ?? 0))));
            if (vm.Param.Types.Any())
                filterContainers.Add(new FilterContainer<Models.Task>(false, dc.Tasks.Where(t => typeIds.Contains(t.TypeId))));
            if (vm.Param.ExecutorGroups.Any())
                filterContainers.Add(new FilterContainer<Models.Task>(false, dc.Tasks.Where(t => executorGroupIds.Contains(t.ExecutorGroupId ?? 0))));
            if (vm.Param.Deps.Any())
                filterContainers.Add(new FilterContainer<Models.Task>(false, dc.Tasks.Where(t => depInitiatorIds.Contains(t.DepartmentInitiatorId ?? 0))));
            if (vm.Param.DeptExecutors.Any())
                filterContainers.Add(new FilterContainer<Models.Task>(false, dc.Tasks.Where(t => depExecutorsIds.Contains(t.DepartmentExecutorId ?? 0))));
            // Executors are matched by user name, not by id, because the loop above collected
            // names.
            if (executorsIds.Any())
                filterContainers.Add(new FilterContainer<Models.Task>(false, dc.Tasks.Where(t => executorsIds.Contains(t.Executor.UserName))));
            if (vm.Param.States.Any())
                filterContainers.Add(new FilterContainer<Models.Task>(false, dc.Tasks.Where(t => vm.Param.States.Contains(t.State.Id))));
            if (vm.Param.Services.Any())
                filterContainers.Add(new FilterContainer<Models.Task>(false, dc.Tasks.Where(t => t.Services
                    .Select(s => s.Id).Intersect(services).Any())));
            // A date container is added in every case, and it follows the same DatesFilter
            // branches as the main date filter.
            if (vm.Param.DatesFilter == 1)
            {
                filterContainers.Add(new FilterContainer<Models.Task>(false, dc.Tasks.Where(u => vm.Param.FilterStart == null || u.CreateDate >= vm.Param.FilterStart.GetValueOrDefault().Date)
                    .Where(u => vm.Param.FilterEnd == null || u.CreateDate <= vm.Param.FilterEnd.EndDay()))); 
            }
            else if (vm.Param.DatesFilter == 2)
            {
                filterContainers.Add(new FilterContainer<Models.Task>(false, dc.Tasks.Where(u => vm.Param.FilterStart == null || u.PerformDate.Value.Date >= vm.Param.FilterStart.GetValueOrDefault().Date)
                    .Where(u => vm.Param.FilterEnd == null || u.PerformDate.Value.Date <= vm.Param.FilterEnd.EndDay())));
            }
            else
            {
                // The close-date container is the only one built with true as its first argument.
                filterContainers.Add(new FilterContainer<Models.Task>(true, dc.Tasks.Where(u => vm.Param.FilterStart == null || u.CloseDateTime >= vm.Param.FilterStart.GetValueOrDefault().Date)
                    .Where(u => vm.Param.FilterEnd == null || u.CloseDateTime <= vm.Param.FilterEnd.EndDay())));
            }
            
            // ExcludeRange gets the parameter-filtered query together with every container
            // collected above.
            var q = query.ExcludeRange(filterContainers);

            return q;
        }
    }
}

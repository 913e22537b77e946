/*
 * Builds one page of executor groups for a service, with each row holding only the requested
 * fields. GetAll parses the field list and gets a filtered query from the task service. It empties
 * that query unless the caller's role in the service grants assignotherexecutors. It then counts
 * and pages the rows through the base class and projects each one into an ExpandoObject. A second
 * query fills in executor ids and names for the groups on the page only.
 */
using System.Collections.Generic;
using AlraNix.API.Domain.Models;
using AlraNix.API.Domain.Models.Views;
using AlraNix.API.Toolkit.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.Services;
using AlraNix.Domain.ViewModels;
using System.Linq;
using AlraNix.Security;
using System.Dynamic;
using System.Linq.Expressions;
using System.Reflection;

namespace AlraNix.API.Domain.Services
{
    public class TaskExecutorGroupService : BaseService, ITaskExecutorGroupService
    {
        private readonly AlraNix.Domain.Services.ITaskService _alraNixTaskService;

        public TaskExecutorGroupService(AlraNix.Domain.Services.ITaskService alraNixTaskService)
        {
            _alraNixTaskService = alraNixTaskService;
        }

        public ExecutorGroupListView GetAll(AlraNixDataContext alraNixDataContext, IAlraNixPrincipal principal,
            int serviceid = -1, string fields = null, string search = null, int pagesize = 10, int page = 1)
        {
            var identity = (IAlraNixIdentity)principal.Identity;

            // A null fields argument requests every ExecutorGroupView property name; otherwise
            // spaces are stripped, so "Name, Executors" yields Name and Executors.
            var fieldsArray = fields != null
                ? fields.Replace(" ", "").Split(',').ToList()
                : typeof(ExecutorGroupView).GetProperties().Select(x => x.Name).ToList();

            var containsName = fieldsArray.Contains(nameof(ExecutorGroup.Name));
            var containsDescription = fieldsArray.Contains(nameof(ExecutorGroup.Description));
            var containsExecutorsIds = fieldsArray.Contains("ExecutorsIds");
            var containsExecutors = fieldsArray.Contains("Executors");

            // These two names are taken out before SelectDynamic because they are filled later
            // from the executor join; Id is always added because each row is keyed by it.
            fieldsArray.Remove("ExecutorsIds");
            fieldsArray.Remove("Executors");
            fieldsArray.Add(nameof(ExecutorGroup.Id));

            // Distinct drops the second Id when the caller also asked for Id.
            fieldsArray = fieldsArray.Distinct().ToList();
            var q = _alraNixTaskService.FindExecutorGroupQuery(alraNixDataContext, search, serviceid);

            // FirstOrDefault gives 0 when the user has no undeleted membership in the service, and
            // the permission lookup then runs for role 0.
            var serviceRoleId = alraNixDataContext.ServiceUserSimplyViews.Where(su => su.ServiceId == serviceid && su.UserId == identity.Id && !su.IsDeleted).Select(x => x.RoleId).FirstOrDefault();
            var permissions = alraNixDataContext.RolePermissions.Where(x => x.RoleId == serviceRoleId).Select(x => x.Permission.Alias.ToLower()).ToArray();

            // Without the permission the result is an empty page with count 0, not an error.
            if (!permissions.Contains("assignotherexecutors"))
            {
                q = new List<ExecutorGroup>().AsQueryable();
            } 

            var count = q.Count();
            Paginate(count, pagesize, page);

            // Skip reads Page and PageSize as left by Paginate; for example, page 3 with size 10
            // skips 20 rows.
            var result = q.OrderBy(u => u.Name).SelectDynamic(fieldsArray).Cast<object>().Skip((Page - 1) * PageSize).Take(PageSize);

            var executorGroups = new List<dynamic>();

            List<int> executorGroupOnPageIds = new List<int>();

            foreach (dynamic item in result)
            {
                dynamic executorGroup = new ExpandoObject();

                executorGroup.Id = item.Id;

                if (containsName)
                    executorGroup.Name = item.Name;

                if (containsDescription)
                    executorGroup.Description = item.Description;

                executorGroups.Add(executorGroup);

                executorGroupOnPageIds.Add((int)item.Id);

                // CountOnPage is base-class state and feeds the paginator built below.
                CountOnPage++;
            }

            if ((containsExecutorsIds) || (containsExecutors))
            {
                // One query loads the users of every group on the page, ordered by user name, so
                // the per-group filtering below runs in memory.
                var executorGroupExecutors = alraNixDataContext.Users.Join(alraNixDataContext.ExecutorGroupExecutors, u => u.Id, ege => ege.UserId, (u, ege) => new { u, ege }).Where(h => executorGroupOnPageIds.Contains((int)h.ege.ExecutorGroupId)).OrderBy(h => h.u.Name).Select(h => new { UserId = h.u.Id, UserName = h.u.Name, ExecutorGroupId = h.ege.ExecutorGroupId }).ToList();

                foreach (var e in executorGroups)
                {
                    var executorGroupId = e.Id;
                    var id = executorGroupExecutors.Where(e => e.ExecutorGroupId == executorGroupId).Select(e => e.UserId).ToArray();

                    // Stored under ExecutorIds as a comma-separated string such as "4, 9"; a group
                    // with no executors gets an empty string.
                    if (containsExecutorsIds)
                        e.ExecutorIds = string.Join(", ", id);

                    if (containsExecutors)
                        e.Executors = string.Join(", ", executorGroupExecutors.Where(e => e.ExecutorGroupId == executorGroupId).Select(e => e.UserName).ToArray());
                }
            }

            // Count and PageCount come from the base class after Paginate.
            var paginator = new Paginator
            {
                Count = Count,
                Page = Page,
                PageCount = PageCount,
                PageSize = PageSize,
                CountOnPage = CountOnPage
            };

            return new ExecutorGroupListView
            {
                Paginator = paginator,
                ExecutorGroups = executorGroups
            };
        }
    }
}

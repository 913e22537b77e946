/*
 * Builds a paged list of users who can be set as task executors in a service, for the calling
 * user. The task service supplies the candidate query and, when any user schedules exist, an
 * availability map used to sort candidates. The caller's role permissions in the service then
 * decide whether the list stays whole, shrinks to the caller alone, or is empty. The inherited
 * paging properties are read into the paginator only after the list is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Security.Principal;
using AlraNix.API.Domain.Models;
using AlraNix.API.Domain.Models.Views;
using AlraNix.Domain.Models;
using AlraNix.Domain.Services;
using AlraNix.Security;

namespace AlraNix.API.Domain.Services
{
    public class TaskExecutorService : UserBaseService, ITaskExecutorService
    {
        private readonly AlraNix.Domain.Services.ITaskService _alraNixTaskService;

        public TaskExecutorService(AlraNix.Domain.Services.ITaskService alraNixTaskService)
        {
            _alraNixTaskService = alraNixTaskService;
        }

        //Function получение списка исполнителей
        public UserListView GetAll(AlraNixDataContext dc, IAlraNixPrincipal principal, int serviceid = -1, string fields = null, string search = null, int pagesize = 10, int page = 1, int executorgroupid = 0)
        {
            // Throws unless the identity is an IAlraNixIdentity, whose Id and TimeZoneId are used
            // below.
            if (!(principal.Identity is IAlraNixIdentity identity)) throw new SecurityException("Пользователь не авторизован");

            var query = _alraNixTaskService.FindExecutorQuery(dc, search, serviceid, executorgroupid, principal);

            if (dc.UserSchedules.Any())
            {
                // Maps each user id to a nullable flag at the current time: null means no
                // schedule, true means available and false means unavailable. The sort below works
                // in memory and is wrapped back as a queryable. For example, an available user
                // ranks 1, an unscheduled user ranks 2 and an unavailable user ranks 3.
                var userAvailables = _alraNixTaskService.GetAvailableUserDictionary(dc, query.Select(x => x.Id), DateTime.Now);

                // 1. Доступные
                // 2. Без расписания
                // 3. Недоступные
                query = query.AsEnumerable().OrderBy(x =>
                {
                    if (!userAvailables[x.Id].HasValue)
                        return 2;

                    return !userAvailables[x.Id].Value ? 3 : 1;
                })
                    .OrderBy(u =>
                    {
                        if (!userAvailables[u.Id].HasValue)
                            return 2;

                        return !userAvailables[u.Id].Value ? 3 : 1;
                    })
                    .AsQueryable();
            }
            else query = query.OrderBy(u => u.Name);

            // If the caller has no non-deleted membership in this service, FirstOrDefault gives
            // the default RoleId value.
            var roleIdService = dc.ServiceUserSimplyViews.Where(su => su.ServiceId == serviceid && su.UserId == identity.Id && !su.IsDeleted).Select(x => x.RoleId).FirstOrDefault();
            var rolePermissions = dc.RolePermissions.Where(x => x.RoleId == roleIdService).Select(x => x.Permission.Alias.ToLower()).ToArray();
            var hasAssignOtherExecutors = rolePermissions.Contains("assignotherexecutors");
            // Assignotherexecutors keeps the full list. Without it, execute plus
            // assignselfexecutor keeps only the caller, and anything else yields an empty list.
            // Aliases are lowercased before these checks.
            if (!hasAssignOtherExecutors && rolePermissions.Contains("execute") && rolePermissions.Contains("assignselfexecutor"))
                query = query.Where(x => x.Id == identity.Id);
            else if (!hasAssignOtherExecutors)
                query = new List<User>().AsQueryable();

            var dynamicList = GetDynamicUserList(query, pagesize, page, identity.TimeZoneId, fields, false);

            var paginator = new Paginator {
                Count = Count,
                Page = Page,
                PageCount = PageCount,
                PageSize = PageSize,
                CountOnPage = CountOnPage
            };

            return new UserListView
            {
                Paginator = paginator,
                Users = dynamicList
            };
        }

    }
}

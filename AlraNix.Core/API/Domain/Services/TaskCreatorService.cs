/*
 * Lists the users who may be chosen as task creators, paged and shaped by a field list in the same
 * way as the coordinator list. The candidate query comes from the injected domain task service,
 * given the search text, service id and principal. This class only pages that query, reads the
 * paging values from its base class and wraps both in a UserListView. By default it uses service
 * -1, page size 10 and page 1.
 */
using System.Collections.Generic;

using AlraNix.API.Domain.Models;
using AlraNix.API.Domain.Models.Views;
using AlraNix.Domain.Models;
using AlraNix.Domain.Services;
using AlraNix.Security;

namespace AlraNix.API.Domain.Services;

public class TaskCreatorService : UserBaseService, ITaskCreatorService
{
    /// <summary>
    /// Domain task service that builds the creator query; it is set once in the constructor.
    /// </summary>
    private readonly AlraNix.Domain.Services.ITaskService _alraNixTaskService;

    public TaskCreatorService(AlraNix.Domain.Services.ITaskService alraNixTaskService)
    {
        _alraNixTaskService = alraNixTaskService;
    }

    /// <summary>
    /// Получить список доступных исполнителей из бизнес правил
    /// </summary>
    /// <param name="dc"></param>
    /// <param name="principal"></param>
    /// <param name="serviceid"></param>
    /// <param name="fields"></param>
    /// <param name="search"></param>
    /// <param name="pagesize"></param>
    /// <param name="page"></param>
    /// <returns></returns>
    public UserListView GetAll(AlraNixDataContext dc, IAlraNixPrincipal principal, int serviceid = -1, string fields = null, string search = null, int pagesize = 10, int page = 1)
    {
        // The direct cast throws InvalidCastException if the identity is not an IAlraNixIdentity,
        // before any query runs.
        IAlraNixIdentity identity = (IAlraNixIdentity)principal.Identity;

        // Search and service filtering happen entirely inside FindCreatorsQuery; this method adds
        // no filter of its own.
        var users = _alraNixTaskService.FindCreatorsQuery(dc, search, serviceid, principal);

        List<object> userlist = GetDynamicUserList(users, pagesize, page, identity.TimeZoneId, fields, true);

        // These paging values are read from the base class after GetDynamicUserList has run.
        var paginator =
            new API.Domain.Models.Paginator
            {
                Count = Count,
                Page = Page,
                PageCount = PageCount,
                PageSize = PageSize,
                CountOnPage = CountOnPage
            };

        return new UserListView()
        {
            Paginator = paginator,
            Users = userlist
        };
    }
}

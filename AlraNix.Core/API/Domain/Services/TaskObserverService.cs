/*
 * Lists the users who can be chosen as observers in a service, narrowed by what the caller's role
 * in that service permits, then pages them. The task service supplies the candidate query with the
 * search and access checks applied. The caller's role permissions then keep the full list, only
 * the caller, or nobody. Paging and field selection happen in GetDynamicUserList.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlraNix.API.Domain.Models;
using AlraNix.API.Domain.Models.Views;
using AlraNix.Domain.Models;
using AlraNix.Domain.Services;
using AlraNix.Helpers;
using AlraNix.Security;

namespace AlraNix.API.Domain.Services
{
	/// <summary>
	/// Сервисный класс для работы со списками наблюдателей заявок.
	/// </summary>
	public class TaskObserverService : UserBaseService, ITaskObserverService
	{
		private readonly AlraNix.Domain.Services.ITaskService _alraNixTaskService;

		public TaskObserverService(AlraNix.Domain.Services.ITaskService alraNixTaskService)
		{
			_alraNixTaskService = alraNixTaskService;
		}
		public UserListView GetAll(AlraNixDataContext dc, IAlraNixPrincipal principal, int serviceid = -1, string fields = null, string search = null, int pagesize = 10, int page = 1)
		{
			var identity = (IAlraNixIdentity)principal.Identity;
			//Проверка прав доступа
			IQueryable<User> result = _alraNixTaskService.FindObserversQuery(dc, search, serviceid, principal);

            // If the caller has no membership in the service, this yields 0, and the next line
            // looks up permissions for that role id.
            var serviceRoleId = dc.ServiceUserSimplyViews.Where(su => su.ServiceId == serviceid && su.UserId == identity.Id && !su.IsDeleted).Select(x => x.RoleId).FirstOrDefault();
            // Aliases are lowercased, so the checks below compare against lowercase literals.
            var permissionsAlias = dc.RolePermissions.Where(x => x.RoleId == serviceRoleId).Select(x => x.Permission.Alias.ToLower()).ToArray();

            var otherEnable = permissionsAlias.Contains("assignotherparticipants");
            var selfEnable = permissionsAlias.Contains("assignselfparticipant");

            // Assign-other keeps everyone, assign-self alone keeps only the caller, and neither
            // gives an empty result.
            if (!otherEnable && selfEnable)
            {
                result = result.Where(x => x.Id == identity.Id);
            }
            //  No permissions at all
            else if (!otherEnable)
				result = new List<User>().AsQueryable();


            // The paginator below reads Count, Page and the other paging values from the base
            // class after this call.
            List<object> users = GetDynamicUserList(result, pagesize, page, identity.TimeZoneId, fields, true);

		    var paginator = new Paginator()
		    {
		        Count = this.Count,
		        Page = this.Page,
		        PageCount = this.PageCount,
		        PageSize = this.PageSize,
		        CountOnPage = this.CountOnPage,
		    };
			return new UserListView() { Paginator = paginator, Users = users };
		}
	}
}

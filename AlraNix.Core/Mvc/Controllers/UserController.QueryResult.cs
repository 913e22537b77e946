/*
 * Builds the user table's rows: users are projected into UserDetails and loaded into memory, then
 * each row gets a service-specific role, a company name and a role name through separate lookups.
 * When executors are being selected, availability flags come from ExecutorsIsAvailableDictionary.
 * The final roles are passed to the view via ViewData.
 */
using Microsoft.AspNetCore.Mvc;

using AlraNix.Domain.Models;
using AlraNix.Security;
using AlraNix.Domain.ViewModels;
using AlraNix.Web.Infrastructure.Controller;
using LinqKit;
using System.Collections.Generic;
using System.Linq;
using System;

namespace AlraNix.Mvc.Controllers
{
	public partial class UserController : TableController<AlraNixDataContext, User>
	{

		protected override IQueryable ConvertQueryToResult(AlraNixDataContext dc, IQueryable<User> query)
		{
			// Stays 0 unless a service id is given and either the new-service-user flag and
			// company id are both empty, or the flag holds something other than "true"; an
			// unparsable id also leaves 0.
			var serviceId = 0;
			if (State["tb_serviceid"] != null)
			{
				if ((string.IsNullOrEmpty(State["tb_isnewserviceuser"]) && string.IsNullOrEmpty(State["tb_companyid"])) ||
					(!string.IsNullOrEmpty(State["tb_isnewserviceuser"]) && State["tb_isnewserviceuser"] != "true"))
				{
					int.TryParse(State["tb_serviceid"], out serviceId);
				}
			}
			var now = DateTime.Now;
			var result = query.Select(u => new UserDetails
			{
				Id = u.Id,
				UserId = u.Id,
				CompanyId = u.CompanyId,
				RoleId = u.RoleId,
				Name = u.Name,
				Login = u.Login,
				Email = u.Email,
				Phone = u.Phone,
				MobilePhone = u.MobilePhone,
				Comments = u.Comments,
				ServiceDeskPath = u.ServiceDeskPath,
				Rate = u.Rate,
				IsArchive = u.IsArchive,
				DefaultServiceId = u.DefaultServiceId,
				Position = u.Position,
				ManagerName = u.GetManagerName(dc),
				CurrentLanguage = u.GetLanguage(dc),
				TimeZone = u.GetTimeZone(dc).ToString(),
				IsBlocked = u.BlockedTill.HasValue && u.BlockedTill.Value > now
			}).ToList();
			foreach (var userDetail in result)
			{
				// A non-deleted link to this service overrides the user's own role; with serviceId
				// 0 only links to service 0 can match.
				var serviceUser = dc.ServiceUserSimplyViews.FirstOrDefault(su => su.ServiceId == serviceId && !su.IsDeleted && su.UserId == userDetail.UserId);
				userDetail.RoleId = serviceUser != null ? serviceUser.RoleId : userDetail.RoleId;
				// First throws if the company or role row is missing.
				userDetail.CompanyName = dc.Companies.First(c => c.Id == userDetail.CompanyId).FullName;
				userDetail.RoleNameXml = dc.Roles.First(r => r.Id == userDetail.RoleId).NameXml;
			}

			var mode = State["tb_mode"] != null ? State["tb_mode"].ToUpperInvariant() : "NONE";
			if (ActionKey == "select" && mode.Contains("EXECUTORS") && dc.UserSchedules.Any())
			{
				var userIdInListForAvailableExecutors = result.Where(u => ExecutorsIsAvailableDictionary.ContainsKey(u.Id));
				userIdInListForAvailableExecutors.ForEach(u =>
				{
					u.IsAvailable = ExecutorsIsAvailableDictionary[u.Id];
					// The key ends in the bool's text, e.g. "User.IsAvailableTitleTrue".
					u.IsAvailableTitle = ResourceHelper.GeneralResource($"User.IsAvailableTitle{ExecutorsIsAvailableDictionary[u.Id]}");
				});
			}

			//Делаем отдельную словарь для перечня RoleId
			var usersRolesDictionary = result.Select(x => new KeyValuePair<int, int?>(x.UserId, x.RoleId)).ToDictionary(x => x.Key, x => x.Value);
			// ToDictionary throws on a repeated UserId; the roles here already include the service
			// override.
			ViewData["usersRoles"] = usersRolesDictionary;
			// Any further filtering or paging runs in memory, not in the database.
			return result.AsQueryable();
		}
	}
}

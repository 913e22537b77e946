/*
 * Narrows the user table's query for the select and list actions and returns it unchanged for
 * every other action. Users are first limited to the current identity's company subtree by a path
 * prefix, unless the principal holds the showusersall role, and list stops there. For select, it
 * reads a service id and a display mode from State, loads that service's workflows and passes the
 * mode and some lookup data to the view through ViewData. It then applies one filter chosen by the
 * mode, and an unmatched mode yields no rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;

using global::AlraNix.Domain.Models;
using global::AlraNix.Web.Infrastructure.Controller;
using global::AlraNix.Common.Helpers;
using global::AlraNix.Common;

using global::AlraNix.Security;

using Newtonsoft.Json;
using System.Text.Json;


namespace AlraNix.Mvc.Controllers
{
	public partial class UserController : TableController<AlraNixDataContext, User>
	{
		
		
		/// <summary>
		/// The incoming query is extended, not replaced, so conditions already on it stay in effect
		/// and every added condition runs through the data context's query provider.
		/// </summary>
		protected override IQueryable<User> CustomFilter(AlraNixDataContext dc, IQueryable<User> query)
		{
			if (ActionKey != "select" && ActionKey != "list")
			{
				return query;
			}
			
			// First throws when the identity has no row in Users, so this needs an existing
			// signed-in user.
			var identityUser = dc.Users.First(u => u.Id == Identity.Id);
			string path = identityUser.Company.Path;

			if (!Principal.IsInRole("showusersall"))
			{
				// A user whose company path is P sees users whose company path is P itself or any
				// longer path beginning with P.
				query = query.Where(u => u.Company.Path.StartsWith(path));
			}
			
			if (ActionKey == "list")
			{
				return query;
			}
			// Writing "0" back into State lets the conversion below succeed and leaves that
			// default in State for later reads.
			if (string.IsNullOrEmpty(State["tb_serviceid"]))
			{
				State["tb_serviceid"] = "0";
			}

			int serviceId = Convert.ToInt32(State["tb_serviceid"]);

			// No matching service, for example id 0, gives null, and workflows then stays an empty
			// list.
			var service = dc.Services.SingleOrDefault(s => s.Id == serviceId);
			var workflows = new List<Workflow>();
			if (service != null)
			{
				workflows = service.GetListWorkflow(dc);
			}

			// отображение
			string mode = State["tb_mode"] != null ? State["tb_mode"].ToUpperInvariant() : "NONE";
			// Upper-casing makes mode matching case-insensitive, and a missing tb_mode becomes
			// NONE, which falls to the default branch.
			ViewData["mode"] = mode;

			if (mode != "FREE")
			{
				// Every mode except FREE rewrites the RoleName column format, and only when that
				// column is present.
				if (Columns.Any(c => c.Id == "RoleName"))
				{
					Columns.SingleOrDefault(c => c.Id == "RoleName").Format = "{@RoleName}";
				}
			}

			switch (mode)
			{
				case "FREE":


					// FREE sends the service's workflow roles to the view, or an empty list
					// without a service, and keeps non-archived users with no link to the service
					// yet.
					ViewData["WorkflowRoles"] = service != null ? service.GetWorkflowRoles(workflows).Select(m => m.Role).ToList() : new List<Role>();
					query = query.Where(q => q.IsArchive == false && !(dc.ServiceUserSimplyViews.Where(su => su.UserId == q.Id &&
					   su.ServiceId == serviceId).Any())); // исключаем ранее назначенных согласовантов

					break;

				case "ALLEXECUTORS":
					query = query.Where(q => q.Role.RolePermissions.Any(rp => rp.Permission.Alias == "execute")).Distinct();
					break;

				case "EXECUTORS":
					// The group id stays 0 when the state value is empty or not an integer, and 0
					// switches the group condition off.
					int executorGroupId = 0;
					if (!string.IsNullOrEmpty(State["tb_executorgroupid"]))
					{
						int.TryParse(State["tb_executorgroupid"], out executorGroupId);
					}

					// The current identity passes only if its linked role also has permission 402,
					// while other users need only 401. The join gives one row per matching link.
					query = (from q in query
							 join su in dc.ServiceUserSimplyViews on q.Id equals su.UserId
							 where (!su.IsDeleted && !q.IsArchive && !q.Company.IsArchive && su.ServiceId == serviceId
							 && su.Role.RolePermissions.Any(rp => rp.PermissionId == 401)
							 && ((su.Role.RolePermissions.Any(rp => rp.PermissionId == 402) && su.UserId == Identity.Id) || (su.UserId != Identity.Id))
							 && (executorGroupId == 0 || su.User.ExecutorGroupExecutors.Any(eg => eg.ExecutorGroupId == executorGroupId)))
							 select q);
					break;

				case "PARTICIPANTS":

					// Both branches keep users with a non-deleted link to the service in a
					// non-archived company, and archived users are not dropped here.
					if (!Principal.IsInRole("showusersall"))
					{
						query = (from q in query
								 join su in dc.ServiceUserSimplyViews on q.Id equals su.UserId
								 where (!su.IsDeleted && !q.Company.IsArchive && su.ServiceId == serviceId && q.Company.Path.StartsWith(path))
								 select q);
					}
					else
					{
						query = (from q in query
								 join su in dc.ServiceUserSimplyViews on q.Id equals su.UserId
								 where (!su.IsDeleted && !q.Company.IsArchive && su.ServiceId == serviceId)
								 select q);
					}

					break;
				case "CREATORS":

					// Same as PARTICIPANTS, but archived users are dropped and the linked role
					// must carry permission 101.
					if (!Principal.IsInRole("showusersall"))
					{
						query = (from q in query
								 join su in dc.ServiceUserSimplyViews on q.Id equals su.UserId
								 where (!su.IsDeleted && !q.Company.IsArchive && !q.IsArchive && su.ServiceId == serviceId 
								 && q.Company.Path.StartsWith(path) && su.Role.RolePermissions.Any(rp => rp.PermissionId == 101)) //Create
								 select q);
					}
					else
					{
						query = (from q in query
								 join su in dc.ServiceUserSimplyViews on q.Id equals su.UserId
								 where (!su.IsDeleted && !q.Company.IsArchive && !q.IsArchive && su.ServiceId == serviceId 
								 && su.Role.RolePermissions.Any(rp => rp.PermissionId == 101)) //Create
								 select q);
					}
					break;

				case "EXECUTORSFILTER":
										
					// In the three FILTER modes, serviceId 0 or -1 lets every user in scope pass,
					// and otherwise a link to the service is needed. EXECUTORSFILTER also requires
					// permission 401, and deleted links are not excluded.
					if (!Principal.IsInRole("showusersall"))
					{
						query = query.Where(q => q.Company.Path.StartsWith(path)
						&& ((serviceId == 0 || serviceId == -1) ||
						dc.ServiceUserSimplyViews.Where(su => (su.ServiceId == serviceId)
						&& (su.UserId == q.Id)
						&& su.Role.RolePermissions.Any(rp => rp.PermissionId == 401)).Any()));
					} 
					else
					{
						query = query.Where(q => (serviceId == 0 || serviceId == -1) ||
						dc.ServiceUserSimplyViews.Where(su => (su.ServiceId == serviceId)
						&& (su.UserId == q.Id)
						&& su.Role.RolePermissions.Any(rp => rp.PermissionId == 401)).Any());
					}
					
					
					break;
				case "COORDINATORSFILTER":
					if (!Principal.IsInRole("showusersall"))
					{
						query = query.Where(q => q.Company.Path.StartsWith(path) 
						&& ((serviceId == 0 || serviceId == -1) ||  
						dc.ServiceUserSimplyViews.Where(su => su.ServiceId == serviceId && su.UserId == q.Id).Any()));
					}
					else
					{
						query = query.Where(q => (serviceId == 0 || serviceId == -1) ||
						dc.ServiceUserSimplyViews.Where(su => su.ServiceId == serviceId && su.UserId == q.Id).Any());
					}
					break;
				case "PARTICIPANTSFILTER":
					if (!Principal.IsInRole("showusersall"))
					{
						query = query.Where(q => q.Company.Path.StartsWith(path) && 
						((serviceId == 0 || serviceId == -1) || 
						dc.ServiceUserSimplyViews.Where(su => su.ServiceId == serviceId && su.UserId == q.Id).Any()));
					}
					else
					{
						query = query.Where(q => (serviceId == 0 || serviceId == -1) || 
						dc.ServiceUserSimplyViews.Where(su => su.ServiceId == serviceId && su.UserId == q.Id).Any());
					}
					break;

				case "ALL":
					// Unlike the FILTER modes, only non-deleted links count here, and archived
					// users and users of archived companies are always dropped.
					query = query.Where(q =>
						((serviceId == 0 || serviceId == -1) ||
						(dc.ServiceUserSimplyViews.Where(su => (su.ServiceId == serviceId)
							&& (su.UserId == q.Id)
							&& (!su.IsDeleted)).Any()))
						&& (!q.IsArchive) && (!q.Company.IsArchive))
						.Distinct();
					
					break;
					
				case "KBFOLDER":
					
					int folderId;

					// The folder id comes from the request, not State, and without a valid integer
					// this mode adds no filter.
					if (RequestHelper.QueryForm(Request, "tb_kbfolderid") != null &&
						int.TryParse(RequestHelper.QueryForm(Request, "tb_kbfolderid"), out folderId))
					{
						// Keeps active users who have no per-user permission row on the folder.
						query = query.Where(q => (!q.IsArchive) && (!q.Company.IsArchive) &&
						!dc.KBFolderPermissions.Where(kbfp => (kbfp.FolderId == folderId)
						   && (kbfp.UserId.HasValue) && (q.Id == kbfp.UserId)).Any()).Distinct();

						ViewData["kbpermissiondictionary"] = dc.KBPermissions.ToList();

						// The default is the first permission that can view but has no create,
						// edit, publish or admin flag, or null if none exists.
						ViewData["defaultkbpermission"] = dc.KBPermissions.Where(kbp => kbp.CanView).
							Where(kbp => !kbp.CanCreate).Where(kbp => !kbp.CanEdit)
							.Where(kbp => !kbp.CanPublicate).Where(kbp => !kbp.IsAdmin).FirstOrDefault();
					}
					break;
				
				case "COMPANYUSERS":

				case "COMPANYUSER":
					// COMPANYUSERS and COMPANYUSER share this filter, which matches company paths
					// by the tb_companyid value.
					query = query.Where(q => !q.IsArchive && (q.Company.Path.StartsWith(State["tb_companyid"] ?? "|") || q.Company.Path.Contains("|" + State["tb_companyid"] ?? "|")));
					break;
				
				case "SERVICEUSERS":
				
				case "SERVICEUSER":
					// SERVICEUSERS and SERVICEUSER keep non-archived users with a non-deleted link
					// to the chosen service.
					query = (from q in query
							 join su in dc.ServiceUserSimplyViews on q.Id equals su.UserId
							 where (!su.IsDeleted && !q.IsArchive && su.ServiceId == serviceId)
							 select q);
					break;
				case "SELF":
					query = query.Where(q => q.Id == Identity.Id);
					break;

				case "COMPANYEXECUTORS":
					
					int companyId;
					// Without an integer tb_companyid the query passes unchanged. Otherwise users
					// must belong to that company and hold an active executor-type link in the
					// service.
					if (State["tb_companyid"] != null && int.TryParse(State["tb_companyid"], out companyId))
					{
						
						ViewData["DefaulTableParams"] = JsonConvert.SerializeObject(new { CompanyId = companyId, ServiceId = serviceId});

						query = query.Where(q => (dc.ServiceUserSimplyViews.Where(suw => (suw.ServiceId == serviceId)
						&& (suw.UserId == q.Id)
						&& (!suw.IsArchive)
						&& (!suw.IsDeleted)
						&& (suw.Role.TypeId == (int)Domain.Enums.RoleType.Executor))
						.Any())
						&& (q.CompanyId == companyId));
					} 
					break;

				case "ASSETOWNERS":

				case "FILTERPERMISSIONS":
			        // ASSETOWNERS and FILTERPERMISSIONS only drop archived users.
			        query = query.Where(q => !q.IsArchive);
					break;

				case "FORALLSERVICES":
					// Keeps users with at least one active link to any service, and Distinct
					// collapses the join's per-link rows.
					query = (from q in query
							 join su in dc.ServiceUserSimplyViews on q.Id equals su.UserId
							 where (!su.IsDeleted && !su.IsArchive && !su.Company.IsArchive)
							 select q).Distinct();
					break;

				case "SUBSCRIBE":
					
					int filterId;
					// A valid filter id from the request keeps users who have no notification rule
					// for that filter yet.
					if (RequestHelper.QueryForm(Request, "tb_filterid") != null &&
						int.TryParse(RequestHelper.QueryForm(Request, "tb_filterid"), out filterId))
					{
						query = (from q in query where (!dc.FilterNotificationRule.Where(f => (f.FilterId == filterId)
						   && (f.UserId == q.Id)).Any()) select q).Distinct();
					}
					break;

				default:
					// Unknown modes return an empty result rather than the scoped list.
					query = query.Where(q => false);
					break;

				case "ALLUSERS":
					// Returns at once with active users of active companies, and its place after
					// default does not change matching.
					return query.Where(u => !u.IsArchive && !u.Company.IsArchive);
			}
		
			return query;
		}

	}

}

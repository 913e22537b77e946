/*
 * Handles a service's executor rules, per-status cleanup flags, per-user notification rules and
 * participant search. Each handler reads its parameters through RequestHelper.QueryForm and opens
 * its own data context. Handlers that change data first check that the caller has the editservices
 * role or is one of the service's owners, and throw a 403 otherwise. Results go back in one of
 * three ways: by re-rendering the executor rule list through LoadExecutorRules, as JSON through
 * AJAXResult, or as a HAML template rendered without a layout.
 */
using AlraNix.Common;
using AlraNix.Common.ActionResult;
using AlraNix.Common.Exceptions;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.Controller;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlraNix.Mvc.Controllers
{
	public partial class ServiceController : TableController<AlraNixDataContext, Service>
	{
		/// <summary>
		/// Assigns an executor group to a category (type "category") or to a status (type "status")
		/// of the service. It needs type, serviceid, groupid and id. If any of these is missing, or
		/// id is not numeric, it returns without rendering anything.
		/// </summary>
		public void CreateGroupExecutorRule()
		{
			int groupid;
			int id;

			string type = RequestHelper.QueryForm(Request, "type");
			if (string.IsNullOrEmpty(type)) return;

			if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "serviceid")) && !string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "groupid")) && !string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "id")) &&
				int.TryParse(RequestHelper.QueryForm(Request, "id"), out id))
			{
				using (AlraNixDataContext iDC = new AlraNixDataContext())
				{
					Service service = GetEntity(iDC, RequestHelper.QueryForm(Request, "serviceid"));
					if (service == null) return;
					if (!this.Principal.IsInRole("editservices") && !service.ServiceOwners.Any(x => x.UserId == this.Identity.Id))
						throw new AlraNixWebException(403);

					// A non-numeric groupid leaves groupid at 0, and the rule is then built with
					// group 0.
					int.TryParse(RequestHelper.QueryForm(Request, "groupid"), out groupid);

					switch (type)
					{
						case "category":
							// An id of 0 stands for "no category" and matches rules whose
							// CategoryId is null. Example: id=0 and groupid=5 with no group-5 rule
							// for null category. Any other group-only rules for null category are
							// removed, and a group-5 rule is added. So each category keeps at most
							// one group-only rule, while rules that name a specific executor are
							// untouched.
							if (!service.ServiceExecutorRules.Any(r => r.ExecutorGroupId == groupid && (r.CategoryId == id || (id == 0 && r.CategoryId == null))))
							{
								iDC.ServiceExecutorRules.RemoveRange(service.ServiceExecutorRules.Where(r => (r.ExecutorId == null && r.ExecutorGroupId != null) && (r.CategoryId == id || (id == 0 && r.CategoryId == null))));
								ServiceExecutorRule serviceExecutorRule = new ServiceExecutorRule { ExecutorGroupId = groupid, CategoryId = (id == 0 ? null : new Nullable<int>(id)) };

								service.ServiceExecutorRules.Add(serviceExecutorRule);
								// The Add above always queues an insert, so the removals are saved
								// together with it. After this save the change set holds no
								// inserts, so the check further down does not save a second time.
								if (iDC.GetChangeSet().Inserts.Count > 0)
								{
									iDC.SubmitChanges();
								}
							}
							break;

						case "status":
							Status status = iDC.Status.SingleOrDefault(s => s.Id == id);
							if (service == null || status == null) return;

							ServiceStatusRule serviceStatusRule = iDC.ServiceStatusRules.FirstOrDefault(r => r.ServiceId == service.Id && r.StatusId == status.Id);
							if (serviceStatusRule == null)
							{
								iDC.ServiceStatusRules.Add(new ServiceStatusRule { ServiceId = service.Id, StatusId = status.Id, DeleteExecutors = false });
								iDC.SubmitChanges();
								serviceStatusRule = iDC.ServiceStatusRules.FirstOrDefault(r => r.ServiceId == service.Id && r.StatusId == status.Id);
							}

							if (!serviceStatusRule.ServiceStatusRuleExecutors.Any(r => r.ExecutorGroupId == groupid))
							{
								// This uses the same replacement rule as categories: only one
								// group-only executor per status rule is kept.
								iDC.ServiceStatusRuleExecutors.RemoveRange(serviceStatusRule.ServiceStatusRuleExecutors.Where(r => r.ExecutorGroupId != null && r.ExecutorId == null));
								serviceStatusRule.ServiceStatusRuleExecutors.Add(new ServiceStatusRuleExecutor { ExecutorGroupId = groupid });
							}
							break;
						default:
							break;
					}
					// This saves the status branch, whose removals and new executor are pending
					// until here.
					if (iDC.GetChangeSet().Inserts.Count > 0)
					{
						iDC.SubmitChanges();
					}
				}
				// The list is re-rendered only after a successful pass. The early returns above
				// leave the response empty.
				LoadExecutorRules(RequestHelper.QueryForm(Request, "serviceid"));
			}
		}

		/// <summary>
		/// Removes one executor rule by ruleid. For type "category" the id points into
		/// ServiceExecutorRules, and for type "status" it points into ServiceStatusRuleExecutors.
		/// </summary>
		public void DeleteExecutorRule()
		{
			int rid;
			string type = RequestHelper.QueryForm(Request, "type");
			if (string.IsNullOrEmpty(type)) return;

			int serviceid = 0;
			if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "ruleid")) && int.TryParse(RequestHelper.QueryForm(Request, "ruleid"), out rid))
			{
				using (AlraNixDataContext iDC = new AlraNixDataContext())
				{
					switch (type)
					{
						case "category":
							ServiceExecutorRule rule = iDC.ServiceExecutorRules.SingleOrDefault(r => r.Id == rid);
							if (rule == null) return;
							serviceid = rule.ServiceId;
							iDC.ServiceExecutorRules.Remove(rule);
							break;
						case "status":
							ServiceStatusRuleExecutor rule2 = iDC.ServiceStatusRuleExecutors.SingleOrDefault(r => r.Id == rid);
							if (rule2 == null) return;
							serviceid = rule2.ServiceStatusRule.ServiceId;

							iDC.ServiceStatusRuleExecutors.Remove(rule2);
							break;
						default:
							break;
					}

					// The owner check runs after the removal is staged but before SubmitChanges,
					// so a 403 leaves the database unchanged. The service id is taken from the
					// rule row, not from the request.
					if (!this.Principal.IsInRole("editservices"))
						if (!iDC.ServiceOwners.Any(x => x.ServiceId == serviceid && x.UserId == this.Identity.Id))
							throw new AlraNixWebException(403);

					if (iDC.GetChangeSet().Deletes.Count > 0)
					{
						iDC.SubmitChanges();
					}
				}
			}
			// With an unparsable ruleid or an unknown type, serviceid stays 0 and the list is
			// loaded for "0". A ruleid that matches no row returns earlier and renders nothing.
			LoadExecutorRules(serviceid.ToString());
		}

		/// <summary>
		/// Toggles whether observers are cleared for the service's status. If no rule exists yet,
		/// one is created with the flag set to true, so the first call always switches it on.
		/// </summary>
		public void ChangeDeleteObserversAttribute()
		{
			int serviceId;
			int statusId;
			using (AlraNixDataContext iDC = new AlraNixDataContext())
			{
				if (!int.TryParse(RequestHelper.QueryForm(Request, "serviceid"), out serviceId) || !int.TryParse(RequestHelper.QueryForm(Request, "statusid"), out statusId) || serviceId < 1 || statusId < 1)
				{
					this.RenderJson(new AJAXResult { IsOK = false, Description = "No input parameters!" });
					return;
				}

				try
				{
					// A 403 thrown here is caught below and returned as a JSON error instead of
					// propagating.
					if (!this.Principal.IsInRole("editservices"))
						if (!iDC.ServiceOwners.Any(x => x.ServiceId == serviceId && x.UserId == this.Identity.Id))
							throw new AlraNixWebException(403);

					ServiceStatusRule rule = iDC.ServiceStatusRules.FirstOrDefault(r => r.ServiceId == serviceId && r.StatusId == statusId);
					if (rule == null)
						iDC.ServiceStatusRules.Add(new ServiceStatusRule { ServiceId = serviceId, StatusId = statusId, DeleteObservers = true });
					else
						rule.DeleteObservers = !rule.DeleteObservers;
					iDC.SubmitChanges();

					this.RenderJson(new AJAXResult { IsOK = true });
				}
				catch (Exception e)
				{
					this.RenderJson(new AJAXResult(e));
				}
			}
		}

		/// <summary>
		/// This mirrors ChangeDeleteObserversAttribute but toggles DeleteExecutors. A new rule
		/// starts with the flag set to true.
		/// </summary>
		public void ChangeDeleteExecutorsAttribute()
		{
			int serviceId;
			int statusId;
			using (AlraNixDataContext iDC = new AlraNixDataContext())
			{
				if (!int.TryParse(RequestHelper.QueryForm(Request, "serviceid"), out serviceId) || !int.TryParse(RequestHelper.QueryForm(Request, "statusid"), out statusId) || serviceId < 1 || statusId < 1)
				{
					this.RenderJson(new AJAXResult { IsOK = false, Description = "No input parameters!" });
					return;
				}

				try
				{
					if (!this.Principal.IsInRole("editservices"))
						if (!iDC.ServiceOwners.Any(x => x.ServiceId == serviceId && x.UserId == this.Identity.Id))
							throw new AlraNixWebException(403);

					ServiceStatusRule rule = iDC.ServiceStatusRules.FirstOrDefault(r => r.ServiceId == serviceId && r.StatusId == statusId);
					if (rule == null)
						iDC.ServiceStatusRules.Add(new ServiceStatusRule { ServiceId = serviceId, StatusId = statusId, DeleteExecutors = true });
					else
						rule.DeleteExecutors = !rule.DeleteExecutors;
					iDC.SubmitChanges();

					this.RenderJson(new AJAXResult { IsOK = true });
				}
				catch (Exception e)
				{
					this.RenderJson(new AJAXResult(e));
				}
			}
		}

		public void LoadNotificationRuleForRoles(string id)
		{
			TemplatePath = "~/views/service/notificationruleroles.haml";
			LayoutPath = "none";
			View(id);
		}

		/// <summary>
		/// A non-numeric id returns before any template is chosen, so nothing is rendered.
		/// </summary>
		public void LoadNotificationRuleForUsers(string id)
		{
			if (!int.TryParse(id, out int sid))
				return;

			TemplatePath = "~/views/service/notificationruleusers.haml";
			LayoutPath = "none";
			using (AlraNixDataContext iDC = new AlraNixDataContext())
			{
				// These are the users who have at least one notification rule for this service.
				List<User> usersWithAdditionals = iDC.Users.Where(u => u.NotificationRules.Any(nr => nr.ServiceId == sid)).ToList();
				ViewData["UsersWithAdditionals"] = usersWithAdditionals;

				// Maps each such user's id to the role type of their membership in this service.
				// Users without a membership row are left out. ToDictionary throws if a user has
				// two membership rows for the service.
				ViewData["ServiceUsersWithAdditionals"] = iDC.ServiceUsers.Where(su => su.ServiceId == sid && usersWithAdditionals.Select(u => u.Id).Contains(su.UserId)).ToDictionary(su => su.UserId, su => su.Role.TypeId);

				View(id);
			}
		}

		public void DeleteUserNotificationRule(string id)
		{
			int sid, uid;

			// id is the service; userId is read from the query or form. If either is not numeric,
			// the call does nothing.
			if (int.TryParse(RequestHelper.QueryForm(Request, "userId"), out uid) && int.TryParse(id, out sid))
			{
				using (AlraNixDataContext iDC = new AlraNixDataContext())
				{
					if (!this.Principal.IsInRole("editservices"))
						if (!iDC.ServiceOwners.Any(x => x.ServiceId == sid && x.UserId == this.Identity.Id))
							throw new AlraNixWebException(403);

					// This removes every notification rule the user has for the service. An empty
					// match still reaches SubmitChanges harmlessly.
					iDC.NotificationRules.RemoveRange(iDC.NotificationRules.Where(nr => nr.ServiceId == sid && nr.UserId == uid));

					iDC.SubmitChanges();
				}

				// A plain form post (the service's users list) goes back to that list.
				if (Request.Headers["X-Requested-With"] != "XMLHttpRequest")
				{
					RedirectToAction("loadnotificationruleforusers", new[] { sid.ToString() });
				}
			}
		}

		public void GetUserNotificationRuleTableElement(string id)
		{
			int uid;
			int sid;
			if (int.TryParse(RequestHelper.QueryForm(Request, "userId"), out uid) && int.TryParse(id, out sid))
			{
				using (AlraNixDataContext iDC = new AlraNixDataContext())
				{
					try
					{
						User user = iDC.Users.SingleOrDefault(u => u.Id == uid);
						ViewData["user"] = user;

						ServiceUser serviceUser = iDC.ServiceUsers.SingleOrDefault(su => su.ServiceId == sid && su.UserId == uid);
						// The service membership role wins, and the user's global role is the
						// fallback. An unknown userId makes user null. Reading user.Role then
						// throws, and the catch below returns that as JSON.
						int roleTypeId = serviceUser == null ? user.Role.TypeId : serviceUser.Role.TypeId;
						ViewData["isClient"] = roleTypeId == (int)Domain.Enums.RoleType.Client;
						ViewData["serviceId"] = id;

						TemplatePath = "~/views/service/usernotificationtableelement.haml";
						LayoutPath = "none";

						if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "workflowid")))
						{
							ViewData["WorkflowId"] = RequestHelper.QueryForm(Request, "workflowid");
						}
						View(id);
					}
					catch (Exception e)
					{
						this.RenderJson(new AJAXResult(e));
					}
				}
			}
		}

		public void FindExecutors(string sid)
		{
			FindUsers(sid, FindUserType.Executor);
		}

		public void FindParticipantsFromFilter(string sid)
		{
			TemplatePath = "~/views/service/_findparticipants.haml";
			LayoutPath = "none";

			using (AlraNixDataContext iDC = new AlraNixDataContext())
			{
				// The pattern turns spaces into wildcards: q "ann lee" becomes "%ann%lee%", which
				// matches names containing those parts in that order, ignoring case under ILike. A
				// missing q gives "%%", which matches every name.
				string search = string.Format("%{0}%", RequestHelper.QueryForm(Request, "q")?.Replace(' ', '%'));

				// A non-numeric sid still renders the template, but without participants in
				// ViewData.
				if (int.TryParse(sid, out int serviceId))
				{
					// Only members of the service who are neither deleted nor archived are
					// included. They are sorted by user name and capped at 50.
					ViewData["participants"] = iDC.ServiceUserSimplyViews.Where(su => su.ServiceId == serviceId && !su.IsDeleted && !su.IsArchive)
						.OrderBy(su => su.User.Name)
						.Where(x => EF.Functions.ILike(x.UserName, search))
						.Take(50)
						.Select(su => su.User).ToList();
				}
			}

			View(sid);
		}

		public void FindParticipants(string sid)
		{
			FindUsers(sid, FindUserType.Participant);
		}

		public void FindCoordinators(string sid)
		{
			FindUsers(sid, FindUserType.Coordinator);
		}
	}
}

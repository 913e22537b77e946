/*
 * Manages which task types a service offers and which workflow roles each service task type is
 * limited to, rendering results as layout-free HTML fragments or as JSON. The write actions parse
 * the service id from the request form and check that the user holds the "editservices" role or
 * owns the service, throwing a 403 exception otherwise. They then apply their changes through one
 * data context and call List to re-render the service's task type fragment. A non-numeric id or an
 * unknown service ends an action without rendering anything. DeleteTaskTypes re-links a standard
 * task type when the service's last one is removed.
 */
#region using

using System.Collections.Generic;
using System.Linq;
using AlraNix.Common.ActionResult;
using AlraNix.Common.Exceptions;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Web.Infrastructure.Controller;
using AlraNix.Security;

#endregion

namespace AlraNix.Mvc.Controllers
{
    [Security]
    public class ServiceTaskTypeController : ControllerBase
	{
		/// <summary>
		/// Builds two view entries for the fragment: the service's task types ordered by their task
		/// type sort order, and a map from each service task type id to the names of its workflow
		/// roles.
		/// </summary>
		public void List(string serviceid)
		{
			int serviceId;
			if (!int.TryParse(serviceid, out serviceId))
				return;

			using (var ic = new AlraNixDataContext())
			{
				var service = ic.Services.SingleOrDefault(s => s.Id == serviceId);
				if (service == null)
					return;

				var servicetasktypes = service.ServiceTaskTypes.OrderBy(tt => tt.TaskType.SortOrder).ToList();
				ViewData["servicetasktypes"] = servicetasktypes;
				ViewData["servicetasktypeworkflowroles"] = servicetasktypes.ToDictionary(t => t.Id, t => t.ServiceTaskTypeWorkflowRoles.Select(r => r.WorkflowRole.Role.Name).ToArray());
			}

			LayoutPath = "none";
			TemplatePath = "~/views/service/servicetasktypes.haml";
			RenderView();
		}

		/// <summary>
		/// Only type "json" takes the JSON path, which orders by task type name rather than sort
		/// order and returns the task type entities themselves. Any other value falls through to
		/// the HTML List.
		/// </summary>
		public void List(string serviceid, string type)
		{
			if (type == "json")
			{
				int serviceId;
				if (!int.TryParse(serviceid, out serviceId))
					return;

				using (var ic = new AlraNixDataContext())
				{
					var service = ic.Services.SingleOrDefault(s => s.Id == serviceId);
					if (service == null)
						return;

					var taskTypes = service.ServiceTaskTypes.OrderBy(tt => tt.TaskType.Name).Select(tt => tt.TaskType).ToArray();

					RenderJson(taskTypes);
				}

				return;
			}

			List(serviceid);
		}

		public void AddSelectedTaskTypes()
		{
			int serviceid;
			if (!int.TryParse(RequestHelper.QueryForm(Request, "serviceid"), out serviceid))
				return;

			// The "ids[]" form value is parsed into an id array. An empty array means nothing to
			// add, so the action ends with no re-render.
			var taskTypeIds = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "ids[]"));
			if (taskTypeIds.Length == 0)
				return;

			using (var ic = new AlraNixDataContext())
			{
				var service = ic.Services.Single(s => s.Id == serviceid);
				if (!Principal.IsInRole("editservices") && !service.ServiceOwners.Any(x => x.UserId == Identity.Id))
					throw new AlraNixWebException(403);

				if (service == null)
					return;

				foreach (var ttId in taskTypeIds)
				{
					var tt = new ServiceTaskType { ServiceId = serviceid, TaskTypeId = ttId};
					ic.ServiceTaskTypes.Add(tt);
				}

                // Changes are submitted only when inserts are pending.
                if (ic.GetChangeSet().Inserts.Any())
                    ic.SubmitChanges();
            }

			// The raw form value is passed so that List parses and validates it again.
			List(RequestHelper.QueryForm(Request, "serviceid"));
		}

		public void DeleteTaskTypes()
		{
			int serviceid;
			if (!int.TryParse(RequestHelper.QueryForm(Request, "serviceid"), out serviceid))
				return;

			var ids = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "ids[]"));
			if (ids.Length != 0)
			{
				using (var ic = new AlraNixDataContext())
				{
	                if (!Principal.IsInRole("editservices"))
	                {
	                    if (!ic.ServiceOwners.Any(x => x.ServiceId == serviceid && x.UserId == Identity.Id))
	                        throw new AlraNixWebException(403);
	                }

	                // Only this service's links whose task type id is in ids are removed. Links of
	                // other services with the same task types stay.
	                ic.ServiceTaskTypes.RemoveRange(ic.ServiceTaskTypes.Where(stt => stt.ServiceId == serviceid && ids.Contains(stt.TaskTypeId)));
					if (ic.GetChangeSet().Deletes.Any())
					{
						ic.SubmitChanges();

						// The count is re-queried after the first submit. If it is zero, the first
						// standard task type with a null or empty controller name is linked and
						// saved in a second submit. First throws if no such task type exists.
						if (ic.ServiceTaskTypes.Count(x => x.ServiceId == serviceid) < 1)
	                    {
	                        var tt = ic.TaskTypes.First(x => x.IsStandart && (x.ControllerName == null || x.ControllerName == ""));
							ic.ServiceTaskTypes.Add(new ServiceTaskType { ServiceId = serviceid, TaskTypeId = tt.Id });
							ic.SubmitChanges();
						}
					}
				}
			}

			List(RequestHelper.QueryForm(Request, "serviceid"));
		}

		/// <summary>
		/// Returns AJAXResult(false) when no ids are given or no task of this service uses any of
		/// the types. Otherwise Result carries the localized "Service.TypeWithTask" message. This
		/// action reads the form field "ids", not "ids[]".
		/// </summary>
		public void IsTypeWithTask()
		{
			int serviceid;
			if (!int.TryParse(RequestHelper.QueryForm(Request, "serviceid"), out serviceid))
				return;

			var ids = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "ids"));
			if (ids.Length == 0)
			{
				RenderJson(new AJAXResult(false));
				return;
			}

			using (var ic = new AlraNixDataContext())
			{
				if (ic.Tasks.Any(t => t.ServiceId == serviceid && ids.Contains(t.TypeId)))
				{
					RenderJson(new AJAXResult { Result = ResourceHelper.GeneralResource("Service.TypeWithTask") });
					return;
				}
			}
			RenderJson(new AJAXResult(false));
		}

		public void SaveRoles()
		{
			int servicetasktypeid;
			int serviceid;
			if (!int.TryParse(RequestHelper.QueryForm(Request, "serviceid"), out serviceid))
				return;

			if (!int.TryParse(RequestHelper.QueryForm(Request, "servicetasktypeid"), out servicetasktypeid))
				return;

			var workflowroleids = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "workflowroleids[]"));

			using (var ic = new AlraNixDataContext())
			{
				if (!Principal.IsInRole("editservices"))
				{
					if (!ic.ServiceOwners.Any(x => x.ServiceId == serviceid && x.UserId == Identity.Id))
						throw new AlraNixWebException(403);
				}

				// Requires the service task type to belong to the posted service, so the ownership
				// check above covers it.
				if (!ic.ServiceTaskTypes.Any(stt => stt.Id == servicetasktypeid && stt.ServiceId == serviceid))
					return;

				// An empty list clears all roles. Otherwise the stored roles are synced to the
				// list: for example, stored {1,2} and posted {2,3} removes 1, adds 3 and keeps 2.
				if (workflowroleids.Length == 0)
				{
					ic.ServiceTaskTypeWorkflowRoles.RemoveRange(ic.ServiceTaskTypeWorkflowRoles.Where(sttwr => sttwr.ServiceTaskTypeId == servicetasktypeid));
				}
				else
				{
					ic.ServiceTaskTypeWorkflowRoles.RemoveRange(
						ic.ServiceTaskTypeWorkflowRoles.Where(
							sttwr => sttwr.ServiceTaskTypeId == servicetasktypeid && !workflowroleids.Contains(sttwr.WorkflowRoleId)));

					foreach (var id in workflowroleids)
					{
						if (!ic.ServiceTaskTypeWorkflowRoles.Any(r => r.ServiceTaskTypeId == servicetasktypeid && r.WorkflowRoleId == id))
							ic.ServiceTaskTypeWorkflowRoles.Add(new ServiceTaskTypeWorkflowRole
							{
								ServiceTaskTypeId = servicetasktypeid,
								WorkflowRoleId = id
							});
					}
				}

                if (ic.GetChangeSet().Deletes.Any() || ic.GetChangeSet().Inserts.Any())
					ic.SubmitChanges();
			}

			List(RequestHelper.QueryForm(Request, "serviceid"));
		}

		public void GetRoles(string tid)
		{
			int servicetasktypeid;
			if (!int.TryParse(tid, out servicetasktypeid))
				return;

			using (var ic = new AlraNixDataContext())
			{
				var servicetasktype = ic.ServiceTaskTypes.SingleOrDefault(stt => stt.Id == servicetasktypeid);
				if (servicetasktype == null)
					return;

				// The "WorkflowDefinitionRule" setting decides whether only the service's single
				// workflow or its whole workflow list supplies the selectable roles. The selected
				// roles are the stored links for this service task type.
				bool servicesettings = Service.IsServiceSettingOnly(ic.Settings.SingleOrDefault(m => m.Key == "WorkflowDefinitionRule"));

				var workflows = servicesettings ? new List<Workflow>() { servicetasktype.Service.GetWorkflow(ic) } : servicetasktype.Service.GetListWorkflow(ic);
				ViewData["workflowroles"] = servicetasktype.Service.GetWorkflowRoles(workflows);
				ViewData["servicetasktypeworkflowroles"] = ic.ServiceTaskTypeWorkflowRoles.Where(r => r.ServiceTaskTypeId == servicetasktypeid).ToList();
			}

			LayoutPath = "none";
			TemplatePath = "~/views/service/servicetasktyperoles.haml";
			RenderView();
		}
	}
}

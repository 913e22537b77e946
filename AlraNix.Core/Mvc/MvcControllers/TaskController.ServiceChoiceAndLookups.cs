/*
 * Serves the task form's service and type choice, task copying, and the JSON lookups behind its
 * search boxes: categories, assets, executors, observers, executor groups and service roles. Every
 * action works through the shared `_dc` data context and `_taskService`. The lookups return `{
 * results = [...] }`, where each item has a display `text` and an `id` object carrying the key and
 * extra fields. `SelectService` either redirects straight to Create or shows the selection view,
 * depending on the tariff plan and how many task types the user may use.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using AlraNix.Common;
using AlraNix.Common.Exceptions;
using AlraNix.Domain;
using AlraNix.Domain.Enums;
using AlraNix.Domain.Exceptions;
using AlraNix.Domain.Models;
using AlraNix.Domain.Services;
using AlraNix.Domain.Specifications;
using AlraNix.Domain.ViewModels;
using AlraNix.Helpers;
using AlraNix.Mvc.Infrastructure.Attributes;
using AlraNix.Security;
using AlraNix.Specifications;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using NLog;

namespace AlraNix.Mvc.MvcControllers
{
	public partial class TaskController : Controller
	{
		/// <summary>
		/// Loads the task with First, so an unknown id throws. It clones the task, gives the clone
		/// an empty log so the source's history is not saved with it, and saves so the clone gets
		/// its Id. It then answers with JSON holding the URL of the clone's View page.
		/// </summary>
		[HttpPost]
		public async Task<ActionResult> Copy(int id)
		{
			var oldTask = _dc.Tasks.First(t => t.Id == id);
			var oldTaskViewModel = await _taskService.GetTaskViewModelAsync(_dc, oldTask, null, null, User as IAlraNixPrincipal);
			var copyTask = oldTask.Copy(_dc);
			copyTask.Log = new List<TaskLogMessage>();
			_dc.Tasks.Add(copyTask);
			await _dc.SaveChangesAsync();
			return Json(new {redirecturl = Url.Action("View", new {id = copyTask.Id})});
		}

		/// <summary>
		/// Rebuilds the task form after the user switches service or task type. An id of zero or
		/// less works on a new, unsaved Task.
		/// </summary>
		[HttpPost]
		public async Task<ActionResult> ChangeTaskService(
			int id,
			int oldServiceId,
			int? oldTypeId,
			[FromServices] IAlraNixPrincipal principal
		){
			var task = id > 0 ? _dc.Tasks.First(t => t.Id == id) : new AlraNix.Domain.Models.Task();
			var submitModel = new TaskSubmitModel
			{
				Id = id,
				ServiceOrTaskTypeChanged = true,
				OldTypeId = oldTypeId
			};

			// Zero or a negative old service id leaves OldServiceId unset on the submit model.
			if (oldServiceId > 0)
			{
				submitModel.OldServiceId = oldServiceId;
			}

			await PopulateTaskSubmitModelAsync(_dc, submitModel);


			// Both limits fall back to 5 when the configuration has no value.
			int maxExecutors = _settingsService.GetFromConfiguration<int?>("maxExecutors") ?? 5;
			int maxParticipants = _settingsService.GetFromConfiguration<int?>("maxParticipants") ?? 5;
			try
			{
				var viewModel = await _taskService.GetTaskViewModelAsync(
					_dc,
					task,
					null,
					submitModel,
					principal: principal,
					maxExecutors: maxExecutors,
					maxObservers: maxParticipants
				);
				return GetTaskActionResult(viewModel, m => View("TaskView", m));
			}
			catch (ExternalServiceException e)
			{
				// The view model builder may need an external service; its exception carries the
				// URL to send the user to.
				return Redirect(e.RedirectUrl);
			}
		}

		[HttpGet]
		public ActionResult SelectService(
			int? serviceId,
			[FromServices] IAlraNixPrincipal principal,
			int? oldServiceId = null,
			int? oldTypeId = null,
			bool create = false
		){
			var identity = principal.Identity as IAlraNixIdentity;
			var tariffEnum = TariffPlan.Default;
			// If the setting does not parse, TryParse sets the out value to the enum's zero value,
			// not to the Default assigned above.
			Enum.TryParse(ConfigurationHelper.AppSettings["tariffplan"], true, out tariffEnum);
			// Only the Professional and Enterprise plans let the creator pick the task type on the
			// form.
			bool creatorOnForm = (new TariffPlan[] { TariffPlan.Professional, TariffPlan.Enterprise }).Contains(tariffEnum);
			// A null or non-positive serviceId fails this check, so the code goes straight to the
			// selection view.
			if (serviceId > 0 && create && _dc.ServiceUserSimplyViews.Any(
					ServiceUserViewSpecifications.ServiceOnCreateTask(identity.Id, serviceId.Value, creatorOnForm).Predicate)
				)
			{
				if (!creatorOnForm)
				{
					// Without creator choice, the task is created with the standard type whose
					// ControllerName is empty or null.
					var standartTaskType = _dc.TaskTypes.FirstOrDefault(x => x.IsStandart && (x.ControllerName == "" || x.ControllerName == null));
					
					if (standartTaskType == null)
					{
						throw new Exception("System hasn't standart type");
					}
					return RedirectToAction("Create", (new { serviceId, typeId = standartTaskType.Id }));
				}
				var creatorServiceTaskTypesSpec = ServiceTaskTypeSpecifications.ServiceTaskTypesByUser(_dc, identity.Id,
					serviceId ?? 0, creatorOnForm);

				// Two rows are enough to tell none, one and many apart. None gives 404, one
				// redirects to Create, and two or more fall through to the selection view.
				var resTaks = _dc.ServiceTaskTypes.Where(creatorServiceTaskTypesSpec.Predicate).Select(x => x.TaskTypeId).Take(2).ToArray();
				if (resTaks.Length == 0)
				{
					throw new AlraNixWebException(404);
				}
				if (resTaks.Length == 1)
				{
					return RedirectToAction("Create", new {serviceId, typeId = resTaks[0]});
				}
			}

			var model = _taskService.GetSelectServiceViewModel(_dc, serviceId, oldServiceId, oldTypeId, create, principal, creatorOnForm);
			return View("SelectService", model);
		}

		/// find categories (tasktypes)
		/// id - service id
		/// q - substring
		[HttpGet]
		public JsonResult FindCategories(int id, string q, [FromServices] IAlraNixIdentity identity)
		{
			return Json(new { results = _taskService.FindCategories(_dc, q, id, identity) });
		}

		[HttpGet]
		public JsonResult FindAssets(int id, string q, [FromServices] IAlraNixIdentity identity)
		{
			return Json(new { results = _taskService.FindAssets(_dc, q, id, identity) });
		}

		/// find executors (users)
		/// id - service id
		/// q - substring
		[HttpGet]
		public JsonResult FindExecutors(int id, string deadline, string q, [FromServices] IAlraNixIdentity identity, [FromServices] IAlraNixPrincipal principal, string executorgroupid = "")
		{
			// An empty or non-numeric group id stays 0, which means no group filter.
			int executorgroup = 0;
			int.TryParse(executorgroupid, out executorgroup);
			var results = new List<object>();

			var users = _taskService.FindExecutorQuery(_dc, q, id, executorgroup, principal);

			var dl = DateTime.Now;
			// A failed parse sets dl to DateTime.MinValue, which the call below replaces with the
			// current time.
			DateTime.TryParse(deadline, out dl);

			if (_dc.UserSchedules.Any())
			{
				// The dictionary maps user id to availability at the deadline: null means the user
				// has no schedule, true means available, false means not available.
				var dic = _taskService.GetAvailableUserDictionary(_dc, users.Select(x => x.Id), dl != DateTime.MinValue ? dl : DateTime.Now);

				// The second OrderBy by a fresh Guid replaces the name order, so up to 10 users
				// are picked in random order.
				foreach (var user in users.AsEnumerable()
					.OrderBy(x => x.Name)
					.Select(x => new { x.Id, x.Name, CompanyName = x.Company.Name })
					.OrderBy(x => Guid.NewGuid()).Take(10))
				{
					var isAvailable = dic[user.Id] == null
					? ResourceHelper.GeneralResource("Task.NoUserSchedule")
					: (dic[user.Id].Value ? "" : ResourceHelper.GeneralResource("Task.NotAvailable"));

					results.Add(new
					{
						text = $"{user.Name} {isAvailable}",
						id = new
						{
							id = user.Id,
							companyName = user.CompanyName
						}
					});
				}
			}
			else
			{
				var usersQuery = users.OrderBy(u => u.Name);
				foreach (var user in
					usersQuery.Select(u => new { u.Id, u.Name, CompanyName = u.Company.Name }).Take(10))
				{
					results.Add(new
					{
						text = user.Name,
						id = new
						{
							id = user.Id,
							companyName = user.CompanyName
						}
					});
				}
			}

			// && binds tighter than ||. So this runs either when there are fewer than 10 results
			// and the user has editservices without editownservices, or when the user has
			// editownservices and owns the service.
			if (results.Count() < 10 && principal.IsInRole("editservices") && !principal.IsInRole("editownservices") ||
			    principal.IsInRole("editownservices") && _dc.ServiceOwners.Any(so => so.ServiceId == id && so.UserId == identity.Id))
			{
				var execUsersQuery = _dc.Users
					.Where(x => !x.IsArchive && x.Role.TypeId == (int) RoleType.Executor)
					.Where(UserSpecification.Search(q).And(UserSpecification.VisibleFor(_dc, principal)).Predicate)
					.Where(x => !x.ServiceUserSimplyViews.Any(su => su.ServiceId == id));

				if (executorgroup > 0)
				{
					execUsersQuery = execUsersQuery.Where(s => s.ExecutorGroupExecutors.Any(ss => ss.ExecutorGroupId == executorgroup));
				}

				// For example, 7 earlier results give Take(3). In the owner case with 10 results
				// already, Take(0) adds nothing.
				var execUsers = execUsersQuery.OrderBy(x => x.Name).Take(10 - results.Count()).ToArray();

				for (var i = 0; i < execUsers.Length; i++)
				{
					results.Add(new
					{
						text = execUsers[i].Name + " (" + ResourceHelper.GeneralResource("User.NotOnService") +")",
						id = new
						{
							id = execUsers[i].Id,
							separator = (i == 0 && results.Count() > 0),
							nolink = true,
							companyName = execUsers[i].Company.Name,
							isExecutor = _dc.ServiceUserSimplyViews.Any(su => su.ServiceId == id && su.RoleId == execUsers[i].RoleId),
							role = execUsers[i].Role.Name
						}
					});
				}
			}

			return Json(new { results = results });
		}

		[HttpPost]
		public JsonResult GetServiceRoles(
			int serviceid,
			[FromServices] IAlraNixIdentity identity,
			[FromServices] IAlraNixPrincipal principal
		){
			// Without editservices the list of ids is empty, so the response carries null results.
			var roleIds = principal.IsInRole("editservices")
				? _dc.ServiceUserSimplyViews.Where(x => x.ServiceId == serviceid && x.Role.TypeId == (int) RoleType.Executor)
				.Select(x => x.RoleId).Distinct().ToArray()
				: new int[] {};

			// Returns the distinct executor roles present on the service, sorted by SortOrder.
			var results = roleIds.Length == 0 ? null
					: _dc.Roles.Where(x => roleIds.Contains(x.Id)).OrderBy(x => x.SortOrder).Select(x => new
					{
						x.Id,
						x.Name
					}).ToList();


			return Json(new
			{
				results = results
			});
		}

		/// find observers (users)
		/// id - service id
		/// q - substring
		[HttpGet]
		public JsonResult FindObservers(int id, string q, [FromServices] IAlraNixPrincipal principal)
		{
			var results = new List<object>();

			var users = _taskService.FindObserversQuery(_dc, q, id, principal);
			// Returns the first 10 matching observers by name.
			var usersQuery = users.OrderBy(u => u.Name);
			foreach (var user in usersQuery.Select(u => new { u.Id, u.Name, CompanyName = u.Company.Name }).Take(10))
			{
				results.Add(new
				{
					text = user.Name,
					id = new
					{
						companyName = user.CompanyName,
						id = user.Id
					}
				});
			}

			return Json(new { results = results });
		}

		/// find groups (executor groups)
		/// id - service id
		/// q - substring
		[HttpGet]
		public JsonResult FindExecutorGroups(int id, string q, [FromServices] IAlraNixIdentity identity)
		{
			// A null query becomes an empty string, and surrounding spaces are removed before the
			// search.
			q = q?.Trim() ?? "";

			var results = new List<object>();

			var groups = _taskService.FindExecutorGroupQuery(_dc, q, id);
			var groupsQuery = groups.OrderBy(se => se.Name);
			// Returns up to 10 executor groups sorted by name.
			foreach (var group in groupsQuery.Select(se => new { se.Name, se.Id }).Take(10))
			{
				results.Add(new
				{
					text = group.Name,
					id = new
					{
						id = group.Id
					}
				});
			}

			return Json(new { results = results });
		}
	}
}

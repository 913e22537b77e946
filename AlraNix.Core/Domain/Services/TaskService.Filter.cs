/*
 * Builds the task-list filter as a Filter<Task>, with no tasks queried. Its Conditions list gets
 * the basic conditions and those tagged "additional". Its OrConditions list gets one condition per
 * custom field of each task type passed in. Each condition pairs a task property path with a
 * localized label, and most also get a queryable of choices plus lookup and select endpoint paths.
 * A service with a positive Id narrows the choice lists and endpoints to that service; otherwise
 * they span all records and the endpoints use 0. With render false most choice lists are passed as
 * null, though the category, service, service-owner and company-tree conditions still get their
 * queries.
 */
using AlraNix.Common.Domain;
using AlraNix.Common.Filter;
using AlraNix.Domain.Filters;
using AlraNix.Domain.Models;
using AlraNix.Domain.Specifications;
using AlraNix.Domain.ViewModels;
using AlraNix.Events;
using AlraNix.Security;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Principal;

namespace AlraNix.Domain.Services
{
	/// <summary>
	/// Сервис для работы с задачами
	/// </summary>
	public partial class TaskService : ITaskService, ITaskCoordinationService, ITaskListService, ITaskViewService
	{
		/// <summary>
		/// Получить фильтр для списка задач
		/// </summary>
		public Filter<Task> GetTaskFilter(AlraNixDataContext dc, Service service, IEnumerable<TaskTypeView> taskTypes, IAlraNixPrincipal principal, bool render = true)
		{
			// A null service is replaced by a new Service so that service.Id and service.Path can
			// be read below without null checks; every branch that follows is chosen by testing
			// serviceId > 0.
			service = service ?? new Service();
			// The cast throws InvalidCastException if the principal's identity does not implement
			// IAlraNixIdentity; the identity's Id and time zone feed many of the conditions below.
			var identity = (IAlraNixIdentity)principal.Identity;
			var timeZoneInfo = identity.GetTimeZoneInfo();
			var serviceId = service.Id;

			var filter = new Filter<Task>();

			#region Основные условия фильтрации

			// The stored setting is compared with "TRUE" after upper-casing, so "true" or "True"
			// also switch it on and any other text leaves it off; it only picks between the
			// company and division wording of two labels.
			var supportForExternalClients = _settingsService.GetFromDatabase("SupportForExternalClients").ToUpperInvariant() == "TRUE";

			//Статус
			filter.Conditions.Add(serviceId > 0
				? new SelectFilterCondition<Task>("statusid", ResourceHelper.GeneralResource("Task.Status"), render ? service.GetListStatuses(dc).AsQueryable() : null)
				: new SelectFilterCondition<Task>("statusid", ResourceHelper.GeneralResource("Task.Status"), dc.Status.OrderBy(s => s.SortOrder)));

			// Priorities are passed only when rendering.
			filter.Conditions.Add(new SelectFilterCondition<Task>("priorityid", ResourceHelper.GeneralResource("Task.Priority"), render ? dc.Priorities.OrderBy(p => p.SortOrder) : null));

			filter.Conditions.Add(new DateFilterCondition<Task>("deadline", ResourceHelper.GeneralResource("Task.ExecuteTime"), identity.GetTimeZoneInfo(), true));
			filter.Conditions.Add(new DateFilterCondition<Task>("ResolutionDateFact", ResourceHelper.GeneralResource("Task.ResolutionDateFactShort"), identity.GetTimeZoneInfo(), true));
			filter.Conditions.Add(new NumericFilterCondition<Task>("id", ResourceHelper.GeneralResource("Task.Number")));
			filter.Conditions.Add(new StringFilterCondition<Task>("name", ResourceHelper.GeneralResource("Task.Name")));
			filter.Conditions.Add(new StringFilterCondition<Task>("description", ResourceHelper.GeneralResource("Task.Description")));

			// Stays null when render is false, so the service condition below falls back to every
			// row of dc.Services.
			IQueryable<Service> serviceAccessList = null;
			if (render)
			{
				// Collects the ids of services where the user has a non-deleted membership and the
				// service is not archived, joined as comma-separated text, for example "3,7".
				var sids = string.Join(",", dc.ServiceUserSimplyViews.Where(su => su.UserId == identity.Id && !su.IsDeleted && !su.ServiceIsArchive).Select(su => su.ServiceId).ToList());

				// The id text is split on the database side with SDF_SplitString and each part is
				// compared with the service Id as a string, which yields the Path of each such
				// service.
				var paths = dc.Services.Where(s => dc.SDF_SplitString(sids, ',').Any(ss => ss.part == s.Id.ToString())).Select(s => s.Path).ToList();
				// Each Path is a '|'-separated list of ids; empty parts are skipped and the rest
				// are parsed and de-duplicated, so the paths "|1|3|" and "|1|7|" give 1, 3 and 7.
				// A part that is not a number makes Convert.ToInt32 throw.
				var serviceIds = paths.SelectMany(s => s.Split('|').Where(id => !string.IsNullOrWhiteSpace(id)).Select(id => Convert.ToInt32(id))).Distinct();

				// serviceIds is an in-memory sequence, and the query filters services with
				// Contains against it and orders them by OrderNumber.
				serviceAccessList = dc.Services.Where(s => serviceIds.Contains(s.Id)).OrderBy(s => s.OrderNumber);
			}

			// Matches tasks by Service.Path; its choices are the services found above, or all
			// services when not rendering.
			filter.Conditions.Add(new ServiceFilterConditionNew<Task>("Service.Path",
				ResourceHelper.GeneralResource("Task.Service"),
				serviceAccessList ?? dc.Services,
				"service.ivp/SearchJson")
			);
			// The owner and deputies conditions share the Service.ServiceOwners navigation with
			// its UserId and ServiceId keys, and their choice lists include all users whether or
			// not render is set.
			filter.Conditions.Add(new ServiceOwnerFilterCondition<Task, User>("Service.ServiceOwners", "UserId", "ServiceId", ResourceHelper.GeneralResource("Filter.ServiceOwner"),
				dc.Users.OrderBy(u => u.Name), identity.Id, "user.ivp/FindUsersJson/", "user.ivp/select?reset=true&tb_mode=all&tb_serviceid=0")
			{
				AutoQuery = true
			});
			// Unlike the other labels, this one comes from HtmlHelper.Resource.
			filter.Conditions.Add(new ServiceOwnerDeputiesFilterCondition<Task, User>("Service.ServiceOwners", "UserId", "ServiceId",
				AlraNix.Web.Toolkit.HtmlHelper.Resource("Filter.ServiceOwnerDeputies"), dc.Users.OrderBy(u => u.Name), identity.Id, "user.ivp/FindUsersJson/", "user.ivp/select?reset=true&tb_mode=all&tb_serviceid=0")
			{
				AutoQuery = true
			});

			// Service branch: choice lists hold only that service's members and records, and the
			// endpoint paths carry its id.
			if (serviceId > 0)
			{
				// Categories are taken from services whose Path starts with the current service's
				// Path, which includes the service itself; this list is built even when render is
				// false.
				filter.Conditions.Add(new TaskCategoryFilterCondition("CategoryId", ResourceHelper.GeneralResource("Task.Categories"), dc.ServiceCategories.Where(sc => sc.Service.Path.StartsWith(service.Path)).Select(sc => sc.Category), "Path", "FullName", "category/SearchJson?isServicePathMode=true&serviceId=" + serviceId, "category/SelectToFilter?reset=true&tb_serviceid=" + serviceId));

				// Executors are the service's non-deleted members whose role has a permission with
				// alias "execute", with duplicates removed since a user can hold several
				// memberships.
				filter.Conditions.Add(new TaskExecutorFilterCondition("TaskExecutors", "UserId", "TaskId", ResourceHelper.GeneralResource("Task.Executors"), render ? dc.ServiceUserSimplyViews.Where(su => !su.IsDeleted && su.ServiceId == serviceId && su.Role.RolePermissions.Any(rp => rp.Permission.Alias == "execute")).OrderBy(su => su.User.Name).Select(su => su.User).Distinct() : null, identity.Id, "service.ivp/findexecutorsjson/" + serviceId, "user.ivp/select?reset=true&tb_mode=executorsfilter&tb_serviceid=" + serviceId, true));

				//Группа исполнителей
				filter.Conditions.Add(new TaskExecutorGroupFilterCondition("executorgroupid", ResourceHelper.GeneralResource("Task.ExecutorGroup"), render ? dc.ServiceExecutorGroups.Where(s => s.ServiceId == serviceId).OrderByDescending(s => s.ExecutorGroup.Name).Select(s => s.ExecutorGroup) : null));

				// Coordinator choices are every user with a membership row for the service,
				// de-duplicated.
				filter.Conditions.Add(new UserRelationCoordinationFilterCondition("ActiveCoordinationList.Coordinators", "UserId", "TaskId", ResourceHelper.GeneralResource("Task.NeedCoordination"), render ? dc.ServiceUserSimplyViews.Where(su => su.ServiceId == serviceId).OrderBy(su => su.User.Name).Select(su => su.User).Distinct() : null, identity.Id, "service.ivp/findcoordinatorsjson/" + serviceId, "user.ivp/select?reset=true&tb_mode=coordinatorsfilter&tb_serviceid=" + serviceId));

				// The task type condition is added only when more than one type is passed; Count()
				// enumerates taskTypes, which the field loop at the end enumerates again.
				if (taskTypes.Count() > 1)
				{ //Тип задачи
					filter.Conditions.Add(new SelectFilterCondition<Task>("typeid", ResourceHelper.GeneralResource("Task.Type"), render ? dc.ServiceTaskTypes.Where(stt => stt.ServiceId == serviceId).OrderBy(stt => stt.TaskType.SortOrder).Select(stt => stt.TaskType) : null));
				}
			}
			else
			{
				// No-service branch: all categories, executors, groups, coordinators and types are
				// offered, and the lookup endpoints use id 0.
				filter.Conditions.Add(new TaskCategoryFilterCondition("CategoryId", ResourceHelper.GeneralResource("Task.Categories"), dc.Categories.AsQueryable(), "Path", "FullName", "category/SearchJson", "category/SelectToFilter?reset=true&tb_serviceid=" + serviceId));

				filter.Conditions.Add(new TaskExecutorFilterCondition("TaskExecutors", "UserId", "TaskId", ResourceHelper.GeneralResource("Task.Executors"), render ? dc.Users.OrderBy(u => u.Name) : null, identity.Id, "service.ivp/findexecutorsjson/0", "user.ivp/select?reset=true&tb_mode=executorsfilter&tb_serviceid=" + serviceId, true));

				filter.Conditions.Add(new TaskExecutorGroupFilterCondition("executorgroupid", ResourceHelper.GeneralResource("Task.ExecutorGroup"), render ? dc.ExecutorGroups.OrderByDescending(s => s.Name) : null));

				filter.Conditions.Add(new UserRelationCoordinationFilterCondition("ActiveCoordinationList.Coordinators", "UserId", "TaskId", ResourceHelper.GeneralResource("Task.NeedCoordination"), render ? dc.Users.OrderBy(u => u.Name) : null, identity.Id, "service.ivp/findcoordinatorsjson/0", "user.ivp/select?reset=true&tb_mode=coordinatorsfilter&tb_serviceid=" + serviceId));

				if (taskTypes.Count() > 1)
				{ //Тип задачи
					filter.Conditions.Add(new SelectFilterCondition<Task>("typeid", ResourceHelper.GeneralResource("Task.Type"), render ? dc.TaskTypes.OrderBy(tt => tt.SortOrder) : null));
				}
			}

			// Memberships matching the Actual specification, narrowed to the current service when
			// there is one; the company tree and executor-company conditions both read from this
			// query.
			var serviceUserViews = dc.ServiceUserSimplyViews.Where(ServiceUserViewSpecifications.Actual().Predicate).AsQueryable();

			if (serviceId > 0)
				serviceUserViews = serviceUserViews.Where(e => e.ServiceId == serviceId);

			// The current user's company Path, or null when no user has this id; it is passed to
			// AvailableUserCompanies for both company lists.
			var me = dc.Users.Where(u => u.Id == identity.Id).Select(x => x.Company.Path).SingleOrDefault();

			// Offers only companies with at least one member in serviceUserViews that also pass
			// AvailableUserCompanies, projected to PathEntity rows ordered by full name.
			filter.Conditions.Add(new TreeFilterCondition<Task>("Creator.Company.Path",
				supportForExternalClients ? ResourceHelper.GeneralResource("Task", "CompanyApplicant") : ResourceHelper.GeneralResource("Task.UnitApplicant"),
				dc.Companies.Where(e => serviceUserViews.Any(su => su.CompanyId == e.Id)).Where(CompanySpecifications.AvailableUserCompanies(dc, me, principal).Predicate).OrderBy(e => e.FullName)
					.Select(x => new PathEntity { Id = x.Id, Path = x.Path, FullName = x.FullName }),
				"Path", "FullName", null, "company.ivp/SearchJson",
				"company.ivp/SelectList"));

			// Creator and issuer get the same choice list and endpoints: the service's non-deleted
			// members, or all users without a service.
			if (serviceId > 0)
			{
				filter.Conditions.Add(new UserSelectFilterCondition<Task, User>("creatorid", ResourceHelper.GeneralResource("Task.Opener"),
					render ? dc.ServiceUserSimplyViews.Where(su => !su.IsDeleted && su.ServiceId == serviceId).OrderBy(su => su.User.Name).Select(su => su.User) : null, identity.Id, $"service.ivp/FindParticipantsForTaskJson/{serviceId}", $"user.ivp/select?reset=true&tb_mode=participantsfilter&tb_serviceid={serviceId}")
				{
					AutoQuery = true
				});

				filter.Conditions.Add(new UserSelectFilterCondition<Task, User>("issuerid", ResourceHelper.GeneralResource("Task.Issuer"),
					render ? dc.ServiceUserSimplyViews.Where(su => !su.IsDeleted && su.ServiceId == serviceId).OrderBy(su => su.User.Name).Select(su => su.User) : null, identity.Id, $"service.ivp/FindParticipantsForTaskJson/{serviceId}", $"user.ivp/select?reset=true&tb_mode=participantsfilter&tb_serviceid={serviceId}")
				{
					AutoQuery = true
				});
			}
			else
			{
				filter.Conditions.Add(new UserSelectFilterCondition<Task, User>("creatorid", ResourceHelper.GeneralResource("Task.Opener"),
					render ? dc.Users.OrderBy(u => u.Name) : null, identity.Id, "service.ivp/FindParticipantsForTaskJson/0", $"user.ivp/select?reset=true&tb_mode=participantsfilter&tb_serviceid={serviceId}")
				{
					AutoQuery = true
				});

				filter.Conditions.Add(new UserSelectFilterCondition<Task, User>("issuerid", ResourceHelper.GeneralResource("Task.Issuer"),
					render ? dc.Users.OrderBy(u => u.Name) : null, identity.Id, "service.ivp/FindParticipantsForTaskJson/0", $"user.ivp/select?reset=true&tb_mode=participantsfilter&tb_serviceid={serviceId}")
				{
					AutoQuery = true
				});
			}

			// The created-date condition gets the time zone without the extra true flag that the
			// other date conditions receive.
			filter.Conditions.Add(new DateFilterCondition<Task>("created", ResourceHelper.GeneralResource("Task.CreatedDate"), timeZoneInfo));
			filter.Conditions.Add(new DateFilterCondition<Task>("changed", ResourceHelper.GeneralResource("Task.DateChange"), timeZoneInfo, true));
			filter.Conditions.Add(new BoolFilterCondition<Task>("ResolutionOverdue", ResourceHelper.GeneralResource("Task.ResolutionOverdue")));
			filter.Conditions.Add(new TaskAssetFilterCondition<Task>("TaskAssets", "AssetId", "TaskId", ResourceHelper.GeneralResource("Task.Actives"), render ? dc.Assets.OrderBy(a => a.Name) : null, identity.Id, "asset.ivp/findassetsjson", "assettable.ivp/select"));

			// The closed date is the only condition in the basic region that carries the
			// "additional" tag, which all conditions in the next region use as well.
			filter.Conditions.Add(new DateFilterCondition<Task>("closed", ResourceHelper.GeneralResource("Task.ClosedDate"), timeZoneInfo, true, "additional"));
			#endregion

			#region Дополнительные условия фильтрации

			// Escalation rules are those of the current service, or else those of any service
			// where the user has a membership row, ordered by name.
			var escalationRules = serviceId > 0
				? dc.ServiceEscalationRules.Where(su => su.ServiceId == serviceId).OrderBy(su => su.Name)
				: dc.ServiceEscalationRules.Where(su => dc.ServiceUserSimplyViews
					.Any(u => u.UserId == identity.Id && u.ServiceId == su.ServiceId)).OrderBy(su => su.Name);

			//Нормочасы
			filter.Conditions.Add(new NumericFilterCondition<Task>("hours", ResourceHelper.GeneralResource("Task.Hours"), true, "additional"));

			// Executor companies are the companies of scoped members whose role type is
			// Role.Types.Executor, filtered by the same availability rule as the applicant tree.
			var companies = serviceUserViews.Where(e => e.Role.TypeId == (int)Role.Types.Executor).Select(e => e.User.Company).Where(CompanySpecifications.AvailableUserCompanies(dc, me, principal).Predicate).OrderBy(e => e.FullName);

			filter.Conditions.Add(new TaskEscalationFilterCondition("EscalationRuleId", ResourceHelper.GeneralResource("Filter.TaskEscalation"), render ? escalationRules : null, "Id", "Name", "additional"));

			filter.Conditions.Add(new TaskExecutorCompanyFilterCondition("TaskExecutorCompany", supportForExternalClients ? ResourceHelper.GeneralResource("Task.CompanyExecutive") : ResourceHelper.GeneralResource("Task.DivisionExecutive"), render ? companies : null, "Path", "FullName", "additional", false, "company.ivp/SearchJson"));

			//Координаторы
			if (serviceId > 0)
			{
				// Coordinator and observer choices follow the service scoping used earlier, and
				// both conditions are tagged "additional".
				filter.Conditions.Add(new UserRelationTaskCoordinatorsFilterCondition("TaskCoordinators", "UserId", "TaskId", ResourceHelper.GeneralResource("Task.Coordinators"), render ? dc.ServiceUserSimplyViews.Where(su => su.ServiceId == serviceId).OrderBy(su => su.User.Name).Select(su => su.User).Distinct() : null, identity.Id, $"service.ivp/findcoordinatorsjson/{serviceId}", $"user.ivp/select?reset=true&tb_mode=coordinatorsfilter&tb_serviceid={serviceId}", "additional"));

				//Наблюдатели
				filter.Conditions.Add(new TaskParticipantFilterCondition("TaskParticipants", "UserId", "TaskId", ResourceHelper.GeneralResource("Task.Observers"), render ? dc.ServiceUserSimplyViews.Where(su => !su.IsDeleted && su.ServiceId == serviceId).OrderBy(su => su.User.Name).Select(su => su.User).Distinct() : null, identity.Id, $"service.ivp/findparticipantsjson/{serviceId}", $"user.ivp/select?reset=true&tb_mode=participantsfilter&tb_serviceid={serviceId}", "additional", true));
			}
			else
			{
				//Координаторы
				filter.Conditions.Add(new UserRelationTaskCoordinatorsFilterCondition("TaskCoordinators", "UserId", "TaskId", ResourceHelper.GeneralResource("Task.Coordinators"), render ? dc.Users.OrderBy(u => u.Name) : null, identity.Id, "service.ivp/findcoordinatorsjson/0", "user.ivp/select?reset=true&tb_mode=coordinatorsfilter&tb_serviceid=" + serviceId, "additional"));

				//Наблюдатели
				filter.Conditions.Add(new TaskParticipantFilterCondition("TaskParticipants", "UserId", "TaskId", ResourceHelper.GeneralResource("Task.Observers"), render ? dc.Users.OrderBy(u => u.Name) : null, identity.Id, "service.ivp/FindParticipantsForTaskJson/0", "user.ivp/select?reset=true&tb_mode=participantsfilter&tb_serviceid=" + serviceId, "additional", true));
			}

			//Цена за нормочас
			filter.Conditions.Add(new NumericFilterCondition<Task>("price", ResourceHelper.GeneralResource("Task.Price"), true, "additional"));

			// The labor-date condition gets no time zone, unlike the date conditions around it.
			filter.Conditions.Add(new TaskExpensesDateFilterCondition("expensesdate", ResourceHelper.GeneralResource("Task.DateLabor"), "additional"));

			//Выполнено
			filter.Conditions.Add(new NumericFilterCondition<Task>("CompletionStatus", ResourceHelper.GeneralResource("Task.Done") + ", %", "additional"));

			//Вложения
			filter.Conditions.Add(new ExistsFilterCondition<Task>("TaskFiles", "TaskId", ResourceHelper.GeneralResource("Task.Attachments"), "additional"));
			// The last-status-change, reaction-date and reaction-fact conditions all use the
			// user's time zone.
			filter.Conditions.Add(new DateFilterCondition<Task>("LastStatusChangedDate", ResourceHelper.GeneralResource("Task.LastStatusChangedDate"), timeZoneInfo, true, "additional"));

			//Оценка
			filter.Conditions.Add(new SelectFilterCondition<Task>("evaluationid", ResourceHelper.GeneralResource("Task.Evaluation"), render ? dc.Evaluations.Where(e => !e.isArchive).OrderBy(e => e.Number) : null, "additional"));

			//Вид отображения заявки
			filter.Conditions.Add(new TaskViewFilterCondition("taskview", ResourceHelper.GeneralResource("Task.TaskView"), identity.Id, "additional"));

			//Задача должна быть начата до
			filter.Conditions.Add(new DateFilterCondition<Task>("reactiondate", ResourceHelper.GeneralResource("Task.ReactionDatePlan"), timeZoneInfo, true, "additional"));
			filter.Conditions.Add(new DateFilterCondition<Task>("reactiondatefact", ResourceHelper.GeneralResource("Task.ReactionDateFact"), timeZoneInfo, true, "additional"));
			// Reaction overdue mirrors the ResolutionOverdue bool condition in the basic region,
			// but carries the "additional" tag.
			filter.Conditions.Add(new BoolFilterCondition<Task>("ReactionOverdue", ResourceHelper.GeneralResource("Task.ReactionOverdue"), "additional"));

			// The two hierarchy conditions differ only in their label and last argument: true goes
			// with the parents label and false with the children label.
			filter.Conditions.Add(new TaskHierarchyBoolFilterCondition(ResourceHelper.GeneralResource("Task.Parents"), "additional", true));
			filter.Conditions.Add(new TaskHierarchyBoolFilterCondition(ResourceHelper.GeneralResource("Task.Children"), "additional", false));

			// The manual condition takes only a key, a label and the group tag, with no choice
			// list.
			filter.Conditions.Add(new ManualFilterCondition<Task>("manual", ResourceHelper.GeneralResource("Task.More"), "additional"));
			#endregion

			#region Дополнительные условия фильтрации из TaskType
			var isBeta = Task.IsBetaTfv;
			// Every field of every passed task type adds one OrCondition keyed
			// "Data_{typeId}_{fieldId}", so field 12 of type 4 becomes "Data_4_12", grouped under
			// the type's name. Field types not listed in the switch add nothing.
			foreach (var taskType in taskTypes)
			{
				foreach (var f in taskType.TaskTypeFields)
				{
					// Every case passes dc to its condition and tags it "additional filtertype",
					// which sets these apart from the fixed conditions above.
					switch (f.FieldType)
					{
						case FieldType.Bool:
							filter.OrConditions.Add(new TaskFieldBoolFilterCondition(dc, "Data_" + taskType.Id + "_" + f.Id, f.Name,
								"additional filtertype") { GroupName = taskType.Name });
							break;

						case FieldType.Numeric:
							filter.OrConditions.Add(new TaskFieldNumericFilterCondition(dc, "Data_" + taskType.Id + "_" + f.Id, f.Name,
								"additional filtertype")
							{ GroupName = taskType.Name });
							break;

						case FieldType.Date:
							filter.OrConditions.Add(new TaskFieldDateFilterCondition(dc, "Data_" + taskType.Id + "_" + f.Id, f.Name,
								timeZoneInfo, "additional filtertype")
							{ GroupName = taskType.Name });
							break;

						// Select fields offer the current combo-box values for this field id, and
						// only when rendering.
						case FieldType.Select:
							filter.OrConditions.Add(new TaskFieldComboBoxFilterCondition(dc, "Data_" + taskType.Id + "_" + f.Id, f.Name,
								render ? TaskTypeComboBox.GetActuals(dc).Where(x => x.TaskTypeFieldId == f.Id) : null, "additional filtertype")
							{ GroupName = taskType.Name });
							break;

						// String and Text fields share the same string condition.
						case FieldType.String:
						case FieldType.Text:
							filter.OrConditions.Add(new TaskFieldStringFilterCondition(dc, "Data_" + taskType.Id + "_" + f.Id, f.Name,
								"additional filtertype")
							{ GroupName = taskType.Name });
							break;
					}
				}
			}
			#endregion

			// The filter is returned without being applied; apart from the membership, path and
			// company lookups above, the queryables handed to the conditions are not enumerated
			// here.
			return filter;
		}
	}
}

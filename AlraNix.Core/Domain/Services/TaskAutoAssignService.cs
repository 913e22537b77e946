/*
 * Works out which users and executor group a task gets automatically, either when its status
 * changes or when it is created, from the rule tables reachable through AlraNixDataContext. On a
 * status change, UpdateTaskParticipantsOnChangeStatus runs the executor, observer and
 * executor-group updates in that order. Each one ORs a NotificationEvent flag into the shared ref
 * argument when it changes something, and the caches are rebuilt only for the flags that were
 * raised. On creation, the GetDefault…OnCreateTask methods try rules tied to the task's categories
 * first and fall back to category-less rules. The executor-group and observer lookups can also
 * fall back to a group linked to the creator's company. The "2" variants return the same picks
 * with their category or group recorded in UsersMetadata or a tuple.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.Notifications;
using AlraNix.Domain.ViewModels;
using AlraNix.Security;
using Microsoft.EntityFrameworkCore;

namespace AlraNix.Domain.Services;

public class TaskAutoAssignService : ITaskAutoAssignService
{
	/// <summary>
	/// The delete flags come from the rule matching the task's current StatusId and ServiceId,
	/// while the default users come from status.Id and serviceId. Callers therefore decide whether
	/// task.StatusId already holds the new status. task.Creator must be loaded, because its
	/// CompanyId is read.
	/// </summary>
	public void UpdateTaskParticipantsOnChangeStatus(AlraNixDataContext dc, Models.Task task, Status status, int serviceId, bool removeExecutorsOnInitialStatus, bool removeParticipantsOnInitialStatus, ref NotificationEvent notificationEvent)
	{
		var serviceStatusrule = dc.ServiceStatusRules.FirstOrDefault(x => x.StatusId == task.StatusId && x.ServiceId == task.ServiceId);
		// A missing rule gives false for both flags, so existing executors and observers are kept
		// and the defaults are added to them.
		var deleteExecutors = serviceStatusrule is { DeleteExecutors: true };
		var deleteObservers = serviceStatusrule is { DeleteObservers: true };

		UpdateExecutorsOnChangeStatus(dc, task.TaskExecutors, status, serviceId, deleteExecutors, removeExecutorsOnInitialStatus, ref notificationEvent);
		UpdateObserversOnChangeStatus(dc, task.TaskParticipants, status, serviceId, deleteObservers, removeParticipantsOnInitialStatus, ref notificationEvent, task.Creator.CompanyId);
		UpdateExecutorGroupOnChangeStatus(dc, task, status, serviceId, deleteExecutors, removeExecutorsOnInitialStatus, ref notificationEvent);
		// Caching runs after all three updates, so it sees the final collections; only the flags
		// raised so far decide whether a cache is rebuilt.
		if (notificationEvent.HasFlag(NotificationEvent.ExecutorsChanged))
			TaskCacheHelper.CacheExecutors(task, dc);
		if (notificationEvent.HasFlag(NotificationEvent.ParticipantsChanged))
			TaskCacheHelper.CacheParticipants(task, dc);
	}

	public void UpdateExecutorsOnChangeStatus(AlraNixDataContext dc, ICollection<TaskExecutor> taskExecutors, Status status, int serviceId, bool deleteExecutorsOnChangeStatus, bool removeExecutorsOnInitialStatus, ref NotificationEvent notificationEvent)
	{
		var defaultExecutorIdsOnChangeStatus = GetDefaultExecutorIdsOnChangeStatus(serviceId, status.Id, dc);
		// Replace or merge: with existing executors {3,5} and defaults {5,8}, the result is {5,8}
		// when the delete flag is set or when removal is requested and the status is initial;
		// otherwise it is {3,5,8}.
		var newAssignedExecutorIdsOnChangeStatus = deleteExecutorsOnChangeStatus || (removeExecutorsOnInitialStatus && status.IsInitial)
			? defaultExecutorIdsOnChangeStatus
			: taskExecutors.Select(x => x.UserId).ToArray().Union(defaultExecutorIdsOnChangeStatus).Distinct().ToArray();

		// A false result from UpdateEntitySet ends the method, so no flag is raised and no users
		// are loaded.
		if (!LINQHelper.UpdateEntitySet(taskExecutors, "UserId", newAssignedExecutorIdsOnChangeStatus, dc))
			return;
		notificationEvent |= NotificationEvent.ExecutorsChanged;
		// Entries whose User navigation is unset have their users fetched in one query and
		// attached. First throws if an id has no matching row in Users.
		var appendedExecutorIds = taskExecutors.Where(x => x.User == null).Select(te => te.UserId).ToArray();
		var executors = dc.Users.Where(u => appendedExecutorIds.Contains(u.Id)).ToList();
		foreach (var taskExecutor in taskExecutors.Where(x => x.User == null))
			taskExecutor.User = executors.First(x => x.Id == taskExecutor.UserId);
	}

	public void UpdateObserversOnChangeStatus(AlraNixDataContext dc, ICollection<TaskParticipant> taskParticipants, Status status, int serviceId, bool deleteObserversOnChangeStatus, bool removeParticipantsOnInitialStatus, ref NotificationEvent notificationEvent, int? creatorCompanyId = null)
	{
		var defaultObserverIdsOnChangeStatus = GetDefaultObserverIdsOnChangeStatus(serviceId, status.Id, dc);
		// Same replace-or-merge rule as for executors, applied to the participant collection and
		// the observer defaults.
		var newAssignedObserverIdsOnChangeStatus = deleteObserversOnChangeStatus || (removeParticipantsOnInitialStatus && status.IsInitial)
			? defaultObserverIdsOnChangeStatus
			: taskParticipants.Select(x => x.UserId).ToArray().Union(defaultObserverIdsOnChangeStatus).Distinct().ToArray();

		if (!LINQHelper.UpdateEntitySet(taskParticipants, "UserId", newAssignedObserverIdsOnChangeStatus, dc))
			return;
		notificationEvent |= NotificationEvent.ParticipantsChanged;
		// Newly appended participants get their User attached the same way as executors, with one
		// query for all of them.
		var appendedObserverIds = taskParticipants.Where(x => x.User == null).Select(te => te.UserId).ToArray();
		var observers = dc.Users.Where(u => appendedObserverIds.Contains(u.Id)).ToList();
		foreach (var taskObserver in taskParticipants.Where(x => x.User == null))
			taskObserver.User = observers.First(x => x.Id == taskObserver.UserId);
	}

	public void UpdateExecutorGroupOnChangeStatus(AlraNixDataContext dc, Models.Task task, Status status, int serviceId, bool deleteExecutorsOnChangeStatus, bool removeExecutorsOnInitialStatus, ref NotificationEvent notificationEvent)
	{
		var defaultExecutorGroupOnCreateTask = GetExecutorGroupOnChangeStatus(serviceId, status.Id, dc);
		// A null group from the rules still reaches SetExecutorGroup when a delete or
		// initial-status removal applies, which clears the task's group; with no rule group and no
		// removal, the current group stays.
		if (defaultExecutorGroupOnCreateTask != null || deleteExecutorsOnChangeStatus || (removeExecutorsOnInitialStatus && status.IsInitial))
			SetExecutorGroup(task, defaultExecutorGroupOnCreateTask, ref notificationEvent);
	}

	private static void SetExecutorGroup(Models.Task task, ExecutorGroup? executorGroup, ref NotificationEvent notificationEvent)
	{
		// When executorGroup is null, executorGroup?.Id is null too. So the group is cleared and
		// the flag raised only if the task currently has one; a null-to-null call changes nothing.
		if (task.ExecutorGroupId != executorGroup?.Id)
		{
			task.ExecutorGroup = executorGroup;
			notificationEvent |= NotificationEvent.ExecutorGroupChanged;
		}
	}

	public int[] GetDefaultExecutorIdsOnChangeStatus(int serviceId, int statusId, AlraNixDataContext dc)
	{
		// Each ServiceStatusRuleExecutors row may carry an executor, an observer or a group; this
		// method keeps only the rows with an executor, for the given service and status.
		return
			dc.ServiceStatusRuleExecutors
				.Where(x => x.ServiceStatusRule.ServiceId == serviceId && x.ServiceStatusRule.StatusId == statusId && x.ExecutorId.HasValue)
				.Select(x => x.ExecutorId!.Value)
				.Distinct()
				.ToArray();
	}


	public int[] GetDefaultObserverIdsOnChangeStatus(int serviceId, int statusId, AlraNixDataContext dc)
	{
		// Same lookup as the executor version, reading the ObserverId column instead.
		return dc.ServiceStatusRuleExecutors.Where(x => x.ServiceStatusRule.ServiceId == serviceId && x.ServiceStatusRule.StatusId == statusId && x.ObserverId.HasValue).Select(x => x.ObserverId!.Value).Distinct().ToArray();
	}

	public ExecutorGroup? GetExecutorGroupOnChangeStatus(int serviceId, int statusId, AlraNixDataContext dc)
	{
		// Yields the group from the first matching row, or null when the service and status have
		// no group rule.
		return dc.ServiceStatusRuleExecutors.Where(x => x.ServiceStatusRule.ServiceId == serviceId && x.ServiceStatusRule.StatusId == statusId && x.ExecutorGroupId.HasValue).Select(x => x.ExecutorGroup).FirstOrDefault();
	}

	public int[] GetDefaultExecutorIdsOnCreateTask(int serviceId, AlraNixDataContext dc, int[]? categoryIds = null)
	{
		// Category rules win. When the categories give no executor, or none are passed, the
		// category-less rules are used instead. Example: categories [4] with no rules for 4, and
		// general rules {7,9}, give {7,9} before the deleted-user filter.
		var executors = new int[0];

		if (categoryIds != null && categoryIds.Any())
		{
			var exe = dc.ServiceExecutorRules.Where(se => se.ServiceId == serviceId && se.ExecutorId.HasValue && categoryIds.Contains((int)se.CategoryId!)).Select(se => (int)se.ExecutorId!).ToArray();
			executors = executors.Union(exe).ToArray();
		}

		if (executors.Length == 0)
		{
			executors = dc.ServiceExecutorRules.Where(se => se.ServiceId == serviceId && se.CategoryId == null && se.ExecutorId.HasValue).Select(ser => (int)ser.ExecutorId!).ToArray();
		}

		// Users marked IsDeleted in this service's ServiceUsers are removed from the result; with
		// deleted {9}, the {7,9} above becomes {7}.
		var delUsersIds = dc.ServiceUsers.Where(su => su.ServiceId == serviceId && su.IsDeleted).Select(x => x.UserId);
		return executors.Where((ex) => !delUsersIds.Contains(ex)).Distinct().ToArray();
	}

	public UsersMetadata GetDefaultExecutorIdsOnCreateTask2(int serviceId, AlraNixDataContext dc, int[]? categoryIds = null, UsersMetadata? executors = null)
	{
		// A passed-in UsersMetadata is added to rather than replaced; whatever it already holds
		// counts toward the fallback check below.
		executors = executors ?? new UsersMetadata();
		if (categoryIds != null && categoryIds.Any())
		{
			var exe = dc.ServiceExecutorRules.Where(se => se.ServiceId == serviceId && se.ExecutorId.HasValue && categoryIds.Contains((int)se.CategoryId!)).Select(se => new { UserId = (int)se.ExecutorId!, CategoryId = se.CategoryId }).ToArray();
			foreach (var ex in exe)
				executors.AddUserToCategory(ex.CategoryId, ex.UserId);
		}

		// The general rules are added only when no user at all is present, including users the
		// caller put in beforehand. They are recorded under a null category.
		if (executors.Users.Length == 0)
		{
			var exe2 = dc.ServiceExecutorRules.Where(se => se.ServiceId == serviceId && se.CategoryId == null && se.ExecutorId.HasValue).Select(ser => (int)ser.ExecutorId!).ToArray();
			foreach (var ex in exe2)
				executors.AddUserToCategory(null, ex);
		}

		var delUsersIds = dc.ServiceUsers.Where(su => su.ServiceId == serviceId && su.IsDeleted).Select(x => x.UserId).ToArray();
		// Deleted service users are removed through UsersMetadata.RemoveUsers, and its result is
		// returned.
		return executors.RemoveUsers(delUsersIds);
	}

	public int[] GetDefaultObserverIdsOnCreateTask(int serviceId, AlraNixDataContext dc, int? creatorCompanyId = null, int[]? categoryIds = null)
	{
		// Observers follow the same order: category rules, then the category-less rules only when
		// the categories gave none.
		var observers = new int[0];
		if (categoryIds != null && categoryIds.Any())
		{
			var obs = dc.ServiceExecutorRules.Where(se => se.ServiceId == serviceId && se.ObserverId.HasValue && categoryIds.Contains((int)se.CategoryId!)).Select(se => (int)se.ObserverId!).ToArray();

			observers = observers.Union(obs).ToArray();
		}

		if (observers.Length == 0)
		{
			observers = dc.ServiceExecutorRules.Where(se => se.ServiceId == serviceId && se.CategoryId == null && se.ObserverId.HasValue).Select(ser => (int)ser.ObserverId!).ToArray();
		}

		if (creatorCompanyId.HasValue)
		{
			// FirstOrDefault on an int id gives 0 when no service group lists the creator's
			// company, which is why the check below is > 0.
			var executorGroupId = dc.ServiceExecutorGroups.Where(seg => seg.ServiceId == serviceId)
				.SelectMany(x => x.ExecutorGroup.ExecutorGroupCompanies)
				.Where(x => x.CompanyId == creatorCompanyId)
				.Select(x => x.ExecutorGroupId)
				.FirstOrDefault();
			if (executorGroupId > 0)
			{
				var observersForCompanyGroup = dc.ExecutorGroupObservers.Where(x => x.ExecutorGroupId == executorGroupId).Select(e => e.User.Id).ToArray();
				// The observers of the creator company's group are added on top of the rule-based
				// observers, or used alone when there are none.
				observers = observers.Count() == 0 ? observersForCompanyGroup : observers.Union(observersForCompanyGroup).ToArray();
			}
		}


		return observers.Distinct().ToArray();
	}

	public UsersMetadata GetDefaultObserverCategoryesMetadata(int serviceId, AlraNixDataContext dc, UsersMetadata? observers = null)
	{
		observers = observers ?? new UsersMetadata();
		// Takes every observer rule of the service, category-specific or general, and files each
		// observer under its CategoryId, with null for general rules.
		foreach (var obs in dc.ServiceExecutorRules.Where(se => se.ServiceId == serviceId && se.ObserverId.HasValue).Select(se => new { ObserverId = se.ObserverId!.Value, se.CategoryId }))
			observers.AddUserToCategory(obs.CategoryId, obs.ObserverId);

		return observers;
	}

	public UsersMetadata GetDefaultObserverIdsOnCreateTask2(int serviceId, AlraNixDataContext dc, int? creatorCompanyId = null, int[]? categoryIds = null, UsersMetadata? observers = null)
	{
		observers = observers ?? new UsersMetadata();
		if (categoryIds != null && categoryIds.Any())
		{
			var obs = dc.ServiceExecutorRules.Where(se => se.ServiceId == serviceId && se.ObserverId.HasValue && categoryIds.Contains((int)se.CategoryId!)).Select(se => new { ObserverId = (int)se.ObserverId!, se.CategoryId }).ToArray();
			foreach (var ob in obs)
				observers.AddUserToCategory(ob.CategoryId, ob.ObserverId);
		}

		// As with executors, the general rules apply only when the metadata holds no user at all,
		// including users supplied by the caller.
		if (observers.Users.Length == 0)
		{
			var obs = dc.ServiceExecutorRules.Where(se => se.ServiceId == serviceId && se.CategoryId == null && se.ObserverId.HasValue).Select(ser => (int)ser.ObserverId!).ToArray();
			foreach (var ob in obs)
				observers.AddUserToCategory(null, ob);
		}

		if (creatorCompanyId.HasValue)
		{
			var executorGroupId = dc.ServiceExecutorGroups.Where(seg => seg.ServiceId == serviceId)
				.SelectMany(x => x.ExecutorGroup.ExecutorGroupCompanies)
				.Where(x => x.CompanyId == creatorCompanyId)
				.Select(x => x.ExecutorGroupId)
				.FirstOrDefault();
			if (executorGroupId > 0)
			{
				var observersForCompanyGroup = dc.ExecutorGroupObservers.Where(x => x.ExecutorGroupId == executorGroupId).Select(e => e.User.Id).ToArray();

				// The company group's observers are recorded against the group id rather than a
				// category, so callers can tell where each observer came from.
				foreach (var eid in observersForCompanyGroup)
					observers.AddUserToGroup(executorGroupId, eid);
			}
		}


		return observers;
	}

	public ExecutorGroup? GetDefaultExecutorGroupOnCreateTask(int serviceId, AlraNixDataContext dc, int creatorCompanyId, int[]? categoryIds = null)
	{
		// Same lookup as the overload below, with its company-group indicator thrown away.
		return GetDefaultExecutorGroupOnCreateTask(serviceId, dc, creatorCompanyId, out _, categoryIds);
	}

	public ExecutorGroup? GetDefaultExecutorGroupOnCreateTask(int serviceId, AlraNixDataContext dc, int creatorCompanyId, out bool isCompanyCreatorExecutorGroup, int[]? categoryIds = null)
	{
		isCompanyCreatorExecutorGroup = false;
		ExecutorGroup? executorGroup = null;

		if (categoryIds != null && categoryIds.Any())
		{
			// With categories given, the group of the first rule whose category is among them is
			// taken.
			executorGroup = dc.ServiceExecutorRules.Where(se => se.ServiceId == serviceId && se.ExecutorGroupId.HasValue && se.CategoryId != null && categoryIds.Contains((int)se.CategoryId!)).Select(se => se.ExecutorGroup).FirstOrDefault();
			var catExecutorGroup = dc.ServiceExecutorRules.Where(se => se.ServiceId == serviceId && se.ExecutorGroupId.HasValue && se.CategoryId != null && categoryIds.Contains((int)se.CategoryId!)).Select(se => new { se.ExecutorGroup, se.CategoryId }).FirstOrDefault();
		}

		// The general rules are tried only when no category was passed or the service has no rule
		// at all for the given categories. If category rules exist but none names a group, the
		// general group is skipped and the company step decides.
		if (executorGroup == null && (categoryIds == null || !categoryIds.Any() || !dc.ServiceExecutorRules.Any(se => se.ServiceId == serviceId && se.CategoryId != null && categoryIds.Contains((int)se.CategoryId!))))
		{
			executorGroup = dc.ServiceExecutorRules.Where(x => x.ServiceId == serviceId && x.CategoryId == null && x.ExecutorGroupId.HasValue).Select(x => x.ExecutorGroup).FirstOrDefault();
		}

		if (executorGroup == null)
		{
			// Last resort: a group assigned to the service whose companies include the creator's
			// company. Only this path sets isCompanyCreatorExecutorGroup to true.
			var executorGroupCompany = dc.ServiceExecutorGroups.Where(seg => seg.ServiceId == serviceId)
				.SelectMany(x => x.ExecutorGroup.ExecutorGroupCompanies)
				.Where(x => x.CompanyId == creatorCompanyId)
				.FirstOrDefault();

			if (executorGroupCompany != null)
			{
				executorGroup = executorGroupCompany.ExecutorGroup;
				isCompanyCreatorExecutorGroup = true;
			}
		}

		return executorGroup;
	}

	public UsersMetadata GetDefaultExecutorCategoryesMetadata(int serviceId, AlraNixDataContext dc, UsersMetadata? executors = null)
	{
		executors = executors ?? new UsersMetadata();
		foreach (var exec in dc.ServiceExecutorRules.Where(se => se.ServiceId == serviceId && se.ExecutorId.HasValue).Select(se => new { ExecutorId = se.ExecutorId!.Value, se.CategoryId }))
			executors.AddUserToCategory(exec.CategoryId, exec.ExecutorId);

		return executors;
	}

	public Tuple<int?, ExecutorGroup?> GetDefaultExecutorGroupMetadata(int serviceId, AlraNixDataContext dc, int[]? categoryIds = null, ExecutorGroup? savedExecutorGroup = null)
	{
		if (savedExecutorGroup == null)
		{
			// Without a saved group, returns the first category rule's group together with the
			// category it came from, or two nulls when nothing matches.
			var executorGroup = dc.ServiceExecutorRules.Where(se => se.ServiceId == serviceId && se.ExecutorGroupId.HasValue && categoryIds.Contains((int)se.CategoryId!)).Select(se => new { se.ExecutorGroup, se.CategoryId }).FirstOrDefault();


			return new Tuple<int?, ExecutorGroup?>(executorGroup?.CategoryId, executorGroup?.ExecutorGroup);
		}
		else
		{
			// With a saved group, a category rule pointing at that same group is searched for so
			// its category can be reported. The saved group is returned even when no rule matches,
			// with a null category.
			var executorGroup = dc.ServiceExecutorRules.Where(se => se.ServiceId == serviceId && se.ExecutorGroupId.HasValue && categoryIds.Contains((int)se.CategoryId!)
																&& savedExecutorGroup.Id == se.ExecutorGroupId).Select(se => new { se.ExecutorGroup, se.CategoryId }).FirstOrDefault();
			return new Tuple<int?, ExecutorGroup?>(executorGroup?.CategoryId, executorGroup?.ExecutorGroup ?? savedExecutorGroup);
		}
	}

	public Tuple<int?, ExecutorGroup?> GetDefaultExecutorGroupOnCreateTask2(int serviceId, AlraNixDataContext dc, int creatorCompanyId, out bool isCompanyCreatorExecutorGroup, int[]? categoryIds = null)
	{
		isCompanyCreatorExecutorGroup = false;
		ExecutorGroup? executorGroup = null;
		int? categoryId = null;
		// Unlike GetDefaultExecutorGroupOnCreateTask, the tuple also returns the category of the
		// matched rule. It stays null when the group comes from the general rules or the creator's
		// company.
		if (categoryIds != null && categoryIds.Any())
		{
			var executorGroupData = dc.ServiceExecutorRules.Where(se => se.ServiceId == serviceId && se.ExecutorGroupId.HasValue && categoryIds.Contains((int)se.CategoryId!)).Select(se => new { se.ExecutorGroup, se.CategoryId }).FirstOrDefault();
			categoryId = executorGroupData?.CategoryId;
			executorGroup = executorGroupData?.ExecutorGroup;
		}

		// The general rules are tried whenever no category group was found, even if the service
		// has other rules for the given categories.
		if (executorGroup == null)
		{
			executorGroup = dc.ServiceExecutorRules.Where(x => x.ServiceId == serviceId && x.CategoryId == null && x.ExecutorGroupId.HasValue).Select(x => x.ExecutorGroup).FirstOrDefault();
		}

		if (executorGroup == null)
		{
			var executorGroupCompany = dc.ServiceExecutorGroups.Where(seg => seg.ServiceId == serviceId)
				.SelectMany(x => x.ExecutorGroup.ExecutorGroupCompanies)
				.Where(x => x.CompanyId == creatorCompanyId)
				.FirstOrDefault();

			if (executorGroupCompany != null)
			{
				executorGroup = executorGroupCompany.ExecutorGroup;
				isCompanyCreatorExecutorGroup = true;
			}
		}

		return new Tuple<int?, ExecutorGroup?>(categoryId, executorGroup);
	}

	public AutoAssignsUsersViewOnCategoryChange? GetAutoAssignsUsersViewOnCategoryChange(int serviceId, int[] categoryIds, IAlraNixIdentity identity, AlraNixDataContext dc)
	{
		// The caller's role in this service is read from a non-deleted membership and mapped to
		// lower-cased permission aliases, which are compared with the lower-case literals below.
		var roleId = dc.ServiceUserSimplyViews.Where(su => su.ServiceId == serviceId && su.UserId == identity.Id && !su.IsDeleted).Select(x => x.RoleId).FirstOrDefault();

		var roleAliases = dc.RolePermissions.Where(x => x.RoleId == roleId).Select(x => x.Permission.Alias.ToLower()).ToArray();

		var records =
			GetServiceExecutorRuleView(serviceId, dc)
				.Where(x => x.CategoryId.HasValue && categoryIds.Contains(x.CategoryId!.Value))
				.ToArray();
		// Returns null, not an empty view, when none of the service's category rules match the
		// given categories.
		if (records.Length == 0)
			return null;
		var executorGroups = records.Where(x => x.ExecutorGroupId.HasValue).Select(x => new ExecutorGroupView { Id = x.ExecutorGroupId.GetValueOrDefault(0), Name = x.ExecutorGroupName, CategoryId = x.CategoryId }).ToArray();

		// Executors, observers and groups are gathered separately from the same rule rows, each
		// keeping its CategoryId. CanRemoveExecutorGroup and CanRemoveExecutors both depend on the
		// "assignotherexecutors" alias.
		var viewOnCategoryChange = new AutoAssignsUsersViewOnCategoryChange
		{
			ExecutorGroup = executorGroups,
			Executors = records.Where(x => x.ExecutorId.HasValue).Select(e => new UserView { Company = new CompanyView { Name = e.ExecutorCompanyName }, Id = e.ExecutorId.GetValueOrDefault(0), Name = e.ExecutorName, CategoryId = e.CategoryId }).ToArray(),
			Observers = records.Where(x => x.ObserverId.HasValue).Select(e => new UserView { Company = new CompanyView { Name = e.ObserverCompanyName }, Id = e.ObserverId.GetValueOrDefault(0), Name = e.ObserverName, CategoryId = e.CategoryId }).ToArray(),
			CanRemoveExecutorGroup = roleAliases.Contains("assignotherexecutors"),
			CanRemoveObservers = roleAliases.Contains("assignotherparticipants"),
			CanRemoveExecutors = roleAliases.Contains("assignotherexecutors")
		};

		return viewOnCategoryChange;
	}


	public IQueryable<ServiceExecutorRuleView> GetServiceExecutorRuleView(int serviceId, AlraNixDataContext dc)
	{
		// Only category-specific rules are projected. Executor, group and observer data are read
		// through the rule's navigations, and callers keep only the rows whose matching Id field
		// has a value.
		return dc.ServiceExecutorRules.Where(x => x.ServiceId == serviceId && x.CategoryId.HasValue).Select(x => new ServiceExecutorRuleView
		{
			CategoryId = x.CategoryId,
			ExecutorCompanyName = x.User.Company.Name,
			ExecutorId = x.User.Id,
			ExecutorName = x.User.Name,
			ExecutorIsArchive = x.User.IsArchive,
			ExecutorGroupId = x.ExecutorGroup.Id,
			ExecutorGroupName = x.ExecutorGroup.Name,
			ObserverId = x.ObserverUser.Id,
			ObserverCompanyName = x.ObserverUser.Company.Name,
			ObserverIsArchive = x.ObserverUser.IsArchive,
			ObserverName = x.ObserverUser.Name
		});
	}


	public ExecutorGroupView? GetExecutorGroupOnChangeCreator(AlraNixDataContext dc, int serviceId, int creatorId, int taskId, int statusId, int[]? categoryids, bool removeExecutorsOnServiceChange)
	{
		// Runs only for a new task (taskId 0), or when removal on service change is requested and
		// the status is an initial one; otherwise it returns null.
		if (taskId == 0 || (removeExecutorsOnServiceChange && dc.Status.Any(s => s.Id == statusId && s.IsInitial)))
		{
			categoryids ??= new int[0];
			// With no categories, the service's general group rules are matched. With categories,
			// the category rules are matched when the category is also linked to the service
			// through ServiceCategories.
			var executorGroups = dc.ServiceExecutorRules.Where(x => x.ServiceId == serviceId && x.ExecutorGroupId.HasValue
				&& ((x.CategoryId == null && categoryids.Length == 0)
					|| (x.CategoryId != null && categoryids.Length > 0 && categoryids.Contains(x.CategoryId.Value)
						&& dc.ServiceCategories.Any(sc => sc.CategoryId == x.CategoryId && sc.ServiceId == serviceId)))).ToList();

			// Any such rule means a rule-based group applies, so null is returned and the
			// creator's company group is looked at only when no rule exists. First throws if
			// creatorId is not found in Users.
			if (!executorGroups.Any())
			{
				var creatorCompanyId = dc.Users.Where(x => x.Id == creatorId).Select(x => x.CompanyId).First();
				var executorGroupCompany = dc.ServiceExecutorGroups.Where(seg => seg.ServiceId == serviceId)
					.SelectMany(x => x.ExecutorGroup.ExecutorGroupCompanies)
					.Where(x => x.CompanyId == creatorCompanyId);

				var executorGroup = executorGroupCompany.Select(x =>
						new ExecutorGroupView
						{
							Id = x.ExecutorGroup.Id,
							Name = x.ExecutorGroup.Name
						}
					)
					.FirstOrDefault();

				if (executorGroup != null)
				{
					var observerIds = GetDefaultObserverIdsOnCreateTask(serviceId, dc, creatorCompanyId);
					// The group's observers are the service's default observers for the creator's
					// company, computed without categories. Only when that list is empty are the
					// group's own ExecutorGroupObservers used.
					executorGroup.Observers = observerIds.Length > 0 ? dc.Users.Where(u => observerIds!.Contains(u.Id)).Select(u => new UserView
					{
						Id = u.Id,
						IsArchive = u.IsArchive,
						Name = u.Name,
						Company = new CompanyView { Name = u.Company.Name }
					}).ToArray() : dc.ExecutorGroupObservers.Where(x => x.ExecutorGroupId == executorGroup.Id).Select(e => new UserView
					{
						Id = e.User.Id,
						IsArchive = e.User.IsArchive,
						Name = e.User.Name,
						Company = new CompanyView { Name = e.User.Company.Name }
					}).ToArray();


					return executorGroup;
				}
			}
		}

		return null;
	}

	public ExecutorGroup[] GetDefaultExecutorGroupsOnCreateTask(int serviceId, AlraNixDataContext dc)
	{
		// Returns the group of every category-less group rule of the service, with no limit to the
		// first one.
		return dc.ServiceExecutorRules.Where(x => x.ServiceId == serviceId && x.CategoryId == null && x.ExecutorGroupId.HasValue).Select(x => x.ExecutorGroup).ToArray();
	}
}

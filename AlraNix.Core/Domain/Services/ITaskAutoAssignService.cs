/*
 * Contract for the default executors, observers and executor groups of a task, taken from
 * per-service settings when a task is created or its status changes. Lookup methods take a service
 * id, plus status, company or category ids, and return ids, ExecutorGroup objects, tuples or
 * UsersMetadata. The Update methods act on a task or on its executor and participant collections.
 * They take NotificationEvent by ref, so any flags they set reach the caller's variable.
 */
using AlraNix.Domain.Models;
using AlraNix.Domain.Notifications;
using AlraNix.Domain.ViewModels;
using AlraNix.Security;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlraNix.Domain.Services
{
    public interface ITaskAutoAssignService
    {
        /// <summary>
        /// Covers executors and participants in one call, with a separate flag for each on the
        /// initial status.
        /// </summary>
        void UpdateTaskParticipantsOnChangeStatus(AlraNixDataContext dc, Task task, Status status, int serviceId, bool removeExecutorsOnInitialStatus,
            bool removeParticipantsOnInitialStatus, ref NotificationEvent notificationEvent);

        /// <summary>
        /// Returns plain user ids for one service and status.
        /// </summary>
        public int[] GetDefaultObserverIdsOnChangeStatus(int serviceId, int statusId, AlraNixDataContext dc);

        /// <summary>
        /// creatorCompanyId and categoryIds are optional and default to null.
        /// </summary>
        public int[] GetDefaultObserverIdsOnCreateTask(int serviceId, AlraNixDataContext dc, int? creatorCompanyId = null, int[] categoryIds = null);
        /// <summary>
        /// The variant ending in 2 returns UsersMetadata instead of ids, and can take an existing
        /// observers object to work from.
        /// </summary>
        public UsersMetadata GetDefaultObserverIdsOnCreateTask2(int serviceId, AlraNixDataContext dc, int? creatorCompanyId = null, int[] categoryIds = null, UsersMetadata observers = null);

        public int[] GetDefaultExecutorIdsOnChangeStatus(int serviceId, int statusId, AlraNixDataContext dc);

        /// <summary>
        /// Because isCompanyCreatorExecutorGroup is an out parameter, every implementation must
        /// assign it before returning, so callers always receive a value.
        /// </summary>
        public ExecutorGroup GetDefaultExecutorGroupOnCreateTask(int serviceId, AlraNixDataContext dc, int creatorCompanyId, out bool isCompanyCreatorExecutorGroup, int[] categoryIds = null);
        /// <summary>
        /// Returns the group paired with a nullable int in a Tuple, and keeps the same out flag.
        /// </summary>
        public Tuple<int?, ExecutorGroup> GetDefaultExecutorGroupOnCreateTask2(int serviceId, AlraNixDataContext dc, int creatorCompanyId, out bool isCompanyCreatorExecutorGroup, int[] categoryIds = null);
        /// <summary>
        /// Needs no creator company and no out flag; savedExecutorGroup is optional and defaults to
        /// null.
        /// </summary>
        public Tuple<int?, ExecutorGroup> GetDefaultExecutorGroupMetadata(int serviceId, AlraNixDataContext dc, int[] categoryIds = null, ExecutorGroup savedExecutorGroup = null);

        /// <summary>
        /// Both CategoryesMetadata methods can take an existing UsersMetadata, for observers here
        /// and for executors below.
        /// </summary>
        public UsersMetadata GetDefaultObserverCategoryesMetadata(int serviceId, AlraNixDataContext dc, UsersMetadata observers = null);

        public UsersMetadata GetDefaultExecutorCategoryesMetadata(int serviceId, AlraNixDataContext dc, UsersMetadata executors = null);

        /// <summary>
        /// Same name as the overload with the out flag, but without it, for callers that do not
        /// need the flag.
        /// </summary>
        public ExecutorGroup GetDefaultExecutorGroupOnCreateTask(int serviceId, AlraNixDataContext dc, int creatorCompanyId, int[] categoryIds = null);

        /// <summary>
        /// Returns an array, so a service can yield several groups.
        /// </summary>
        public ExecutorGroup[] GetDefaultExecutorGroupsOnCreateTask(int serviceId, AlraNixDataContext dc);

        /// <summary>
        /// categoryIds is optional here; the variant ending in 2 returns UsersMetadata and can take
        /// existing executors.
        /// </summary>
        public int[] GetDefaultExecutorIdsOnCreateTask(int serviceId, AlraNixDataContext dc, int[] categoryIds = null);
        public UsersMetadata GetDefaultExecutorIdsOnCreateTask2(int serviceId, AlraNixDataContext dc, int[] categoryIds = null, UsersMetadata executors = null);

        /// <summary>
        /// The only member here that takes the caller's identity.
        /// </summary>
        AutoAssignsUsersViewOnCategoryChange GetAutoAssignsUsersViewOnCategoryChange(int serviceId, int[] categoryIds, IAlraNixIdentity identity, AlraNixDataContext dc);

        /// <summary>
        /// Returns an IQueryable, so further filtering can be composed before the query runs.
        /// </summary>
        public IQueryable<ServiceExecutorRuleView> GetServiceExecutorRuleView(int serviceId, AlraNixDataContext dc);

        /// <summary>
        /// deleteExecutorsOnChangeStatus and removeExecutorsOnInitialStatus are separate flags.
        /// </summary>
        void UpdateExecutorGroupOnChangeStatus(AlraNixDataContext dc, Task task, Status status, int serviceId, bool deleteExecutorsOnChangeStatus, bool removeExecutorsOnInitialStatus,
            ref NotificationEvent notificationEvent);

        /// <summary>
        /// Works on the participant collection, not the task. creatorCompanyId is nullable but has
        /// no default, so every caller must pass it, even as null.
        /// </summary>
        void UpdateObserversOnChangeStatus(AlraNixDataContext dc, ICollection<TaskParticipant> taskParticipants, Status status, int serviceId,
            bool deleteObserversOnChangeStatus, bool removeParticipantsOnInitialStatus, ref NotificationEvent notificationEvent,int? creatorCompanyId);

        /// <summary>
        /// Works on the executor collection directly, with the same pair of removal flags as the
        /// group update.
        /// </summary>
        void UpdateExecutorsOnChangeStatus(AlraNixDataContext dc,
            ICollection<TaskExecutor> taskExecutors, Status status, int serviceId, bool deleteExecutorsOnChangeStatus, bool removeExecutorsOnInitialStatus,
            ref NotificationEvent notificationEvent);

        /// <summary>
        /// Takes creator, task, status and category ids plus a service-change removal flag, and
        /// returns an ExecutorGroupView.
        /// </summary>
        ExecutorGroupView GetExecutorGroupOnChangeCreator(AlraNixDataContext dc, int serviceId, int creatorId, int taskId, int statusId, int[] categoryids, bool removeExecutorsOnServiceChange);

        /// <summary>
        /// Only returns a group for a service and status; it takes no task and no
        /// NotificationEvent.
        /// </summary>
        ExecutorGroup GetExecutorGroupOnChangeStatus(int serviceId, int statusId, AlraNixDataContext dc);
    }
}

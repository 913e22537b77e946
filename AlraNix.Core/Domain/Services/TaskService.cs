/*
 * Builds the query of users who may approve a task at a given workflow status. It reads the status
 * matrix rows marked for concurrence and splits each row into a direct user id, a role id and a
 * functional role name. Service-user links for the task's service are matched by user id or role
 * id, and users from the functional roles are appended. Archived users are then dropped and
 * duplicates removed.
 */
#region

using System.Collections.Generic;
using System.Linq;
using AutoMapper;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;

#endregion

namespace AlraNix.Domain.Services
{
    /// <summary>
    /// Сервис заявок
    /// </summary>
    public partial class TaskService : ITaskService,
        ITaskCoordinationService,
        ITaskListService,
        ITaskViewService
    {
        #region find

        private readonly ISettingsService _settingsService;
        private readonly ITaskFileService _fileTaskService;
        private readonly ITaskCallEventService _taskCallEventService;
        private readonly ITaskAutoAssignService _taskAutoAssignService;
        private readonly IDetectDeviceOSService _detectDeviceOsService;
        private IMapper _mapper;

        /// <summary>
        /// Источники заявок  
        /// </summary>
        protected Dictionary<int, string> ServiceCodes;

        public IQueryable<User> GetPossibleCoordinators(AlraNixDataContext dc, Models.Task task, User user,
            int statusId, int workflowId)
        {
            var possibleCoordinatorsId = new List<int>();
            // поиск функциональных ролей в матрице
            var possibleCoordinatorsIdByRole = (from m in dc.WorkflowStatusMatrixes
                where m.WorkflowId == workflowId &&
                      m.FromStatusId == statusId &&
                      m.IsConcurrence == true
                select new
                {
                    m.UserId,
                    m.RoleId,
                    m.FunctionalRoleClassName
                }).ToList();

            IQueryable<User> usersInFunctionalRoles = null;

            // проверка пользователя на функциональые роли
            var creator = task.Creator;
            var functionalRoleList = possibleCoordinatorsIdByRole
                .Where(x => !string.IsNullOrWhiteSpace(x.FunctionalRoleClassName))
                .Select(x => x.FunctionalRoleClassName).ToArray();
            if (functionalRoleList.Any())
            {
                var functionalRoles = FunctionalRoleHelper.GetRolesByNames(functionalRoleList);
                if (functionalRoles != null)
                {
                    // Each functional role builds its own user query for this task and its
                    // creator, and Concat joins them; duplicates are removed only by the final
                    // Distinct.
                    usersInFunctionalRoles = functionalRoles.Select(r => r.UsersInRoleQuery(dc, task, creator))
                    .Aggregate((IQueryable<User> current, IQueryable<User> next) =>
                        current.Concat(next));
                }
            }


            // A matrix row may carry a user id, a role id or both, and each non-null part is
            // collected separately.
            var rolesCoordinatorsIdByRole = possibleCoordinatorsIdByRole.Where(x => x.RoleId.HasValue)
                .Select(x => x.RoleId.Value).ToArray();
            possibleCoordinatorsId.AddRange(possibleCoordinatorsIdByRole.Where(x => x.UserId.HasValue)
                .Select(x => x.UserId.Value)
                .ToArray());

            // Row user ids 5, 5 and 7 become 5 and 7, which shortens the Contains list.
            possibleCoordinatorsId = possibleCoordinatorsId.Distinct().ToList();

            // The link and its company must both be non-archived.
            IQueryable<User> result = dc.ServiceUserSimplyViews
                .Where(su => su.ServiceId == task.ServiceId
                             && !su.IsArchive
                             && !su.Company.IsArchive
                             && (possibleCoordinatorsId.Contains(su.UserId) ||
                                 rolesCoordinatorsIdByRole.Contains(su.RoleId))
                ).Select(su => su.User);

            result = usersInFunctionalRoles != null ? result.Concat(usersInFunctionalRoles) : result;
            // The archive filter runs after Concat, so it also covers users from functional roles.
            result = result
                .Where(c => !c.IsArchive);
            // Distinct collapses a user matched both by id and by role, or through several
            // functional roles.
            return result.Distinct();
        }
        #endregion
    }
}

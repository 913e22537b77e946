/*
 * Builds query filters over ServiceTaskType rows that keep non-archived task types a user may use,
 * in one service or across all services. A task type with no workflow roles is open to everyone;
 * otherwise the user must hold, in that row's service, the role of at least one of its workflow
 * roles, looked up through dc.ServiceUserSimplyViews. When tariffHasTypes is false, standard task
 * types with a non-empty ControllerName are also dropped.
 */
using AlraNix.Domain.Models;
using AlraNix.Specifications;
using System.Linq;

namespace AlraNix.Domain.Specifications
{
    public static class ServiceTaskTypeSpecifications
    {
        public static Specification<ServiceTaskType> ServiceTaskTypesByUser(AlraNixDataContext dc, int userId, int serviceId, bool tariffHasTypes = true)
        {
            // A row passes this branch only if its task type is not standard or has a null or
            // empty ControllerName, so a standard type with ControllerName "X" is excluded.
            if(!tariffHasTypes)
                return new Specification<ServiceTaskType>(stt => (stt.ServiceId == serviceId && !stt.TaskType.IsArchive)
                                                          && (!stt.TaskType.IsStandart
                                                          || stt.TaskType.ControllerName == null || stt.TaskType.ControllerName == "")
                                                          && (!stt.ServiceTaskTypeWorkflowRoles.Any() || stt.ServiceTaskTypeWorkflowRoles.Any(r => dc.ServiceUserSimplyViews.Any(x => x.UserId == userId && x.ServiceId == stt.ServiceId && x.RoleId == r.WorkflowRole.RoleId))));

            // Same role rule without the standard-type filter; the role lookup uses stt.ServiceId,
            // which here always equals serviceId.
            return new Specification<ServiceTaskType>(stt => stt.ServiceId == serviceId
                                                          && !stt.TaskType.IsArchive
                                                          && (!stt.ServiceTaskTypeWorkflowRoles.Any() || stt.ServiceTaskTypeWorkflowRoles.Any(r => dc.ServiceUserSimplyViews.Any(x => x.UserId == userId && x.ServiceId == stt.ServiceId && x.RoleId == r.WorkflowRole.RoleId))));
        }

        /// <summary>
        /// No service restriction: rows from any service can match, each checked against the user's
        /// roles in its own service.
        /// </summary>
        public static Specification<ServiceTaskType> ServiceTaskTypesByUser(AlraNixDataContext dc, int userId, bool tariffHasTypes = true)
        {
            if (!tariffHasTypes)
                return new Specification<ServiceTaskType>(stt => !stt.TaskType.IsArchive
                                        && (!stt.TaskType.IsStandart
                                                          || stt.TaskType.ControllerName == null || stt.TaskType.ControllerName == "")
                                                          && (!stt.ServiceTaskTypeWorkflowRoles.Any() || stt.ServiceTaskTypeWorkflowRoles.Any(r => dc.ServiceUserSimplyViews.Any(x => x.UserId == userId && x.ServiceId == stt.ServiceId && x.RoleId == r.WorkflowRole.RoleId))));

            // Default path, where only archive status and the role rule apply.
            return new Specification<ServiceTaskType>(stt=> 
                                          !stt.TaskType.IsArchive
                                          && (!stt.ServiceTaskTypeWorkflowRoles.Any() || stt.ServiceTaskTypeWorkflowRoles.Any(r => dc.ServiceUserSimplyViews.Any(x => x.UserId == userId && x.ServiceId == stt.ServiceId && x.RoleId == r.WorkflowRole.RoleId))));
        }
    }
}

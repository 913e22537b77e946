/*
 * Builds reusable filters over ServiceUserSimplyView rows. Each one is returned as a Specification
 * that wraps a lambda, so callers can combine it and let Entity Framework translate it to SQL. The
 * methods share no state and can be called in any order, and a predicate is only evaluated when
 * the query runs. Several filters repeat the same archive, deleted and task type checks, so
 * changing one rule usually means editing each copy the same way.
 */
using AlraNix.Domain.Models;

using AlraNix.Specifications;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Linq;

namespace AlraNix.Domain.Specifications
{
    public static class ServiceUserViewSpecifications
    {
        /// <summary>
        /// Актуальные сервисы и пользователи
        /// </summary>
        public static Specification<ServiceUserSimplyView> Actual()
        {
            // Uses the row's own flags: a row is dropped when the membership is archived or
            // deleted or its service is archived. User and company archive state is not checked
            // here.
            return new Specification<ServiceUserSimplyView>(su =>
                !su.IsArchive
                && !su.IsDeleted
                && !su.ServiceIsArchive);
        }

        public static Specification<ServiceUserSimplyView> Executors()
        {
            // Tests the permission by its numeric id, while Creators and ReceiveEscalationUsers
            // test by alias. A role with no permissions never matches.
            return new Specification<ServiceUserSimplyView>(su => su.Role.RolePermissions.Any(rp => rp.PermissionId == 401));
        }

        public static Specification<ServiceUserSimplyView> Creators()
        {
            return new Specification<ServiceUserSimplyView>(su => su.Role.RolePermissions.Any(rp => rp.Permission.Alias == "createtask"));
        }

        public static Specification<ServiceUserSimplyView> ReceiveEscalationUsers()
        {
            return new Specification<ServiceUserSimplyView>(su => su.Role.RolePermissions.Any(rp => rp.Permission.Alias == "receiveescalation"));
        }

        /// <summary>
        /// Актуальные пользователи 
        /// </summary>
        public static Specification<ServiceUserSimplyView> ActualServiceUsers(int serviceId)
        {
            // Unlike Actual, this checks the archive flags on the related user and company rather
            // than the row's own IsArchive and ServiceIsArchive, and it keeps only one service.
            return new Specification<ServiceUserSimplyView>(su =>
                su.ServiceId == serviceId &&
                !su.IsDeleted &&
                !su.User.IsArchive &&
                !su.User.Company.IsArchive
                );
        }

        public static Specification<ServiceUserSimplyView> ServiceUsersFromExecGroup(int executorgroupid)
        {
            // An id of 0 means no group filter, so the always-true predicate keeps every row.
            return executorgroupid != 0
                ? new Specification<ServiceUserSimplyView>(su => su.User.ExecutorGroupExecutors.Any(eg => eg.ExecutorGroupId == executorgroupid))
                : new Specification<ServiceUserSimplyView>(su => true);
        }


        public static Specification<ServiceUserSimplyView> SearchUsers(string search)
        {
            // A null or empty search keeps every row.
            if (string.IsNullOrEmpty(search))
            {
                return new Specification<ServiceUserSimplyView>(a => true);
            }

            // Each space becomes a wildcard, so "ab cd" becomes "%ab%cd%". ILike matches that
            // case-insensitively against names that contain both parts in that order, with
            // anything between them.
            var criteria = search.Replace(' ', '%');
            search = $"%{criteria}%";

            return new Specification<ServiceUserSimplyView>(u => EF.Functions.ILike(u.User.Name, search));
        }

        public static Specification<ServiceUserSimplyView> SearchUsersSimply(string search)
        {
            // Builds the same pattern and filter as SearchUsers.
            if (string.IsNullOrEmpty(search))
            {
                return new Specification<ServiceUserSimplyView>(a => true);
            }

            var criteria = search.Replace(' ', '%');
            search = $"%{criteria}%";

            return new Specification<ServiceUserSimplyView>(u => EF.Functions.ILike(u.User.Name, search));
        }

        public static Specification<ServiceUserSimplyView> ServiceOnCreateTask(int userId, List<int> createRoleIds)
        {
            // Unlike the overload below, the role is checked against the supplied role id list
            // instead of the createtask permission, and any service qualifies. The service must
            // have an empty Services collection and at least one non-archived task type. That task
            // type must either have no workflow roles or have one tied to the user's role.
            return new Specification<ServiceUserSimplyView>(su => su.UserId == userId
                && !su.IsArchive
                && !su.ServiceIsArchive
                && !su.IsDeleted
                && !su.Service.Services.Any()
                && createRoleIds.Contains(su.RoleId)
                && su.Service.ServiceTaskTypes.Any(stt =>
                    !stt.TaskType.IsArchive
                    && (
                        !stt.ServiceTaskTypeWorkflowRoles.Any()
                        || stt.ServiceTaskTypeWorkflowRoles.Any(r => r.WorkflowRole.RoleId == su.RoleId)
                        )));
        }

        /// <summary>
        /// Пользователи, которые имеют право создавать заявки на указанный сервис
        /// </summary>
        public static Specification<ServiceUserSimplyView> ServiceOnCreateTask(int userId, int serviceId, bool tariffHasTypes = true)
        {
            // When tariffHasTypes is false, only task types marked IsStandart with a null or empty
            // ControllerName count. For example, a non-archived type with ControllerName "X"
            // passes the first branch but not the second. The rest of the predicate is identical
            // in both branches.
            return tariffHasTypes
                ? new(su => su.UserId == userId
                    && !su.IsArchive 
                    && !su.ServiceIsArchive
                    && !su.IsDeleted
                    && su.ServiceId == serviceId
                    && !su.Service.Services.Any()
                    && su.Role.RolePermissions.Any(rp => rp.Permission.Alias == "createtask")
                    && su.Service.ServiceTaskTypes.Any(stt =>
                            !stt.TaskType.IsArchive
                            && (!stt.ServiceTaskTypeWorkflowRoles.Any() || stt.ServiceTaskTypeWorkflowRoles.Any(r => r.WorkflowRole.RoleId == su.RoleId))))
                : new Specification<ServiceUserSimplyView>(su => su.UserId == userId
                    && !su.IsArchive 
                    && !su.ServiceIsArchive
                    && !su.IsDeleted
                    && su.ServiceId == serviceId
                    && !su.Service.Services.Any()
                    && su.Role.RolePermissions.Any(rp => rp.Permission.Alias == "createtask")
                    && su.Service.ServiceTaskTypes.Any(stt =>
                            stt.TaskType.IsStandart
                            && (stt.TaskType.ControllerName == null || stt.TaskType.ControllerName == "")
                            && !stt.TaskType.IsArchive
                            && (!stt.ServiceTaskTypeWorkflowRoles.Any() || stt.ServiceTaskTypeWorkflowRoles.Any(r => r.WorkflowRole.RoleId == su.RoleId))));
        }

        /// <summary>
        /// Сервисы, в которые пользователь может перемещать заявку
        /// </summary>
        public static Specification<ServiceUserSimplyView> ServiceOnChangeTaskService(int userId, bool tariffHasTypes = true)
        {
            // Applies the same task type rules as ServiceOnCreateTask, but makes no permission or
            // role id check and excludes services flagged IsExternal.
            return tariffHasTypes
                ? new(su => su.UserId == userId
                    && !su.IsArchive && !su.Service.IsExternal
                    && !su.ServiceIsArchive
                    && !su.IsDeleted
                    && !su.Service.Services.Any()
                    && su.Service.ServiceTaskTypes.Any(stt =>
                            !stt.TaskType.IsArchive
                            && (!stt.ServiceTaskTypeWorkflowRoles.Any() || stt.ServiceTaskTypeWorkflowRoles.Any(r => r.WorkflowRole.RoleId == su.RoleId))))
                : new Specification<ServiceUserSimplyView>(su => su.UserId == userId
                    && !su.IsArchive && !su.Service.IsExternal
                    && !su.ServiceIsArchive
                    && !su.IsDeleted
                    && !su.Service.Services.Any()
                    && su.Service.ServiceTaskTypes.Any(stt =>
                            stt.TaskType.IsStandart
                            && (stt.TaskType.ControllerName == null || stt.TaskType.ControllerName == "")
                            && !stt.TaskType.IsArchive
                            && (!stt.ServiceTaskTypeWorkflowRoles.Any() || stt.ServiceTaskTypeWorkflowRoles.Any(r => r.WorkflowRole.RoleId == su.RoleId))));
        }
    }
}

/*
 * Lists the users who may coordinate a task in a given status of a workflow, paged and shaped by a
 * field list. GetAll checks the workflow and status, then builds an in-memory Task carrying only
 * service and creator. GetPossibleCoordinators turns the workflow matrix rows marked IsConcurrence
 * for that status into one user query from three sources: explicit users, roles and functional
 * roles. GetAll joins that query to companies and hands it to GetDynamicUserList. The paging
 * values are then read from the base class.
 */
using System.Linq;
using System.Collections.Generic;

using AlraNix.API.Domain.Models;
using AlraNix.API.Domain.Models.Views;
using AlraNix.Domain.Models;
using AlraNix.Security;
using AlraNix.Domain.Models.FunctonalRoles;
using AlraNix.Domain.Helpers;
using System;

namespace AlraNix.API.Domain.Services;

public class TaskCoordinatorService : UserBaseService, ITaskCoordinatorService
{
    /// <summary>
    /// Получение всех доступных пользователей из бизнес правил
    /// </summary>
    /// <param name="dc"></param>
    /// <param name="principal"></param>
    /// <param name="workflowid"></param>
    /// <param name="statusid"></param>
    /// <param name="serviceid"></param>
    /// <param name="creatorid"></param>
    /// <param name="fields"></param>
    /// <param name="search"></param>
    /// <param name="pagesize"></param>
    /// <param name="page"></param>
    /// <returns></returns>
    public UserListView GetAll(AlraNixDataContext dc, IAlraNixPrincipal principal, int workflowid, int statusid, int serviceid, int creatorid, string fields, string search, int pagesize, int page)
    {
        // A missing workflow or a status absent from it throws ArgumentException before any user
        // query is built.
        var wf = dc.Workflows.FirstOrDefault(w => w.Id == workflowid);
        if(wf is null)
        {
            throw new ArgumentException($"Бизнесс-процесс для таких параметров не найден");
        }
        if(!wf.WorkflowStatuses.Any(ws => ws.StatusId == statusid))
        {
            throw new ArgumentException($"Указанный статус не найден на бизнес-процессе");
        }
        // The as cast yields null for another identity type, so the later TimeZoneId read needs an
        // IAlraNixIdentity.
        var identity = principal.Identity as IAlraNixIdentity;
        // This Task only carries the service and creator into the role queries; Creator is null
        // when creatorid matches no user.
        var task = new Task
        {
            ServiceId = serviceid,
            CreatorId = creatorid,
            Creator = dc.Users.FirstOrDefault(u => u.Id == creatorid)
        };
        var users = GetPossibleCoordinators(dc, task, statusid, wf.Id);
        // The join keeps only users whose CompanyId matches a company row.
        users = users.Join(dc.Companies, u => u.CompanyId, c => c.Id, (u, c) => u);

        var userlist = GetDynamicUserList(users, pagesize, page, identity.TimeZoneId, fields, true);

        // Count, Page, PageCount, PageSize and CountOnPage are base-class members, read after
        // GetDynamicUserList.
        var paginator =
            new API.Domain.Models.Paginator
            {
                Count = Count,
                Page = Page,
                PageCount = PageCount,
                PageSize = PageSize,
                CountOnPage = CountOnPage
            };

        return new API.Domain.Models.Views.UserListView()
        {
            Paginator = paginator,
            Users = userlist
        };
    }

    /// <summary>
    /// Получить список доступных координаторов из бизнес правил
    /// </summary>
    /// <param name="dc"></param>
    /// <param name="task"></param>
    /// <param name="statusId"></param>
    /// <param name="workflowId"></param>
    /// <returns></returns>
    private IQueryable<User> GetPossibleCoordinators(AlraNixDataContext dc, Task task, int statusId, int workflowId)
    {
        List<int> possibleCoordinatorsId = new List<int>();
        // Only matrix rows for transitions out of this status with IsConcurrence set count; each
        // row may name a user, a role or a functional role class.
        var allappointedusers = dc.WorkflowStatusMatrixes
                .Where(m => m.WorkflowId == workflowId && m.FromStatusId == statusId && m.IsConcurrence)
                .Select(m => new
                {
                    UserId = m.UserId,
                    RoleId = m.RoleId,
                    FunctionalRoleClassName = m.FunctionalRoleClassName
                })
                .ToList();

        // With no rows, an always-empty query is returned so the caller can still join and page
        // it.
        if (allappointedusers.Count == 0)
        {
            return dc.Users.Where(u => false);
        }

        IQueryable<User> appointedUsers = null;
        var taskCreator = task.Creator;

        // Blank class names are skipped.
        var functionalRoleNames = allappointedusers
            .Where(x => !string.IsNullOrWhiteSpace(x.FunctionalRoleClassName))
            .Select(x => x.FunctionalRoleClassName)
            .ToArray()
            ;

        if (functionalRoleNames.Any()) //если есть роли
        {
            var functionalRoles = FunctionalRoleHelper.GetRolesByNames(functionalRoleNames);

            // If the helper returns null, functional roles add no users.
            if (functionalRoles != null)
            {
                // Each role's user query for this task and creator is concatenated into one query.
                appointedUsers = functionalRoles.Select(r => r.UsersInRoleQuery(dc, task, taskCreator)).Aggregate((current, next) => current.Concat(next));
            }
        }

        var roleIds = allappointedusers
            .Where(x => x.RoleId.HasValue)
            .Select(x => x.RoleId.Value)
            .ToArray()
            ;

        possibleCoordinatorsId.AddRange
        (
            allappointedusers
                .Where(x => x.UserId.HasValue)
                .Select(x => x.UserId.Value)
                .ToArray()
        );

        possibleCoordinatorsId = possibleCoordinatorsId.Distinct().ToList();

        // Service users count only on the task's service, with neither the user nor the company
        // archived, and when matched by an explicit user id or a role id.
        var users = dc.ServiceUserSimplyViews
            .Where
            (
                su =>
                    su.ServiceId == task.ServiceId
                    && !su.IsArchive
                    && !su.Company.IsArchive

                    //назначенные пользователи из справочника бизнес-процессов
                    && (
                        possibleCoordinatorsId.Contains(su.UserId) //на конкретном пользователе
                        || roleIds.Contains(su.RoleId) //по роли
                    )
            )
            .Select(su => su.User);

        // Functional-role users skip the service and company checks above; only the archive filter
        // that follows applies to both sources.
        users = appointedUsers != null ? users.Concat(appointedUsers) : users;
        users = users.Where(c => !c.IsArchive);

        // Distinct removes users reached by more than one route.
        return users.Distinct();
    }
}

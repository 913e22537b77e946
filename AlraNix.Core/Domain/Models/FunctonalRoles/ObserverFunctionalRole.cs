/*
 * Defines the observer functional role, whose members are the users listed in a task's participant
 * collection. UsersInRole gathers those ids. UsersInRoleQuery and IsUserInRole both reuse that
 * list, one as a user query and one as a single-id lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlraNix.Domain.Models.FunctonalRoles;

public class ObserverFunctionalRole : IFunctionalRole
{
    public string Name
    {
        get
        {
            return ResourceHelper.GeneralResource("FunctionalRole.Observer");
        }
    }

    public string RoleDescription
    {
        get
        {
            return ResourceHelper.GeneralResource("FunctionalRole.ObserverDescription");
        }
    }

    public List<int> UsersInRole(AlraNixDataContext dc, Task task, User creator)
    {
        return task.TaskParticipants.Select((TaskParticipant s) => s.UserId).ToList();
    }

    public IQueryable<User> UsersInRoleQuery(AlraNixDataContext dc, Task task, User creator)
    {
        List<int> ids = UsersInRole(dc, task, creator);
        // Archived users are excluded only here, so IsUserInRole still matches an archived
        // participant.
        return dc.Users.Where((User u) => ids.Contains(u.Id) && !u.IsArchive);
    }

    public bool IsUserInRole(AlraNixDataContext dc, int userId, Task task, User creator, bool checkInServiceUser = true)
    {
        // Works on the participant id list as is, so a task without participants never matches.
        return UsersInRole(dc, task, creator).Any((int s) => s == userId);
    }
}

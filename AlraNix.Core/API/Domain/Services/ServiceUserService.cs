/*
 * Links a set of users directly to one service, with one ServiceUser row for each distinct
 * requested user who exists and has no direct link to that service yet. All new rows are saved in
 * a single submit, and each row's role comes from the request or falls back to the user's own
 * role.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using AlraNix.Domain.Models;
using AlraNix.API.Domain.Models.Edits;
using AlraNix.API.Domain.Models.Views;
using AlraNix.Security;

namespace AlraNix.API.Domain.Services;

public class ServiceUserService : IServiceUserService
{
    public void AddUser(AlraNixDataContext dc, IAlraNixPrincipal principal, AddUserModel model)
    {
        // A zero service id is rejected before any query runs.
        if (model.ServiceId == 0)
            throw new Exception("Не задан сервис");

        var users = new List<ServiceUser>();
        // Duplicate user ids collapse to one link, and an empty request returns without touching
        // the database.
        var userIds = model.AddUsers.Select(u => u.UserId).Distinct().ToArray();

        if (userIds.Length == 0)
            return;

        // Ids not found in Users are dropped silently, and users already directly linked are
        // excluded, so repeating a call adds nothing; links with DirectLink false do not block.
        var existingUsers = dc.Users
            .Where(x =>
                userIds.Contains(x.Id) &&
                !x.ServiceUsers.Any(su =>
                    su.ServiceId == model.ServiceId
                    && su.DirectLink
                )
            )
            .Select(x =>
                new
                {
                    Id = x.Id,
                    RoleId = x.RoleId
                }
            )
            .ToArray();

        foreach (var user in existingUsers)
        {
            // The role comes from the first request entry with this id, so for entries (5, null)
            // then (5, 3), user 5 gets their own RoleId.
            users.Add(
                new()
                {
                    ServiceId = model.ServiceId,
                    UserId = user.Id,
                    DirectLink = true,
                    RoleId = model.AddUsers.First(u => u.UserId == user.Id).RoleId ?? user.RoleId
                }
            );
        }

        if (users.Count == 0)
            return;

        dc.ServiceUsers.AddRange(users);
        dc.SubmitChanges();
    }
}

/*
 * Reads one user as a view model and creates new users. Get lets callers read their own record, or
 * any record when they hold viewusers or editusers; other callers must pass the id of a task they
 * can view that lists the target user. Unless the caller holds showusersall or got in through the
 * task, the lookup is limited to users whose company path starts with the caller's company path.
 * Create checks which roles the caller may assign, builds a proxy user with phones, checks the
 * executor limit, saves, and returns Get for the new id.
 */
using AlraNix.API.Domain.Models.Edits;
using AlraNix.API.Domain.Models.Views;
using AlraNix.Common.Helpers;
using AlraNix.Domain;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;

namespace AlraNix.API.Domain.Services
{
  public partial class UserService : BaseService, IUserService
  {
    [Authorize(Roles = "viewusers,editusers,editmyaccount")]
    public UserView Get(AlraNixDataContext alraNixDataContext, IAlraNixPrincipal principal, int id, int? taskId = null)
    {
      var identity = principal.Identity as IAlraNixIdentity;
      bool isTaskViewer = false;

      // The check runs only when the identity is an IAlraNixIdentity reading someone else without
      // viewusers or editusers.
      if (identity != null
         && identity.Id != id
         && !principal.IsInRole(Role.Code.viewusers.ToString())
         && !principal.IsInRole(Role.Code.editusers.ToString()))
      {
        // A null taskId compares as false here, so a missing task id is denied access.
        if (taskId > 0)
        {
          var task = alraNixDataContext.Tasks.FirstOrDefault(s => s.Id == taskId);
          // All three must hold: the task exists, the caller can view it, and vw_TaskUsers links
          // the target user to it.
          isTaskViewer = task != null && task.CanView(alraNixDataContext, identity) && alraNixDataContext.vw_TaskUsers.Any(tu => tu.TaskId == task.Id && tu.UserId == id);

          if (!isTaskViewer)
          {
            throw new Exception("Access denied");
          }
        }
        else
        {
          throw new Exception("Access denied");
        }
      }

      // A task viewer also skips the company path filter below, so a shared task exposes users
      // from other company branches.
      bool showAllUsers = principal.IsInRole(Role.Code.showusersall.ToString()) || isTaskViewer;
      string path = "";

      if (!showAllUsers)
      {
        var company = alraNixDataContext.Companies.SingleOrDefault(c => c.Id == identity.CompanyId);

        if (company != null) path = company.Path;
      }

      var user = alraNixDataContext.Users
        .Join(
          alraNixDataContext.Companies,
          u => u.CompanyId,
          c => c.Id,
          (u, c) => new { u, c })
        .Where(x => x.u.Id == id && (showAllUsers || x.u.Company.Path.StartsWith(path)))
        .Select(x => x.u)
        .FirstOrDefault();

      if (user == null) return null;

      // Reloads the entity when its Company navigation is null, before Company.Name is read below.
      if (user.Company == null) alraNixDataContext.Entry(user).Reload();

      return new UserView
      {
        ADGuid = user.ADGuid,
        Comments = user.Comments,
        CompanyId = user.CompanyId,
        CompanyName = user.Company.Name,
        CurrentLanguage = user.CurrentLanguage,
        Email = user.Email,
        Id = id,
        IsArchive = user.IsArchive,
        Login = user.Login,
        MobilePhone = user.MobilePhone,
        Name = user.Name,
        Phone = user.Phone,
        Position = user.Position,
        RoleId = user.RoleId,
        TimeZone = user.GetTimeZone(alraNixDataContext)?.Id,
        Changed = FormatHelper.ConvertToTimeZone(user.Changed, identity.TimeZoneId),
        ManagerId = alraNixDataContext.uf_GetUserManagerId(user.Id),
        DetectManagerRule = user.DetectManagerRule,
        Phones = user.UserPhones.Select(x => new UserPhoneView()
        {
          Id = x.Id,
          Phone = x.Phone,
          IsMain = x.IsMain.GetValueOrDefault(),
          IsMobile = x.IsMobile.GetValueOrDefault()
        }).ToArray()
      };
    }

    //Create
    [Authorize(Roles="editusers")]
    public UserView Create(AlraNixDataContext alraNixDataContext, IAlraNixPrincipal principal, UserEdit userEdit)
    {
      if (!principal.IsInRole(Role.Code.editusers.ToString()))
        throw new Exception(ResourceHelper.GeneralResource("User.NotPermsissionException"));

      var principalIdentity = principal.Identity as IAlraNixIdentity;

      // Checking for the permission to create the user
      AlraNix.Domain.Models.User currentUser;
      currentUser = alraNixDataContext.Users.FirstOrDefault(s => s.Id == principalIdentity.Id);
      // When the caller's role parses to one or more ids, the new RoleId must be among them; a
      // null or empty list puts no limit on it.
      int[] rightForEdit = RequestHelper.GetIdsFromString(currentUser.Role.AvailableRolesForCreate);
      if (rightForEdit != null && rightForEdit.Any())
      {
        if (!rightForEdit.Contains(userEdit.RoleId))
          throw new Exception("it wasn't succeeded to create the user");
      }

      var user = alraNixDataContext.Users.CreateProxy();
      user.Comments = userEdit.Comments;
      user.CompanyId = userEdit.CompanyId;
      user.CurrentLanguage = userEdit.CurrentLanguage;
      user.Email = userEdit.Email;
      user.IsArchive = userEdit.IsArchive;
      user.Login = userEdit.Login;
      user.Name = userEdit.Name;      
      user.Password = RequestHelper.MD5Encode(userEdit.Password);
      user.Position = userEdit.Position;
      user.RoleId = userEdit.RoleId;
      user.TimeZone = userEdit.TimeZone;      
      user.ManagerId = userEdit.ManagerId;
      // For example, a null DetectManagerRule with ManagerId 7 gives ManuallySet, both null give
      // NotSet, and a positive DetectManagerRule is kept as given.
      user.DetectManagerRule = userEdit.DetectManagerRule > 0 ? userEdit.DetectManagerRule.Value : (userEdit.ManagerId > 0 ? (int)DetectUserManagerRule.ManuallySet : (int)DetectUserManagerRule.NotSet);

      // Replacing null with an empty array lets the loop below run without a null check.
      userEdit.Phones = userEdit.Phones ?? new object[] { };

      alraNixDataContext.Users.Add(user);

      // Each element is read dynamically, so each one needs a Phone member convertible to string;
      // these are added as neither main nor mobile.
      foreach (dynamic p in userEdit.Phones)
      {
        var phone = new UserPhone((string)p.Phone, false, false);
        user.UserPhones.Add(phone);
      }

      if (!string.IsNullOrEmpty(userEdit.Phone))
      {
        user.UserPhones.Add(new UserPhone(userEdit.Phone, true, false));
      }

      if (!string.IsNullOrEmpty(userEdit.MobilePhone))
      {
        user.UserPhones.Add(new UserPhone(userEdit.MobilePhone, false, true));
      }

      // The new user is checked against a blank User as its previous state, and any failure
      // becomes an ArgumentException with the localized limit message.
      try
      {
        SecurityHelper.IsExecutorsCountExceeded(alraNixDataContext, new User(), user);        
      }
      catch
      {
        throw new ArgumentException(ResourceHelper.GeneralResource("SystemInfo.ExceededLimitOfExecutorsApi"));
      }

      alraNixDataContext.SubmitChanges();

      // Get reapplies the caller's visibility rules, so it can return null when the new user's
      // company lies outside the caller's company path.
      if (user.Id > 0)
      {
        return Get(alraNixDataContext, principal, user.Id);
      }
      else
      {
        throw new Exception("it wasn't succeeded to create the user");
      }
    }
  }
}

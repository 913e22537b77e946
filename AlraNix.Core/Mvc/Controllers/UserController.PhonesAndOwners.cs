/*
 * Partial UserController actions that manage a user's phone numbers, the assets the user owns, the
 * user's asset links and the executor groups the user belongs to, plus small JSON lookups and the
 * user table's export and search hooks. The four phone actions each open their own data context,
 * load the target user, and run the same two-stage permission check before changing anything.
 * Failures are reported as an AJAXResult built from an exception. The owner and link actions
 * require the "editusers" role and render no response body. PrepareDataTable and Search override
 * TableController hooks used when the user list is built.
 */
using System;
using System.Linq;
using System.Data;
using System.Linq.Dynamic.Core;
using AlraNix.Common.ActionResult;
using AlraNix.Common.Exceptions;
using AlraNix.Common.Helpers;
using AlraNix.Domain;
using AlraNix.Domain.Enums;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Helpers;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.Controller;

namespace AlraNix.Mvc.Controllers;
public partial class UserController : TableController<AlraNixDataContext, User>
{
    /// <summary>
    /// Deletes one phone, given by the "phoneid" form value, from the user given by "userid"; a
    /// missing, unparsable or zero phone id is rejected before any database work.
    /// </summary>
    [AllowedRole("editusers", "editmyaccount", "editowncompanyusers")]
    public void DeletePhone()
    {
        if (!int.TryParse(RequestHelper.QueryForm(Request, "userid"), out var userid))
        {
            RenderJson(new AJAXResult(new Exception(ResourceHelper.GeneralResource("User.NotFoundById"))));
            return;
        }

        if (!int.TryParse(RequestHelper.QueryForm(Request, "phoneid"), out var phoneid) || phoneid == 0)
        {
            RenderJson(new AJAXResult(new Exception(ResourceHelper.GeneralResource("User.PhoneNotFound"))));
            return;
        }

        using var dc = new AlraNixDataContext();
        var user = dc.Users.First(u => u.Id == userid);
        var role = dc.Roles.First(x => x.Id == Identity.RoleId);

        var curCompanyFullName = dc.Companies.SingleOrDefault(c => c.Id == Identity.CompanyId).Path;
        var companyFullName = dc.Companies.SingleOrDefault(c => c.Id == user.CompanyId).Path;
        // Stage one throws 403 unless the caller holds "editusers" or "editowncompanyusers", or is
        // editing their own account while holding "editmyaccount".
        if (!Principal.IsInRole("editusers"))
            if (!Principal.IsInRole("editowncompanyusers"))
                if (userid != Identity.Id || !Principal.IsInRole("editmyaccount"))
                    throw new AlraNixWebException(403);

        // An empty AvailableRolesForCreate list means the caller's role may act on a user of any
        // role; otherwise the target's RoleId must be listed.
        var allowRolesId = RequestHelper.GetIdsFromString(role.AvailableRolesForCreate);
        var allowSetRole = allowRolesId.Length == 0 || allowRolesId.Contains(user.RoleId);

        // Stage two re-checks against the caller's Role record. It passes for "editusers", for
        // self-editing with "editmyaccount", or for "editowncompanyusers" when the target's
        // company Path starts with the caller's company Path and the role is allowed. If it fails,
        // an empty AJAXResult is rendered and nothing is changed.
        if (!role.HasPermissionCache("editusers") && (userid != Identity.Id || !role.HasPermission(dc, "editmyaccount")) && (!role.HasPermissionCache("editowncompanyusers") || !companyFullName.StartsWith(curCompanyFullName) || !allowSetRole))
        {
            RenderJson(new AJAXResult());
            return;
        }

        // The phone must belong to this user as well as match the id, so a phone id from another
        // user is not removed here; First throws when nothing matches.
        var userphone = dc.UserPhones.First(p => p.Id == phoneid && p.UserId == userid);
        dc.UserPhones.Remove(userphone);

        // Only a failure in SubmitChanges is turned into an error result; the earlier lookups are
        // outside this try.
        try
        {
            dc.SubmitChanges();
        }
        catch (Exception exception)
        {
            RenderJson(new AJAXResult(exception));
            return;
        }

        RenderJson(new AJAXResult());
    }

    /// <summary>
    /// Adds a phone to the user, or renames an existing one when "phoneid" is positive, after
    /// checking the number against the "phoneregexp" setting.
    /// </summary>
    [AllowedRole("editusers", "editmyaccount", "editowncompanyusers")]
    public void SavePhone()
    {
        if (!int.TryParse(RequestHelper.QueryForm(Request, "userid"), out var userid))
        {
            RenderJson(new AJAXResult(new Exception(ResourceHelper.GeneralResource("User.NotFoundById"))));
            return;
        }

        var phoneNumber = RequestHelper.QueryForm(Request, "phonenumber");

        var phone = "";

        using (var dc = new AlraNixDataContext())
        {
            // When the setting row is absent, an empty pattern is passed on to PhoneHelper.
            var exp = dc.Settings.FirstOrDefault(p => p.Key == "phoneregexp")?.Value ?? "";

            if (string.IsNullOrEmpty(phoneNumber) || !PhoneHelper.IsValidPhoneNumber(phoneNumber, exp))
            {
                RenderJson(new AJAXResult(new Exception(ResourceHelper.GeneralResource("User.MobilePhoneDescription"))));
                return;
            }

            var user = dc.Users.First(u => u.Id == userid);
            var role = dc.Roles.First(x => x.Id == Identity.RoleId);

            var curCompanyFullName = dc.Companies.SingleOrDefault(c => c.Id == Identity.CompanyId).Path;
            var companyFullName = dc.Companies.SingleOrDefault(c => c.Id == user.CompanyId).Path;
            if (!Principal.IsInRole("editusers"))
                if (!Principal.IsInRole("editowncompanyusers"))
                    if (userid != Identity.Id || !Principal.IsInRole("editmyaccount"))
                        throw new AlraNixWebException(403);

            var allowRolesId = RequestHelper.GetIdsFromString(role.AvailableRolesForCreate);
            var allowSetRole = allowRolesId.Length == 0 || allowRolesId.Contains(user.RoleId);

            if (!role.HasPermissionCache("editusers") && (userid != Identity.Id || !role.HasPermission(dc, "editmyaccount")) && (!role.HasPermissionCache("editowncompanyusers") || !companyFullName.StartsWith(curCompanyFullName) || !allowSetRole))
            {
                RenderJson(new AJAXResult());
                return;
            }

            UserPhone userPhone = null;

            // Read before any insert, so this reflects whether the user had phones before this
            // request; it decides below whether the saved phone becomes the main one.
            var containsPhones = dc.UserPhones.Any(p => p.UserId == user.Id);

            // A positive phoneid edits that phone in place; zero, negative or unparsable falls
            // through to creating a new record.
            if (int.TryParse(RequestHelper.QueryForm(Request, "phoneid"), out var phoneid) && phoneid > 0)
            {
                userPhone = dc.UserPhones.First(up => up.Id == phoneid && up.UserId == userid);
                userPhone.Phone = phoneNumber;
            }
            else
            {
                userPhone = new UserPhone
                {
                    Phone = phoneNumber,
                    UserId = userid
                };

                // The new phone is added only when the user has no phone with exactly the same
                // text; otherwise the object stays untracked and SubmitChanges saves nothing for
                // it.
                if (!dc.UserPhones.Any(s => s.Phone == phoneNumber && s.UserId == userid))
                {
                    dc.UserPhones.Add(userPhone);
                }
            }

            try
            {
                // Makes the user's first phone the main one, e.g. a user with no phones who saves
                // one gets it with IsMain set.
                if (!containsPhones)
                {
                    userPhone.IsMain = true;
                }

                dc.SubmitChanges();
                // Read after the save, so the response carries the user's Phone value as the data
                // context holds it after the changes.
                phone = user.Phone;
            }
            catch (Exception exception)
            {
                RenderJson(new AJAXResult(exception));
                return;
            }
        }

        RenderJson(new AJAXResult { Result = phone });
    }

    /// <summary>
    /// Marks one of the user's phones as main and clears the flag on the rest; a phone id that
    /// matches none of the user's phones leaves the result empty and changes nothing.
    /// </summary>
    [AllowedRole("editusers", "editmyaccount", "editowncompanyusers")]
    public void SetMainPhone()
    {
        var result = new AJAXResult();

        // An unparsable userid stays 0 and, unless a user has Id 0, ends in the not-found response
        // below.
        int.TryParse(RequestHelper.QueryForm(Request, "userid"), out var userid);

        using (var dc = new AlraNixDataContext())
        {
            var user = dc.Users.FirstOrDefault(u => u.Id == userid);
            if (user == null)
            {
                RenderJson(new AJAXResult(new Exception(ResourceHelper.GeneralResource("User.NotFoundById"))));
                return;
            }

            var role = dc.Roles.First(x => x.Id == Identity.RoleId);

            var curCompanyFullName = dc.Companies.SingleOrDefault(c => c.Id == Identity.CompanyId).Path;
            var companyFullName = dc.Companies.SingleOrDefault(c => c.Id == user.CompanyId).Path;
            if (!Principal.IsInRole("editusers"))
                if (!Principal.IsInRole("editowncompanyusers"))
                    if (userid != Identity.Id || !Principal.IsInRole("editmyaccount"))
                        throw new AlraNixWebException(403);

            var allowRolesId = RequestHelper.GetIdsFromString(role.AvailableRolesForCreate);
            var allowSetRole = allowRolesId.Length == 0 || allowRolesId.Contains(user.RoleId);

            if (!role.HasPermissionCache("editusers") && (userid != Identity.Id || !role.HasPermission(dc, "editmyaccount")) && (!role.HasPermissionCache("editowncompanyusers") || !companyFullName.StartsWith(curCompanyFullName) || !allowSetRole))
            {
                RenderJson(new AJAXResult());
                return;
            }

            int.TryParse(RequestHelper.QueryForm(Request, "phoneid"), out var phoneid);
            var userPhone = dc.UserPhones.FirstOrDefault(up => up.Id == phoneid && up.UserId == user.Id);

            if (userPhone != null)
            {
                try
                {
                    // Every phone of the user is cleared first, then the chosen one set, so after
                    // the single save exactly one of the user's phones is main.
                    foreach (var usp in user.UserPhones)
                    {
                        usp.IsMain = false;
                    }

                    userPhone.IsMain = true;
                    dc.SubmitChanges();
                    // On success the response returns the chosen phone's id and number so the
                    // caller can update its display.
                    result.Id = userPhone.Id.ToString();
                    result.Result = userPhone.Phone;
                }
                catch (Exception exception)
                {
                    result = new AJAXResult(exception);
                }
            }
        }

        RenderJson(result);
    }

    /// <summary>
    /// Same flow as SetMainPhone, but for the IsMobile flag: the chosen phone becomes the user's
    /// only mobile phone.
    /// </summary>
    [AllowedRole("editusers", "editmyaccount", "editowncompanyusers")]
    public void SetMobilePhone()
    {
        int.TryParse(RequestHelper.QueryForm(Request, "userid"), out var userid);
        var result = new AJAXResult();

        using (var dc = new AlraNixDataContext())
        {
            var user = dc.Users.FirstOrDefault(u => u.Id == userid);
            if (user == null)
            {
                RenderJson(new AJAXResult(new Exception(ResourceHelper.GeneralResource("User.NotFoundById"))));
                return;
            }

            var role = dc.Roles.First(x => x.Id == Identity.RoleId);

            var curCompanyFullName = dc.Companies.SingleOrDefault(c => c.Id == Identity.CompanyId).Path;
            var companyFullName = dc.Companies.SingleOrDefault(c => c.Id == user.CompanyId).Path;
            if (!Principal.IsInRole("editusers"))
                if (!Principal.IsInRole("editowncompanyusers"))
                    if (userid != Identity.Id || !Principal.IsInRole("editmyaccount"))
                        throw new AlraNixWebException(403);

            var allowRolesId = RequestHelper.GetIdsFromString(role.AvailableRolesForCreate);
            var allowSetRole = allowRolesId.Length == 0 || allowRolesId.Contains(user.RoleId);

            if (!role.HasPermissionCache("editusers") && (userid != Identity.Id || !role.HasPermission(dc, "editmyaccount")) && (!role.HasPermissionCache("editowncompanyusers") || !companyFullName.StartsWith(curCompanyFullName) || !allowSetRole))
            {
                RenderJson(new AJAXResult());
                return;
            }

            int.TryParse(RequestHelper.QueryForm(Request, "phoneid"), out var phoneid);
            var userPhone = dc.UserPhones.FirstOrDefault(up => up.Id == phoneid && up.UserId == user.Id);

            if (userPhone != null)
            {
                try
                {
                    foreach (var usp in user.UserPhones)
                    {
                        usp.IsMobile = false;
                    }

                    userPhone.IsMobile = true;
                    dc.SubmitChanges();
                    result.Id = userPhone.Id.ToString();
                    result.Result = userPhone.Phone;
                }
                catch (Exception exception)
                {
                    result = new AJAXResult(exception);
                }
            }
        }

        RenderJson(result);
    }

    /// <summary>
    /// Assigns each listed asset to the user as owner; ids with no asset are skipped, and each
    /// asset is saved on its own, so a failure partway leaves earlier assets already reassigned.
    /// </summary>
    [AllowedRole("editusers")]
    public void SetOwner()
    {
        if (!int.TryParse(RequestHelper.QueryForm(Request, "userid"), out var userid))
            return;

        // Reads the form key "assetids"; DeleteOwner and DeleteLinks read "assetids[]".
        var assetids = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "assetids"));

        if (assetids == null ||
            assetids.Count() == 0)
            return;

        using (var dc = new AlraNixDataContext())
        {
            foreach (var id in assetids)
            {
                var asset = dc.Assets.FirstOrDefault(x => x.Id == id);

                if (asset != null)
                {
                    asset.OwnerId = userid;
                    dc.SubmitChanges();
                }
            }
        }
    }


    /// <summary>
    /// Removes the owner from each listed asset, but only where that asset is currently owned by
    /// the given user; other assets in the list are left alone.
    /// </summary>
    [AllowedRole("editusers")]
    public void DeleteOwner()
    {
        if (!int.TryParse(RequestHelper.QueryForm(Request, "userid"), out var userid))
            return;

        var assetids = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "assetids[]"));

        if (assetids == null ||
            assetids.Count() == 0)
            return;

        using (var dc = new AlraNixDataContext())
        {
            foreach (var id in assetids)
            {
                var asset = dc.Assets.FirstOrDefault(x => x.Id == id && x.OwnerId == userid);

                if (asset != null)
                {
                    asset.OwnerId = null;
                    dc.SubmitChanges();
                }
            }
        }
    }


    /// <summary>
    /// Deletes asset links in one save; the posted ids are matched against the link Id, and only
    /// links whose SecondUserId is the given user are removed.
    /// </summary>
    [AllowedRole("editusers")]
    public void DeleteLinks()
    {
        if (!int.TryParse(RequestHelper.QueryForm(Request, "userid"), out var userid))
            return;

        var ids = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "assetids[]"));

        if (ids == null ||
            ids.Count() == 0)
            return;

        using (var dc = new AlraNixDataContext())
        {
            dc.AssetLinks.RemoveRange(
                dc.AssetLinks.Where(x => ids.Contains(x.Id) && x.SecondUserId == userid)
            );

            dc.SubmitChanges();
        }
    }

    /// <summary>
    /// Renders, without a layout, the executor groups in which the user is either an executor or an
    /// observer, sorted by name. The user id comes in as a parameter, not from the form.
    /// </summary>
    public void LoadExecutorGroups(string userid)
    {
        if (!int.TryParse(userid, out var userId))
            return;

        // A missing or unparsable "popup" value leaves the flag false; it is passed to the view
        // unchanged.
        bool.TryParse(RequestHelper.QueryForm(Request, "popup"), out var popup);

        using var dc = new AlraNixDataContext();
        var user = dc.Users.First(u => u.Id == Identity.Id);
        // The permission check uses the signed-in user's role, not the listed user's: either
        // "editusers" or "viewusers" is enough.
        if (!user.Role.HasPermissionCache("editusers") && !user.Role.HasPermissionCache("viewusers")) throw new AlraNixWebException(403);

        var usergroups = dc.ExecutorGroups
            .Where(eg => eg.ExecutorGroupExecutors.Any(ege => ege.UserId == userId) || eg.ExecutorGroupObservers.Any(ego => ego.UserId == userId))
            .OrderBy(eg => eg.Name)
            .ToList();

        TemplatePath = "~/views/user/executorgroups.haml";
        LayoutPath = "none";

        ViewData["usergroups"] = usergroups;
        ViewData["popup"] = popup;
        RenderView();
    }

    /// <summary>
    /// Returns the user's name as JSON; First throws when no user has the id, and an unparsable id
    /// renders nothing.
    /// </summary>
    public void GetUserNameById()
    {
        if (!int.TryParse(RequestHelper.QueryForm(Request, "userid"), out var userid))
            return;

        using var dc = new AlraNixDataContext();
        var name = dc.Users.First(u => u.Id == userid).Name;
        RenderJson(name);
    }

    public void GetCompanyIdByUserId()
    {
        if (!int.TryParse(RequestHelper.QueryForm(Request, "userid"), out var userid))
            return;

        using var dc = new AlraNixDataContext();
        var id = dc.Users.First(u => u.Id == userid).CompanyId;
        RenderJson(id);
    }

    /// <summary>
    /// Returns the user's mobile number when it is non-empty, else the Phone value, else an empty
    /// string.
    /// </summary>
    public void GetUserTelById()
    {
        if (!int.TryParse(RequestHelper.QueryForm(Request, "userid"), out var userid))
            return;

        using var dc = new AlraNixDataContext();
        var user = dc.Users.First(u => u.Id == userid);
        var result = "";
        if (user != null)
        {
            if (!string.IsNullOrEmpty(user.MobilePhone))
            {
                result = user.MobilePhone;
            }
            else if (!string.IsNullOrEmpty(user.Phone))
            {
                result = user.Phone;
            }
        }

        RenderJson(result);
    }

    /// <summary>
    /// Fills the "User.ContactMacros" resource template with the user's Phone as argument 0 and
    /// Email as argument 1.
    /// </summary>
    public void GetContactString()
    {
        if (!int.TryParse(RequestHelper.QueryForm(Request, "userid"), out var userid))
            return;

        using var dc = new AlraNixDataContext();
        var user = dc.Users.First(u => u.Id == userid);
        var contactMacros = string.Format(ResourceHelper.GeneralResource("User.ContactMacros"), user.Phone, user.Email);
        RenderJson(contactMacros);
    }

    /// <summary>
    /// After the base table is built, rewrites cells for Excel export and fills the custom user
    /// field columns. Both loops query the database once per row, and the field loop once per row
    /// per field.
    /// </summary>
    protected override void PrepareDataTable(AlraNixDataContext dc, ref DataTable dt)
    {
        base.PrepareDataTable(dc, ref dt);

        if (dt.Columns.Contains("Name"))
        {
            foreach (DataRow dr in dt.Rows)
            {
                var servicedeskPath = dc.Users.First(u => u.Id == Identity.Id).GetServiceDeskPath();
                // Only during Excel export and when the signed-in user has a service desk path
                // does each Name cell get a redirect address for the user's page put in front of
                // the name, separated by a space.
                if (ViewData.ContainsKey("excel") && !string.IsNullOrEmpty(servicedeskPath))
                {
                    // TrimEnd removes a trailing slash so the path and "redirect.htm" are joined
                    // by a single slash.
                    dr["Name"] = $"{servicedeskPath.TrimEnd('/')}/redirect.htm?page=user.ivp/view/{dr["Id"]} {dr["Name"]}";
                }
            }
        }

        var excel = ViewData.ContainsKey("excel");

        foreach (var uf in dc.UserFields)
        {
            // User fields appear as columns named "field" plus the field Id; fields whose column
            // is not in this table are skipped.
            if (!dt.Columns.Contains("field" + uf.Id)) continue;

            foreach (DataRow dr in dt.Rows)
            {
                var txt = dc.Users.Single(u => u.Id == Convert.ToInt32(dr["Id"])).GetAttribute(uf.Id);
                // Excel output gets the raw attribute text; screen output is first passed through
                // ReplaceBr.
                dr["field" + uf.Id] = excel ? txt : EntityFormAttributeGroupHelpers.ReplaceBr(txt);
            }
        }
    }

    /// <summary>
    /// Filters the user list by the "tb_search" state value when it is not empty; otherwise the
    /// query is returned unchanged.
    /// </summary>
    protected override IQueryable<User> Search(IQueryable<User> query, Microsoft.EntityFrameworkCore.DbContext dc)
    {
        if (!string.IsNullOrEmpty(State["tb_search"]))
        {
            // The predicate comes from LINQHelper.GenerateSearchString for User with the extra
            // path "Company.FullName", and the search text is lowercased and trimmed before being
            // passed in as its argument.
            query = query
                .Where(
                    LINQHelper.GenerateSearchString(typeof(User), new[] { "Company.FullName" }, null),
                    State["tb_search"].ToLower().Trim()
                );
        }

        return query;
    }
}

/*
 * Builds the user edit form by filling ViewData, after a user record is loaded, with what the view
 * needs: the acting user's role and field permissions, company, time zone, sync-profile and
 * password settings. The acting user is read by Identity.Id, and that user's role decides which
 * custom fields appear, which edit mode applies and whether the form is read-only. For an existing
 * user (Id > 0) it picks a permission level, may switch to the own-account template, or throws a
 * 403. For a new user (Id 0) it presets the company and the manager-detection rule. Roles returns
 * the role list as JSON.
 */
using AlraNix.Common;
using AlraNix.Common.Exceptions;
using AlraNix.Common.Helpers;
using AlraNix.Domain;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Security;
using AlraNix.Web.Infrastructure;
using AlraNix.Web.Infrastructure.Controller;
using LinqKit;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web;
using Settings = AlraNix.Common.Settings;

namespace AlraNix.Mvc.Controllers
{
    public partial class UserController : TableController<AlraNixDataContext, User>
    {
        /// <summary>
        /// Besides filling ViewData, this can change TemplatePath and set CompanyId or
        /// DetectManagerRule on the entity, and it throws AlraNixWebException(403) when the acting
        /// user has no usable right on an existing record.
        /// </summary>
        protected override void EntityLoaded(AlraNixDataContext dc, User entity)
        {
            // First throws if the acting user's row is missing; usr is reused below to preset the
            // company for client roles.
            var usr = dc.Users.First(x => x.Id == Identity.Id);
            var curentUserRole = usr.Role;
            var permissions = dc.UserFieldPermissions.Where(x => x.RoleId == curentUserRole.Id).ToList();

            // The fields are loaded and sorted before filtering because the filter uses the
            // in-memory permission list and HasPermission(dc, ...). Standard fields always pass. A
            // custom field passes if a permission row for the role allows viewing, where a null
            // AllowView counts as allowed, or if the role has adminpanel.
            var userFields = dc.UserFields.OrderBy(tf => tf.SortOrder).ToList().Where(fld =>
                (!fld.IsStandard && permissions.Any(x =>
                    x.UserFieldId == fld.Id &&
                    (!x.AllowView.HasValue || x.AllowView.Value)
                    )
                )
                || (!fld.IsStandard && curentUserRole.HasPermission(dc, "adminpanel"))
                || fld.IsStandard)
                .ToList();

            // A block counts only while BlockedTill is later than the local DateTime.Now; the
            // shown date is converted to the acting user's time zone.
            ViewData["isBlocked"] = entity.BlockedTill.HasValue && entity.BlockedTill.Value > DateTime.Now;
            ViewData["blockedTill"] = entity.BlockedTill.HasValue
                ? entity.BlockedTill.Value.ConvertToTimeZone(Identity.TimeZoneId).ToShortDateTimeString()
                : String.Empty;

            ViewData["userFields"] = userFields.ToEntityFormAttributeGroup();
            ViewData["allUserFields"] = userFields;
            // These defaults reach the view when the permission switch below is skipped, as for
            // new users; readonlyfield is overwritten further down in every case.
            ViewData["read"] = false;
            ViewData["readonlyfield"] = false;
            ViewData["maxpermission"] = false;
            ViewData["Readonlyform"] = false;
            ViewData["editpermission"] = "";

            // The role's AvailableRolesForCreate string is parsed into role ids; an empty result
            // means no role restriction, as avaibleForUser shows.
            var availableRoles = curentUserRole.AvailableRolesForCreate.GetIdsFromString();
            ViewData["availableRoles"] = availableRoles;

            ViewData["userDevices"] = dc.UserDevices.Where(x => x.UserId == entity.Id).ToList();

            ViewData["CurrentTimeZoneId"] = Identity.TimeZoneId;

            ViewData["phoneregexp"] = dc.Settings.FirstOrDefault(p => p.Key == "phoneregexp")?.Value ?? "";

            // Lists enabled bots that do not create from unregistered users and have a name,
            // joined with ", " as links. With no match the join gives "", and the description
            // stays empty instead of formatting the resource text.
            var botNames = string.Join(", ", dc.BotAccounts.Where(s =>
                                                               !s.Disabled &&
                                                               !s.CreateFromUnregUsers &&
                                                               s.BotName != null)
                                                             .ToList()
                                                             .Select(s => $"<a href=\"https://t.me/{s.BotName}\">{s.BotName}</a>"));
            ViewData["descriptionTelegramId"] = botNames != "" ? string.Format(ResourceHelper.GeneralResource("Bot.UserTelegramDescription"), botNames) : "";

            if (entity.Id != 0)
            {
                ViewData["includeApi"] = dc.SystemFields.Any(x => x.Key.ToLower() == "includeapi" && x.Value.ToLower() == "true");
                var serviceDeskPath = entity.GetServiceDeskPath();
                // The user's own service desk path wins over the systempath setting; the scheme
                // prefix and any trailing slash are stripped before display.
                var userSdPath = !string.IsNullOrEmpty(serviceDeskPath)
                    ? serviceDeskPath
                    : dc.Settings.FirstOrDefault(x => x.Key.ToLower() == "systempath")?.Value;
                ViewData["userSdPath"] = userSdPath?.Replace("http://", "").Replace("https://", "").TrimEnd('/');
            }

            if (!string.IsNullOrEmpty(Request.QueryForm("key")))
            {
                ViewData["pwhash"] = Request.QueryForm("key");
            }

            bool IsVisibleAdmin = true;
            // True when the acting role has no create restriction or the edited user's role is in
            // its list.
            bool avaibleForUser = availableRoles.Length == 0 || availableRoles.Contains(entity.RoleId);

            if (entity.Id > 0)
            {
                // Company Path is a '|' separated chain of ids, so a prefix match means the edited
                // user's company is the acting user's company or lies beneath it; for new users
                // IsVisibleAdmin stays true.
                string userPath = dc.Companies.SingleOrDefault(c => c.Id == Identity.CompanyId).Path;

                IsVisibleAdmin = dc.Companies.SingleOrDefault(c => c.Id == entity.CompanyId).Path.StartsWith(userPath);

                // Rights are tried in priority order: editusers, then editowncompanyusers inside
                // the acting user's subtree, then editmyaccount for one's own record, then
                // viewusers. The first two also need avaibleForUser. For example, an
                // editowncompanyusers holder who also has viewusers and opens a user of a sibling
                // company gets "viewusers".
                var curPermission = Principal.IsInRole("editusers") && avaibleForUser ? "editusers" :
                    Principal.IsInRole("editowncompanyusers") && IsVisibleAdmin && avaibleForUser ? "editowncompanyusers" :
                    Principal.IsInRole("editmyaccount") && Identity.Id == entity.Id ? "editmyaccount" :
                    Principal.IsInRole("viewusers") ? "viewusers" : "none";

                switch (curPermission)
                {
                    case "editusers":
                    case "editowncompanyusers":
                        ViewData["maxpermission"] = true;
                        ViewData["editpermission"] = curPermission;
                        break;

                    case "viewusers":
                        ViewData["maxpermission"] = true;
                        ViewData["readonlyfield"] = true;
                        break;

                    case "editmyaccount":
                        if (Identity.Id != entity.Id && !ViewData.ContainsKey("popup"))
                        {
                            throw new AlraNixWebException(403);
                        }

                        ViewData["maxpermission"] = true;
                        ViewData["editpermission"] = "editmyaccount";
                        // its own account's form posts to SaveOwnAccount, as Save takes only editusers and editowncompanyusers
                        TemplatePath = "~/views/user/ownaccount.haml";
                        break;

                    default:
                        // With no usable right the record is still shown for one's own account or
                        // inside a popup; otherwise the request ends with 403.
                        if (Identity.Id == entity.Id || ViewData.ContainsKey("popup"))
                        {
                            ViewData["maxpermission"] = curPermission != "none";
                            break;
                        }

                        throw new AlraNixWebException(403);
                }
            }

            RegisterScript("jquery.autocomplete.js", "table.js", "jquery.multipleselect.js",
                           "jquery-ui.min.js", "user/userasset.js", "assetlink/assetlink.js", "jquery.cluetip.min.js",
                           "jquery.liMenuVert.js", "jquery.elastic.js");
            RegisterStylesheet("cluetip/cluetip.css", "autocomplete/autocomplete.css", "limenuvert/menuvert.css");

            // For a new user a numeric companyid request value presets the company. Failing that,
            // a client-type role with editowncompanyusers gets its own company preset and shown.
            if (entity.Id == 0 && !string.IsNullOrEmpty(Request.QueryForm("companyid")) && int.TryParse(Request.QueryForm("companyid"), out var companyid))
            {
                entity.CompanyId = companyid;
            }
            else if (curentUserRole.TypeId == (int)Domain.Enums.RoleType.Client && entity.Id == 0 && curentUserRole.HasPermissionCache("editowncompanyusers") && IsVisibleAdmin)
            {
                entity.CompanyId = usr.CompanyId;
                ViewData["company"] = usr.Company;
            }

            // && binds tighter than ||, so the subtree check applies only to editowncompanyusers,
            // while the role restriction applies to both rights.
            var user = (curentUserRole.HasPermissionCache("editusers") || curentUserRole.HasPermissionCache("editowncompanyusers") && IsVisibleAdmin) && avaibleForUser;
            var userOnly = curentUserRole.HasPermission(dc, "editmyaccount") && entity.Id == Identity.Id;

            // An existing record is read-only unless the acting user may edit it or it is their
            // own account with editmyaccount; new records are never marked read-only here.
            if (entity.Id != 0 && !user && !userOnly)
            {
                ViewData["Readonlyform"] = true;
            }

            ViewData["clientCreateOwndUsers"] = (curentUserRole.TypeId == (int)Domain.Enums.RoleType.Client) && curentUserRole.HasPermissionCache("editowncompanyusers") && IsVisibleAdmin;
            // Replaces the readonlyfield value from the switch, so field locking on existing users
            // follows only the edit-rights flag.
            ViewData["readonlyfield"] = entity.Id != 0 && !user;

            // Roles
            ViewData["roles"] = dc.Roles.OrderBy(r => r.SortOrder).ToList();

            // Keeps only leaf services (no child services) that are not archived and to which the
            // edited user has a live, non-archived simple-view link, ordered by OrderNumber.
            ViewData["services"] = dc.Services.Where(s => !s.Services.Any() && !s.IsArchive && dc.ServiceUserSimplyViews.Any(
                suv => suv.ServiceId == s.Id && !suv.IsDeleted && !suv.IsArchive && suv.UserId == entity.Id)).OrderBy(s => s.OrderNumber).ToList();

            // "accountlink" marks users who open their own account without any user-management
            // right; an explicit from value overrides it.
            if (Identity.Id == entity.Id && !Principal.IsInRole("viewusers") && !Principal.IsInRole("editusers") && !Principal.IsInRole("editowncompanyusers"))
                ViewData["from"] = "accountlink";
            else
                ViewData["from"] = "";

            if (!String.IsNullOrEmpty(Request.QueryForm("from")))
                ViewData["from"] = Request.QueryForm("from");

            
            var timezones = new List<TimeZoneInfo>();
            // The stored zone id is mapped from Windows to IANA when a mapping exists, else kept
            // as stored. The system zone list is mapped the same way, so the selected id and the
            // options use matching names.
            if (!TimeZoneInfo.TryConvertWindowsIdToIanaId(entity.TimeZone, out var currenttimezone))
            {
                currenttimezone = entity.TimeZone;
            }
            foreach (var timeZoneInfo in TimeZoneInfo.GetSystemTimeZones())
            {
                if (TimeZoneInfo.TryConvertWindowsIdToIanaId(timeZoneInfo.Id, out var ianatimezone))
                {
                    timezones.Add(TimeZoneInfo.FindSystemTimeZoneById(ianatimezone));
                }
                else
                {
                    timezones.Add(timeZoneInfo);
                }
            }
            ViewData["timezones"] = timezones;

            // Языки
            ViewData["languages"] = typeof(LanguageEnum).GetEnumValues().Cast<LanguageEnum>().ToDictionary(x => x.ToString(), x => x.ToString());

            // Поля пользователя
            ViewData["UserFields"] = dc.UserFields.ToList();

            
            ViewData["timezoneid"] = currenttimezone;

            // Keys are the enum's integer values as invariant strings; labels come from resource
            // keys "User.DetectManagerRule" plus the enum member name.
            var detectManagerRules = typeof(DetectUserManagerRule).GetEnumValues().Cast<DetectUserManagerRule>()
                .ToDictionary(x => ((int)x).ToString(CultureInfo.InvariantCulture), x => ResourceHelper.GeneralResource(string.Format("User.DetectManagerRule{0}", x)));
            ViewData["detectManagerRules"] = detectManagerRules;

            ViewData["hasSchedule"] = entity.UserSchedules.Any();

            if (entity.Id > 0)
            {
                // Empty segments are dropped, so a Path of "|1|5|" gives [1, 5]. The first enabled
                // profile for any of those companies that reaches at least the photo sync step and
                // has a role and schedule decides whether fields are locked: syncfield is set when
                // it blocks manual input or the user has an ADGuid.
                var pathIds = entity.Company.Path.Split('|').Where(x => !string.IsNullOrEmpty(x)).Select(x => Convert.ToInt32(x)).ToArray();
                var syncProfile = dc.ADSyncProfiles.FirstOrDefault(p => p.Enabled && p.Step >= (int) ADSyncProfile.ADSyncSteps.SyncUsersPhoto &&
                                                                    p.UserRoleId.HasValue && p.ScheduleTime.HasValue && p.CompanyId != null && 
                                                                    pathIds.Contains((int)p.CompanyId));
                ViewData["syncfield"] = syncProfile != null && (syncProfile.BlockedManualInputUsers == true || entity.ADGuid != null);
                ViewData["unblockDepartment"] = syncProfile is { DepartmentsSyncDisabled: true } && entity.ADGuid != null;
                if (syncProfile != null)
                {
                    ViewData["profile"] = syncProfile;
                }
            }

            ViewData["isExternal"] = Settings.GetFromDatabase("SupportForExternalClients").ToUpperInvariant() == "TRUE";

            // This reduces to executor roles or the user's own record.
            ViewData["showTaskAndAssets"] = curentUserRole.IsExecutor || (!curentUserRole.IsExecutor && Identity.Id == entity.Id);

            // Built from the session id and the connection string, so the value differs between
            // sessions.
            ViewData["AntiForgeryToken"] = RequestHelper.MD5Encode(Session.Id + AlraNixDataContext.ConnectionString);
            ViewData["strongPassword"] = Settings.GetFromDatabase("UseStrongPasswords").ToUpperInvariant() == "TRUE";

            if (entity.Id == 0)
            {
                // A missing or non-numeric setting leaves 0, since TryParse writes 0 when it
                // fails.
                int.TryParse(Settings.GetFromDatabase("DefaultDetectManagerRule"), out var detectManagerRule);
                entity.DetectManagerRule = detectManagerRule;
            }
            else
            {
                var ds = dc.Services.FirstOrDefault(s => s.Id == (entity.DefaultServiceId ?? 0));
                ViewData["defaultService"] = ds;

                var company = dc.Companies.FirstOrDefault(c => c.Id == entity.CompanyId);
                ViewData["company"] = company;

                int passMinLength;
                int.TryParse(Settings.GetFromDatabase("passminlength"), out passMinLength);
                // Values outside 3 to 24, including the 0 from an unparsable setting, fall back to
                // 8; for example 2 becomes 8 and 12 stays 12.
                if (passMinLength == 0 || passMinLength < 3 || passMinLength > 24)
                {
                    passMinLength = 8;
                }

                ViewData["passMinLength"] = passMinLength;
                ExportTemplate.GetListTemplates(ViewData, Name, entity.Id);
            }
        }

        /// <summary>
        /// Returns every role ordered by SortOrder as JSON from a context of its own, which is
        /// disposed when the method returns.
        /// </summary>
        public void Roles()
        {
            using var dc = new AlraNixDataContext();
            var roles = dc.Roles.OrderBy(r => r.SortOrder).ToArray();

            RenderJson(roles);
        }
    }
}

/*
 * Handles saving, viewing and creating user records, plus their links to services, for a
 * controller built on a generic table controller. BeforeEntityInitialized runs first and stores
 * the posted AdGuid and the login as loaded. BeforeSubmit later reads both. It checks the form
 * token and the editor's rights, and applies the password, login, photo and form values. Access
 * checks compare company Path values by prefix, so an editor reaches users whose company path
 * starts with the editor's own. Services renders a user's service links, and DeleteServices
 * removes links and then renders the same list again.
 */
using System;
using System.Collections.Generic;
using SqlException = System.Data.Common.DbException;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using AlraNix.Common;
using AlraNix.Common.Enums;
using AlraNix.Common.Exceptions;
using AlraNix.Common.Helpers;
using AlraNix.Domain;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.Controller;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Settings = AlraNix.Common.Settings;

namespace AlraNix.Mvc.Controllers
{
    /// <summary>
    ///     Операции с пользователями
    /// </summary>
    public partial class UserController : TableController<AlraNixDataContext, User>
    {

        /// <summary>
        /// Stores entity.Login as bdLogin at this stage, before the entity gets form values.
        /// BeforeSubmit compares the submitted login with it, so the uniqueness query is skipped
        /// when the login is unchanged.
        /// </summary>
        protected override void BeforeEntityInitialized(AlraNixDataContext dc, User entity)
        {
            formAdGuid = RequestHelper.QueryForm(Request, "AdGuid");
            bdLogin = entity.Login;
            base.BeforeEntityInitialized(dc, entity);
        }

        /// <summary>
        /// Сохранить данные сущности пользователя;
        /// </summary>
        /// <param name="dc">Контекст базы данных.</param>
        /// <param name="user">Пользователь.</param>
        /// <exception cref="System.Exception">
        /// Нет прав на редактирование компании пользователя..
        /// or
        /// Добавление пользователя с такой ролью запрещено.
        /// </exception>
        protected override void BeforeSubmit(AlraNixDataContext dc, User user)
        {
            // The posted token must equal the MD5 encoding of the session id joined to the
            // connection string. A missing or different token aborts before the entity is touched.
            if (RequestHelper.QueryForm(Request, "AntiForgeryToken") !=
                RequestHelper.MD5Encode(Session.Id + AlraNixDataContext.ConnectionString))
            {
                throw new Exception("Wrong antiforgery token");
            }
            // Only a non-empty AdGuid field replaces ADGuid; an absent or empty field keeps the
            // stored value.
            if (formAdGuid != null && !string.IsNullOrEmpty(formAdGuid))
            {
                Guid AdGuid = new Guid();
                // A value that is not a GUID, such as "abc", raises ArgumentException; a
                // well-formed GUID is assigned.
                if (!Guid.TryParse(formAdGuid.ToString(), out AdGuid))
                {
                    throw new ArgumentException(ResourceHelper.GeneralResource("User.InvalidADGuid"));
                }
                user.ADGuid = AdGuid;
            }
            bool isBelongAtSubCompany = false;
            // The editor's role is read from the editor's own user row; Single throws if that row
            // is not found.
            Role role = dc.Users.Single(x => x.Id == Identity.Id).Role;
            // With editowncompanyusers, the target company must exist and the target role must be
            // of Client type. isBelongAtSubCompany becomes true when the target company's Path
            // starts with the editor's company Path: with editor path "P", a target "P7" passes
            // and "Q7" does not.
            if (role.HasPermissionCache("editowncompanyusers"))
            {
                if (!dc.Companies.Select(c => c.Id).Contains(user.CompanyId))
                {
                    throw new Exception(ResourceHelper.GeneralResource("User.WrongCompany"));
                }
                if (!dc.Roles.Where(r => r.TypeId == (int)Domain.Enums.RoleType.Client).Select(r => r.Id).Contains(user.RoleId))
                {
                    throw new Exception(ResourceHelper.GeneralResource("User.WrongRole"));
                }
                string path = dc.Companies.SingleOrDefault(c => c.Id == Identity.CompanyId).Path;
                isBelongAtSubCompany = dc.Companies.SingleOrDefault(c => c.Id == user.CompanyId).Path
                    .StartsWith(path);
            }

            // A non-empty password is checked for strength only when UseStrongPasswords reads TRUE
            // in any case, then stored MD5-encoded. An empty field restores the value the context
            // tracked as original, so a blank form field never erases the password.
            string pass = RequestHelper.QueryForm(Request, "password");
            if (!string.IsNullOrEmpty(pass))
            {
                if (Settings.GetFromDatabase("UseStrongPasswords").ToUpperInvariant() == "TRUE" &&
                    !PasswordHelper.ValidatePasswordStrength(pass))
                {
                    throw new Exception(ResourceHelper.GeneralResource("User.PasswordTooWeak"));
                }
                user.Password = RequestHelper.MD5Encode(pass);
            }
            else
            {
                // пустое поле пароля сохраняет прежний пароль
                user.Password = dc.Entry(user).Property(u => u.Password).OriginalValue;
            }

            // The role's AvailableRolesForCreate is parsed into ids; an empty list means any role
            // may be assigned.
            int[] availableRolesForCreateIds = RequestHelper.GetIdsFromString(role.AvailableRolesForCreate);

            // Requires editusers or a target inside the editor's company subtree, and the assigned
            // role must be allowed. For example, allowed ids [3,5] with RoleId 4 give 403, while
            // an empty list with editusers passes.
            if (!((role.HasPermissionCache("editusers") | isBelongAtSubCompany) &&
                  (availableRolesForCreateIds.Length == 0 ||
                   availableRolesForCreateIds.Contains(user.RoleId))))
            {
                throw new AlraNixWebException((int)System.Net.HttpStatusCode.Forbidden);
            }

            // Loads the full Role so its TypeId can drive the external-client rules below.
            user.Role = dc.Roles.Single(r => r.Id == user.RoleId);

            bool nologin = false;
            // Client users under SupportForExternalClients may lack a login. Null login, password
            // and email become empty strings, and nologin skips the uniqueness check.
            if (user.Role.TypeId == (int)Domain.Enums.RoleType.Client &&
                Settings.GetFromDatabase("SupportForExternalClients").ToUpperInvariant() == "TRUE")
            {
                if (string.IsNullOrEmpty(user.Login))
                {
                    nologin = true;
                    user.Login = string.Empty;
                }
                if (user.Password == null)
                {
                    user.Password = string.Empty;
                }
                if (user.Email == null)
                {
                    user.Email = string.Empty;
                }
            }

            // Login uniqueness is enforced only when UniqueLogin is TRUE and the login differs
            // from bdLogin.
            bool uniqueLogin = Settings.GetFromDatabase("UniqueLogin").ToUpperInvariant() == "TRUE";
            if (!nologin && uniqueLogin && bdLogin != user.Login)
            {
                // For a new user (Id 0), any row with the same login conflicts; for an existing
                // user, the user's own row is excluded.
                if (dc.Users.Any(x => x.Login == user.Login && (x.Id != user.Id || user.Id == 0)))
                {
                    throw new Exception(ResourceHelper.GeneralResource("User.UniqueLogin"));
                }
            }

            // Удаление фотографии пользователя
            var delPhoto = RequestHelper.QueryFormIgnoreCase(Request, "delphoto");
            // A case-insensitive "true" clears the photo and its content type. An upload handled
            // below runs afterwards and can still set a new photo in the same request.
            if (delPhoto?.ToLower() == "true")
            {
                user.Photo = null;
                user.PhotoContentType = null;
            }

            // The trigger matches any file whose name contains "photo", but the lookup takes the
            // file named exactly "photo", so a null result is possible and is handled by the next
            // check.
            if (Request.Form.Files.Any(s => s.Name.Contains("photo")))
            {
                var file = Request.Form.Files["photo"];
                string[] allowedExtensions = { "jpg", "jpeg", "gif", "png", "bmp", "ico" };

                if (file != null && file.Length > 0)
                {
                    //WE READ THE POST FILE HTML CONTROL HERE
                    string filename = Path.GetExtension(file.FileName);

                    // The file name's extension must be in allowedExtensions; otherwise the
                    // message lists them, joined by commas.
                    if (!file.FileName.CheckExtentionValid(allowedExtensions))
                    {
                        throw new Exception(string.Format(ResourceHelper.GeneralResource("Common.WrongFileExtention"),
                            string.Join(", ", allowedExtensions)));
                    }

                    Stream stream = file.OpenReadStream();

                    // Автоподстройка ротации изображения, не применяется к *.gif *.ico *.png
                    if (file.FileName.GetImageFormat() == ImageFormat.Jpeg) stream = ImageHelper.ResetImageOrientation(stream);

                    // Scales to 140 by 140. The result is saved in the format derived from the
                    // file name, and the stored bytes come from the memory stream.
                    var resizeImage = stream.ScaleImage(140, 140);

                    using (var targetStream = new MemoryStream())
                    {
                        resizeImage.Save(targetStream, file.FileName.GetImageFormat());
                        user.Photo = targetStream.ToArray();
                    }

                    user.PhotoContentType = file.ContentType;
                }
            }

            // user.Submit binds the remaining form values using the editor's time zone. The audit
            // fields and tag stripping come after it so that form values cannot override them.
            if (Request != null)
            {
                user.Submit(Request, Identity.TimeZoneId, dc);
            }
            user.Changed = DateTime.Now;
            user.EditorId = Identity.Id;
            user.Login = FormatHelper.RemoveTags(user.Login);
            user.Name = FormatHelper.RemoveTags(user.Name);
        }

        //проверка уникальности логина
        public void IsUniqueLogin()
        {
            // A missing or non-numeric userid becomes 0 and is treated as a new user, so any
            // existing row with that login is a conflict.
            int.TryParse(RequestHelper.QueryForm(Request, "userid"), out var userid);
            string userlogin = RequestHelper.QueryForm(Request, "userlogin");
            using (var dc = new AlraNixDataContext())
            {
                if (Settings.GetFromDatabase("UniqueLogin").ToUpperInvariant() == "TRUE")
                {
                    // Applies the same rule as BeforeSubmit. It renders an AJAX error result on
                    // conflict, or an empty success result otherwise.
                    if (dc.Users.Any(x => x.Login == userlogin && (x.Id != userid || userid == 0)))
                    {
                        RenderJson(new Common.ActionResult.AJAXResult(new Exception(ResourceHelper.GeneralResource("User.UniqueLogin"))));
                        return;
                    }
                }
                RenderJson(new Common.ActionResult.AJAXResult());
            }
        }

        /// <summary>
        /// Rebuilds the whole UserData XML as data/field elements, one for each UserField, keyed by
        /// id and filled from form key "field" plus id. Fields missing from the form become empty
        /// text, so earlier values are overwritten.
        /// </summary>
        protected void SaveAttributes(AlraNixDataContext dc, User user)
        {
            if (user.UserData == null)
            {
                user.UserData = new UserData();
            }

            // ToList loads every field first, so the selector that reads Request runs in memory
            // and is not translated to SQL. Dates are converted from the editor's time zone to the
            // server's local zone, numbers to invariant form, and other values are kept as posted.
            var dataXml = new XElement("data",
                dc.UserFields.ToList().Select(
                    f => new XElement("field",
                        new XAttribute("id", f.Id),
                            new XText(
                        f.FieldType == FieldType.Date && RequestHelper.QueryForm(Request, "field" + f.Id) != null
                            ? FormatHelper.ToServerTimeZone(RequestHelper.QueryForm(Request, "field" + f.Id),
                                Identity.TimeZoneId, TimeZoneInfo.Local.Id)
                            : f.FieldType == FieldType.Numeric &&
                              RequestHelper.QueryForm(Request, "field" + f.Id) != null
                                ? FormatHelper.ToInvariantNumber(RequestHelper.QueryForm(Request, "field" + f.Id))
                                : RequestHelper.QueryForm(Request, "field" + f.Id) ?? ""))));
            user.UserData.Data = dataXml;
        }

        /// <summary>
        ///     Список сервисов для пользователя
        /// </summary>
        /// <param name="userid">ID пользователя</param>
        [AllowedRole("editusers", "editmyaccount", "editowncompanyusers")]
        public void Services(string userid)
        {
            // Delegates with an empty failure message, so no failedoperationsmessage is set.
            Services(userid, "");
        }

        [AllowedRole("editusers", "editmyaccount", "editowncompanyusers")]
        public void Services(string userid, string failedOperationsMessage = "")
        {
            // Setting no layout renders the template alone.
            LayoutPath = "none";
            TemplatePath = "~/views/user/services.haml";
            using (var dc = new AlraNixDataContext())
            {
                // int.Parse throws on a non-numeric userid before any query runs.
                int idUser = int.Parse(userid);
                // The query stays deferred and runs ordered by the service's OrderNumber when
                // ToList is called below.
                IQueryable<ServiceUserDetails> users = dc.ServiceUserSimplyViews
                    .Where(x => x.UserId == idUser)
                    .OrderBy(su => su.Service.OrderNumber)
                    .Select(su => new ServiceUserDetails()
                    {
                        Id = su.Id,
                        UserId = su.UserId,
                        RoleId = su.RoleId,
                        ServiceId = su.ServiceId,
                        ServiceIsArchive = su.Service.IsArchive,
                        IsArchive = su.IsArchive,
                        UserName = su.User.Name,
                        UserLogin = su.User.Login,
                        CompanyName = su.Company.Name,
                        RoleName = su.Role.Name,
                        ServiceName = su.Service.Name,
                        ServiceFullName = su.Service.BreadCrumbs,
                        IsExecutor = su.Role.TypeId == (int)Domain.Enums.RoleType.Executor
                    });
                ViewData["serviceusers"] = users.ToList();
                if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "popup")))
                {
                    ViewData["popup"] = true;
                }

                Role role = dc.Users.First(x => x.Id == Identity.Id).Role;
                int[] availableRolesForCreateIdsUser = RequestHelper.GetIdsFromString(role.AvailableRolesForCreate);
                User userToHaveService = dc.Users.First(x => x.Id == idUser);
                // The list is editable only with editusers and when the target user's role is in
                // the allowed-create list, or that list is empty; editowncompanyusers alone yields
                // a read-only list.
                bool showUserDisabled = role.HasPermissionCache("editusers") &&
                                        (availableRolesForCreateIdsUser.Length == 0 ||
                                         availableRolesForCreateIdsUser.Contains(userToHaveService.RoleId));

                ViewData["readonly"] = !showUserDisabled;

                if (failedOperationsMessage.Length > 0)
                    ViewData["failedoperationsmessage"] = failedOperationsMessage;

                RenderView();
            }
        }

        /// <summary>
        ///     Удаление связки пользователь-сервис исполнителей
        /// </summary>
        [AllowedRole("editusers")]
        public void DeleteServices()
        {
            // Errors are collected into ViewData.Exceptions rather than thrown, and the service
            // list is rendered again in every case.
            try
            {
                if (string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "serviceid")))
                {
                    throw new ArgumentException(ResourceHelper.GeneralResource("Service.IdentifierIsNotPassed"));
                }
                var idsString = RequestHelper.QueryForm(Request, "serviceid");
                // Ids are parsed from serviceid; a value that yields no ids is rejected before any
                // database work.
                var ids = RequestHelper.GetIdsFromString(idsString);
                if (ids.Length == 0)
                {
                    throw new ArgumentException(ResourceHelper.GeneralResource("Service.IncorrectUserIdentifierList"));
                }
                using (var dc = new AlraNixDataContext())
                {
                    // These are ServiceUser link ids, not service ids. Ids that match no row are
                    // ignored.
                    dc.ServiceUsers.RemoveRange(dc.ServiceUsers.Where(su => ids.Contains(su.Id)));
                    dc.SubmitChanges();
                }
            }
            catch (SqlException ex)
            {
                // DbException and DbUpdateException are both passed through SqlExceptionHelper
                // before the general catch, which stores other exceptions unchanged.
                var msg = SqlExceptionHelper.WrapException(ex);
                ViewData.Exceptions.Add(msg);
            }
            catch (DbUpdateException ex)
            {
                var msg = SqlExceptionHelper.WrapException(ex);
                ViewData.Exceptions.Add(msg);
            }
            catch (Exception ex)
            {
                ViewData.Exceptions.Add(ex);
            }
            // Renders the list for the userid posted in the form.
            Services(RequestHelper.QueryForm(Request, "userid"));
        }

        public void ViewHash(string hashcode)
        {
            // The hash code is RSA-decoded back to the user id string made by EncodeRsa.
            // Convert.ToInt32 throws if the decoded text is not numeric.
            string bdhashrsa = FormatHelper.DecodeRsa(hashcode);
            int userId = Convert.ToInt32(bdhashrsa);
            // Viewers may see their own record, or any record when they hold one of four roles;
            // the company check below narrows this further.
            if (Identity.Id != userId && !Principal.IsInRole("viewusers") && !Principal.IsInRole("editusers") && !Principal.IsInRole("showusersall") && !Principal.IsInRole("editowncompanyusers"))
                throw new AlraNixWebException(403);
            RegisterStylesheet("user/user.css");
            RegisterScript("jquery.devbridgeAutocomplete.js");
            RegisterStylesheet("devbridgeAutocomplete.css");
            LayoutPath = "~/views/layouts/popup.haml";
            TemplatePath = "~/views/user/formreadonly.haml";
            ViewData["popup"] = true;
            ViewData["read"] = true;

            using (var dc = new AlraNixDataContext())
            {
                User user = dc.Users.First(x => x.Id == userId);
                Role myrole = dc.Users.First(x => x.Id == Identity.Id).Role;
                List<UserFieldPermission> permissions =
                    dc.UserFieldPermissions.Where(x => x.RoleId == user.RoleId).ToList();

                // Without showusersall, the target user's company Path must start with the
                // viewer's company Path.
                if (!Principal.IsInRole("showusersall"))
                {
                    string path = dc.Users.Single(u => u.Id == Identity.Id).Company.Path;
                    if (!user.Company.Path.StartsWith(path))
                        throw new AlraNixWebException(403);
                }

                // A field is shown when its role has no permission row for it, or has at least one
                // row with Deny false. For example, a field whose only row has Deny true is
                // hidden.
                var fields = dc.UserFields
                    .OrderBy(tf => tf.SortOrder)
                    .ToList()
                    .Where(x => permissions.All(p => p.FieldId != x.Id) || permissions.Any(p => p.FieldId == x.Id && !p.Deny))
                    .ToList();

                // The form is read-only when the viewer lacks both edit permissions and views
                // someone else, or lacks editmyaccount. A role without editmyaccount therefore
                // always gets read-only here.
                if ((!myrole.HasPermissionCache("editusers") && !myrole.HasPermissionCache("editowncompanyusers") && user.Id != Identity.Id) || !myrole.HasPermission(dc, "editmyaccount"))
                {
                    ViewData["Readonlyform"] = true;
                }
                else
                {
                    ViewData["Readonlyform"] = false;
                }
                // This reduces to: executor roles always see tasks and assets, and others only on
                // their own record.
                ViewData["showTaskAndAssets"] = (myrole.IsExecutor || (!myrole.IsExecutor && Identity.Id == user.Id));
                ViewData["userFields"] = fields.ToEntityFormAttributeGroup();
                ViewData["hasSchedule"] = user.UserSchedules.Any();
            }

            // Passes the decoded id string to the base view.
            base.View(bdhashrsa);
        }

        /// <summary>
        ///     Просмотр сущности пользователя
        /// </summary>
        [AllowedRole("editusers", "editowncompanyusers", "viewusers", "editmyaccount")]
        public override void View(string entityid)
        {
            // Without showusersall, the target user must be in the viewer's company subtree. An
            // entityid that fails TryParse is checked as 0.
            if (!Principal.IsInRole("showusersall"))
            {
                using (var dc = new AlraNixDataContext())
                {
                    int.TryParse(entityid, out int entid);
                    var path = dc.Companies.SingleOrDefault(c => c.Id == Identity.CompanyId).Path;
                    if (!dc.Users.Any(u => u.Id == entid && u.Company.Path.StartsWith(path)))
                    {
                        throw new AlraNixWebException(403);
                    }
                }
            }
            // Popup layout is used only when popup equals "true", in any case.
            if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "popup")) &&
                RequestHelper.QueryForm(Request, "popup").ToLower() == "true")
            {
                ViewData["popup"] = true;
                LayoutPath = "~/views/layouts/popup.haml";
            }
            if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "closeaftersave")) &&
                RequestHelper.QueryForm(Request, "closeaftersave").ToLower() == "true")
            {
                ViewData["closeaftersave"] = true;
            }
            int userid = Convert.ToInt32(entityid);
            using (var dc = new AlraNixDataContext())
            {
                // Read-only rules match ViewHash, but here the role is loaded by Identity.RoleId.
                Role myrole = dc.Roles.First(x => x.Id == Identity.RoleId);
                if ((!myrole.HasPermissionCache("editusers") &&
                    !myrole.HasPermissionCache("editowncompanyusers") &&
                    userid != Identity.Id) ||
                    !myrole.HasPermission(dc, "editmyaccount"))
                {
                    ViewData["Readonlyform"] = true;
                }
                else
                {
                    ViewData["Readonlyform"] = false;
                }
                ViewData["canViewSubscriptions"] = Principal.IsInRole("editusers") || userid == Identity.Id;
            }

            // This role check runs after the view data is set but before anything is rendered.
            if (Identity.Id != userid && !Principal.IsInRole("viewusers") && !Principal.IsInRole("editusers") && !Principal.IsInRole("editowncompanyusers"))
                throw new AlraNixWebException(403);
            RegisterScript("jquery.devbridgeAutocomplete.js");
            RegisterStylesheet("devbridgeAutocomplete.css");
            base.View(entityid);
        }

        public void SaveByPopup()
        {
        }

        /// <summary>
        /// Получить данные пользователя для отображения в UserLink.xaml
        /// </summary>
        public void GetUserLinkData()
        {
            int userid;
            // A missing, non-numeric or zero userid returns the NotSet name with isExternal true
            // and no hash code.
            if (!int.TryParse(RequestHelper.QueryForm(Request, "userid"), out userid) || userid == 0)
            {
                RenderJson(new { username = ResourceHelper.GeneralResource("Common.NotSet"), isExternal = true });
                return;
            }
            using (var dc = new AlraNixDataContext())
            {
                // An unknown id still returns a hash code, with the NotSet placeholder as the
                // name.
                var username = dc.Users.FirstOrDefault(u => u.Id == userid)?.Name ?? ResourceHelper.GeneralResource("Common.NotSet");
                RenderJson(new { username, hashcode = FormatHelper.EncodeRsa(userid)});
            }
        }

        public void GetUserHash()
        {
            // Encodes the trimmed userid string; ViewHash decodes this same form.
            RenderJson(FormatHelper.EncodeRsa(RequestHelper.QueryForm(Request, "userid").Trim()));
        }

        /// <summary>
        ///     Создание сущности пользователя
        /// </summary>
        [AllowedRole("editusers", "editowncompanyusers")]
        public override void Create()
        {
            // A non-zero companyid preselects the company. The company entity is passed to the
            // view only when it exists.
            if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "companyid")))
            {
                int.TryParse(RequestHelper.QueryForm(Request, "companyid"), out int companyid);
                if (companyid != 0)
                {
                    ViewData["companyid"] = companyid;
                    Company company = null;
                    using (var dc = new AlraNixDataContext())
                    {
                        company = dc.Companies.FirstOrDefault(c => c.Id == companyid);
                    }
                    if (company != null)
                    {
                        ViewData["company"] = company;
                    }
                }
                // The popup layout applies only when "from" is exactly "company", and only inside
                // the companyid branch.
                if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "from")) && RequestHelper.QueryForm(Request, "from") == "company")
                {
                    ViewData["popup"] = true;
                    LayoutPath = "~/views/layouts/popup.haml";
                }
            }
            ViewData["maxpermission"] = true;
            int.TryParse(Settings.GetFromDatabase("passminlength"), out int passMinLength);
            // Values that fail to parse, or fall outside 3 to 24, become 8. For example, "30"
            // gives 8 and "6" stays 6.
            if (passMinLength == 0 || passMinLength < 3 || passMinLength > 24) passMinLength = 8;
            ViewData["passMinLength"] = passMinLength;
            RegisterScript("jquery.devbridgeAutocomplete.js");
            RegisterStylesheet("devbridgeAutocomplete.css");
            base.Create();
        }
    }
}

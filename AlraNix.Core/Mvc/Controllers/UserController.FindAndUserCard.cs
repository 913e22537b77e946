/*
 * Serves the user lookup and user card actions of the User controller. The search actions read q,
 * limit and mode from the request and turn q into a case-insensitive LIKE pattern. They query
 * through a data context opened and disposed inside each action, then render a `{ data: [...] }`
 * JSON list. The user card pair works in two steps: GetUserCard may save a new password and builds
 * a preview mail, and SendUserCard stores the posted text as a Notification row. LoadAssets and
 * Phones render haml partials and pass read-only flags through ViewData, checked against the
 * current Identity and its role.
 */
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;

using LinqKit;

using Microsoft.EntityFrameworkCore;

using DocumentFormat.OpenXml;

using AlraNix.Common.ActionResult;
using AlraNix.Common.Exceptions;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.Notifications;
using AlraNix.Domain.Specifications;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.Controller;
using AlraNix.Common;
using System.Security.Cryptography;
using SixLabors.ImageSharp.Memory;
using Settings = AlraNix.Common.Settings;

namespace AlraNix.Mvc.Controllers
{
    /// <summary>
    /// Экшены контроллера User.
    /// </summary>
    public partial class UserController : TableController<AlraNixDataContext, User>
    {
        #region Public methods

        /// <summary>
        /// Json-список сотрудников для заказчика.
        /// </summary>
        public void FindUsersJson()
        {
            // The list stays empty when q is missing, so the response is still `{ data: [] }`
            // rather than nothing.
            var list = new List<object>();

            if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "q")))
            {
                int limit;
                // The mode is upper-cased, so "forAllServices" also matches. A missing mode
                // becomes "NONE", which skips the service filter.
                var mode = !String.IsNullOrEmpty(RequestHelper.QueryForm(Request, "mode")) ? RequestHelper.QueryForm(Request, "mode").ToUpper() : "NONE";

                // Spaces become wildcards, so q "ivan pet" gives "%ivan%pet%". The words must then
                // appear in that order with anything between them, and ILike ignores case.
                var search = String.Format("%{0}%", RequestHelper.QueryForm(Request, "q").Replace(' ', '%'));

                // A missing or non-numeric limit falls back to 10. A parsed value is used as
                // given.
                if (!int.TryParse(RequestHelper.QueryForm(Request, "limit"), out limit))
                {
                    limit = 10;
                }

                using (var dataContext = new AlraNixDataContext())
                {
                    // The query is only composed here and is sent to the database at the foreach
                    // below.
                    IQueryable<User> users = dataContext.Users.Where(u => EF.Functions.ILike(u.Name, search));

                    if (mode == "FORALLSERVICES")
                    {
                        // Keeps only users with a non-deleted, non-archived service link whose
                        // company is not archived. Distinct collapses a user linked to several
                        // services into one row.
                        users = users
                            .Join(dataContext.ServiceUserSimplyViews,
                                q => q.Id,
                                su => su.UserId,
                                (q, su) => new { q, su })
                            .Where(h => !h.su.IsDeleted && !h.su.IsArchive && !h.su.Company.IsArchive)
                            .Select(h => h.q)
                            .Distinct();

                        // Without showusersall, results are limited to users whose company Path
                        // begins with the current user's company Path. This is a prefix match done
                        // with ILike and a trailing %.
                        if (!Principal.IsInRole("showusersall"))
                        {
                            // First throws if the current identity has no user row.
                            var user = dataContext.Users.First(u => u.Id == Identity.Id);
                            string currentUserCompanyPath = user.Company.Path;

                            users = users.Where(u => EF.Functions.ILike(u.Company.Path, currentUserCompanyPath + "%"));
                        }
                    }

                    // Ordering comes before Take, so the limit keeps the alphabetically first
                    // names.
                    users = users
                        .OrderBy(u => u.Name)
                        .Take(limit);

                    // Enumeration runs the query here, while the data context is still open.
                    foreach (var user in users)
                    {
                        list.Add(new { name = user.Name, Id = user.Id });
                    }
                }
            }

            // Each item is shaped as `{ name, Id }`, the same shape FindServiceUsersJson returns.
            RenderJson(new { data = list });
        }

        /// <summary>
        /// Json-список сотрудников для заказчика (с учетом сервиса).
        /// </summary>
        public void FindServiceUsersJson()
        {
            // If serviceId does not parse, it stays 0 and the filter matches only links with
            // ServiceId 0.
            int serviceId;

            if (string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "q")))
            {
                // Unlike FindUsersJson, an empty q returns without writing any response body.
                return;
            }

            int.TryParse(RequestHelper.QueryForm(Request, "serviceId"), out serviceId);

            var search = String.Format("%{0}%", RequestHelper.QueryForm(Request, "q").Replace(' ', '%'));

            int limit;
            if (!int.TryParse(RequestHelper.QueryForm(Request, "limit"), out limit))
            {
                limit = 10;
            }

            var result = new List<object>();
            using (var dataContext = new AlraNixDataContext())
            {
                // The archive check here applies to the user itself, not to the company. Only
                // links for the requested service that are not deleted are joined.
                var users = dataContext.Users
                    .Join(dataContext.ServiceUserSimplyViews,
                        q => q.Id,
                        su => su.UserId,
                        (q, su) => new { q, su })
                    .Where(h => !h.su.IsDeleted && !h.q.IsArchive && h.su.ServiceId == serviceId)
                    .Select(h => h.q)
                    .Where(u => EF.Functions.ILike(u.Name, search))
                    .OrderBy(u => u.Name)
                    .Take(limit);

                // The projection keeps the SQL down to Name and Id, and ToArray runs the query.
                var usersArray = users.Select(x => new
                {
                    Name = x.Name,
                    Id =  x.Id
                }).ToArray();

                foreach (var user in usersArray)
                {
                    result.Add(new { name = user.Name, Id = user.Id });
                }
                // RenderJson is called inside the using block, with the same `{ data: [{ name, Id
                // }] }` shape.
                RenderJson(new { data = result });
            }
        }

        /// <summary>
        /// Заполнение почасового рейта для пользователя
        /// </summary>
        public void GetExpensesRate(string userid)
        {
            int uid;
            int.TryParse(userid, out uid);

            // The user's own Rate wins, and the role's Rate is used when it is null. The value is
            // written as plain text, not JSON, and the synchronous Wait blocks until it is
            // written.
            using (var dataContext = new AlraNixDataContext())
            {
                // Ищем пользователя, для которого надо подставить почасовик
                var user = dataContext.Users
                    .SingleOrDefault(p => p.Id == uid);

                // Если пользователь найден
                if (user != null)
                {
                    // То выводим обратный вызов с почасовиком
                    Response.WriteAsync((user.Rate ?? user.Role.Rate).ToString()).Wait();
                }
                else
                {
                    // This branch is reached when userid does not parse (uid 0) or matches no
                    // user.
                    Response.WriteAsync("0").Wait();
                }
            }
        }

        /// <summary>
        /// Описание полей учетной записи.
        /// </summary>
        public void UserDescriptions()
        {
            using (var dataContext = new AlraNixDataContext())
            {
                // The role is looked up from the current identity. If no role row matches, the
                // view receives null.
                var role = dataContext.Roles.SingleOrDefault(r => r.Id == Identity.RoleId);

                ViewData["role"] = role;
                TemplatePath = "~/views/userdescriptions.haml";
                LayoutPath = "none";
                RenderView();
            }
        }

        /// <summary>
        /// Текущая дата и время в таймзоне пользователя.
        /// </summary>
        public void UserDateTime()
        {
            // Server local time from DateTime.Now is converted to the identity's time zone, then
            // formatted as a date string and sent as JSON.
            RenderJson(FormatHelper.ToDateString(FormatHelper.ConvertToTimeZone(DateTime.Now, Identity.TimeZoneId)));
        }

        /// <summary>
        /// Отправка инфо о пользователе.
        /// </summary>
        [AllowedRole("editusers")]
        public void SendUserCard()
        {
            try
            {
                using (var dataContext = new AlraNixDataContext())
                {
                    // Recipient, subject and body come straight from the form. Nothing is mailed
                    // here: a Notification row is added with SentDate left null.
                    var reсipient = RequestHelper.QueryForm(Request, "Recipient");
                    var subject = RequestHelper.QueryForm(Request, "Subject");
                    var body = RequestHelper.QueryForm(Request, "Body");
                    // The sender address comes from the first default SMTP entry with a non-empty
                    // EmailFrom. It is null when no such entry exists.
                    var emailFrom = dataContext.Smtps
                        .Where(g => g.EmailFrom != null && g.EmailFrom != "" && g.IsDefault)
                        .Select(g => g.EmailFrom)
                        .FirstOrDefault();

                    var notification = new Notification
                    {
                        InsertDate = DateTime.Now,
                        Recipient = reсipient,
                        Subject = subject,
                        Body = body,
                        DeadlineDate = null,
                        SentDate = null,
                        TaskId = null,
                        ReactionDate = null,
                        IsSms = false,
                        EmailFrom = emailFrom
                    };

                    dataContext.Notifications.Add(notification);
                    // The notification exists only after this save. A failure here lands in the
                    // catch below.
                    dataContext.SubmitChanges();

                    RenderJson(new AJAXResult { Description = ResourceHelper.GeneralResource("User.UserCardSend") });
                }
            }
            catch (Exception e)
            {
                // Any exception is reported in the same AJAXResult shape as success, with the
                // exception message as Description.
                RenderJson(new AJAXResult { Description = e.Message });
            }
        }

        /// <summary>
        /// Предпросмотр данных о пользователе.
        /// </summary>
        [AllowedRole("editusers")]
        public void GetUserCard(string userid)
        {
            using (var dataContext = new AlraNixDataContext())
            {
                int uid;
                int.TryParse(userid, out uid);

                // Single throws when no user has the id, including id 0 from a failed parse.
                var user = dataContext.Users.Single(u => u.Id == uid);
                var password = RequestHelper.QueryForm(Request, "password");

                var errors = new List<string>();

                // This flag becomes false only when the strength check fails. It then blocks both
                // the password save and the mail preview.
                bool passUpdate = true;

                if (!String.IsNullOrEmpty(password))
                {
                    // Если пароль на сервере следует проверить на корректность введенного значения и
                    // запретить сброс данных, если он не прошел валидацию.
                    bool enforcedStrongPasswords = Settings.GetFromDatabase("UseStrongPasswords").ToUpperInvariant() == "TRUE";
                    // Any setting value other than "TRUE", in any case, turns the strength check
                    // off.
                    if (enforcedStrongPasswords && !PasswordHelper.ValidatePasswordStrength(password))
                    {
                        errors.Add(ResourceHelper.GeneralResource("User.PasswordTooWeak"));
                        passUpdate = false;
                    }

                    if (passUpdate)
                    {
                        // Reuses a warnings list already in ViewData, so earlier warnings are
                        // kept.
                        List<string> warnings = ViewData.ContainsKey("warnings") ? ViewData["warnings"] as List<string> : new List<string>();
                        warnings.Add(ResourceHelper.GeneralResource("User.PasswordChanged"));
                        ViewData["warnings"] = warnings;

                        // The user's password is replaced with the MD5Encode result and saved at
                        // once, before the preview renders.
                        string passwordMd5 = RequestHelper.MD5Encode(password);
                        user.Password = passwordMd5;

                        dataContext.SubmitChanges();
                    }
                }
                // Если пароль не задан, пробуем прочитать его из формы в хешированном виде
                else
                {
                    // With no plain password, pwhash is decoded and used only for the preview
                    // mail; nothing is saved. If decoding throws, password is left unchanged and
                    // an error is listed, but passUpdate stays true, so the mail is still built.
                    try
                    {
                        // Если ключ RSA не установлен, т.е. DecodeRSA - null, 
                        // то выполнение прерывается на команде встраивания в шаблон.
                        // Вызываем ошибку
                        password = FormatHelper.DecodeRsa(RequestHelper.QueryForm(Request, "pwhash"));
                    }
                    catch (NullReferenceException e)
                    {
                        // Нет пароля из формы + нет ключа RSA == Ошибка
                        errors.Add(ResourceHelper.GeneralResource("User.UnableProcessPassword"));
                    }
                }

                // The mail object is built with the same data context and the plain password.
                if (passUpdate)
                {
                    // Значение хешируется в конструкторе класса, поэтому необходимо передавать пароль в открытом виде
                    ViewData["mail"] = new NotificationCardUserMail(dataContext, user, password);
                }

                // The errors list is always set, even when empty, so the view can read it.
                ViewData["errors"] = errors;
                RenderView("~/views/user/usercardpreview.haml", "none");
            }
        }

        /// <summary>
        /// Загрузка таблиц размещения оборудования.
        /// </summary>
        /// <param name="userid">ID пользователя.</param>
        public void LoadAssets(string userid)
        {
            int id;
            // A non-numeric userid ends the action with no output.
            if (!int.TryParse(userid, out id))
            {
                return;
            }

            bool popup;
            // A missing or unparsable flag parses as false.
            bool.TryParse(RequestHelper.QueryForm(Request, "popup"), out popup);

            bool readOnly;
            bool.TryParse(RequestHelper.QueryForm(Request, "readonly"), out readOnly);

            using (var dataContext = new AlraNixDataContext())
            {
                // Permissions are checked against the current user, not against the user whose
                // assets are shown.
                var user = dataContext.Users.First(u => u.Id == Identity.Id);


                // The form is read-only unless the current user's role has editusers.
                if (!user.Role.HasPermissionCache("editusers"))
                {
                    ViewData["Readonlyform"] = true;
                }
                else
                {
                    ViewData["Readonlyform"] = false;
                }

                  // Получаем размещение по текущему id пользователя
                var ownerAssets = dataContext.Assets
                    .Where(x => x.OwnerId == (int?)id)
                    .OrderByDescending(x => x.Changed)
                    .Take(10)
                    .Where(AssetSpecification.AssetByUser(dataContext, user).Predicate);

                // Owner assets (OwnerId equals id) are the ten newest by Changed, with AssetByUser
                // applied to those ten. Linked assets are those where the user is SecondUserId,
                // likewise the ten newest.
                var linkedAssets = dataContext.AssetLinks
                    .Where(x => x.SecondUserId == (int?)id)
                    .OrderByDescending(x => x.Changed)
                    .Take(10);

                // Фильтруем по правам пользователя
                linkedAssets = AssetLink.CanView(linkedAssets, dataContext, user);

                // Both asset queries are still unexecuted IQueryables. RenderView is called inside
                // the using block so the view can enumerate them while the context is open.
                TemplatePath = "~/views/user/_assetview.haml";
                LayoutPath = "none";

                ViewData["popup"] = popup;
                ViewData["readOnly"] = readOnly;
                ViewData["owner"] = ownerAssets;
                ViewData["links"] = linkedAssets;

                RenderView();
            }
        }

        /// <summary>
        /// Получить список телефонных номеров пользователя.
        /// </summary>
        [AllowedRole("editusers", "editowncompanyusers", "viewusers", "showusersall", "editmyaccount")]
        public void Phones(string userid)
        {
            int id;
            // A non-numeric userid returns with no output.
            if (!int.TryParse(userid, out id)) return;

            bool popup;
            bool.TryParse(RequestHelper.QueryForm(Request, "popup"), out popup);

            bool readOnly;
            bool.TryParse(RequestHelper.QueryForm(Request, "readonly"), out readOnly);

            bool readOnlyForm;
            // The readonlyform flag can only make the table read-only. It never grants editing on
            // its own.
            bool.TryParse(RequestHelper.QueryForm(Request, "readonlyform"), out readOnlyForm);

            using (var dataContext = new AlraNixDataContext())
            {
                // First throws when the target user does not exist.
                var user = dataContext.Users.First(u => u.Id == id);
                var role = dataContext.Roles.First(x => x.Id == Identity.RoleId);
                var userCompanyPath = dataContext.Companies.SingleOrDefault(c => c.Id == Identity.CompanyId).Path;
                var UserInstanceCompanyPath = dataContext.Companies.SingleOrDefault(c => c.Id == user.CompanyId).Path;

                // Viewing one's own phones needs no extra role. For anyone else, one of four roles
                // is required, so a user holding only editmyaccount gets 403 there.
                if (Identity.Id != id)
                {
                    if (!Principal.IsInRole("viewusers") &&

                        !Principal.IsInRole("showusersall") &&

                        !Principal.IsInRole("editusers") &&

                        !Principal.IsInRole("editowncompanyusers")

                        )
                        throw new AlraNixWebException(403);
                }

                // An empty allowed-role list lets every role through. For example, if the list
                // holds 3 and 7, a target user with RoleId 5 fails this check.
                var availableRoles = RequestHelper.GetIdsFromString(role.AvailableRolesForCreate);
                var roleContainsUser = availableRoles.Length == 0 || availableRoles.Contains(user.RoleId);

                // Editing is allowed by editusers, by editmyaccount on one's own record, or by
                // editowncompanyusers when the target's company path starts with the current
                // company path and the target's role is allowed. Otherwise the table is read-only.
                if (role.HasPermissionCache("editusers") || 

                 (id == Identity.Id && role.HasPermission(dataContext, "editmyaccount")) ||

                 (role.HasPermissionCache("editowncompanyusers") && UserInstanceCompanyPath.StartsWith(userCompanyPath) && roleContainsUser))
                 {
                     if (!readOnlyForm)
                     {
                         ViewData["Readonlytable"] = false;
                     }
                     else
                     {
                         ViewData["Readonlytable"] = true;
                     }
                 }
                else ViewData["Readonlytable"] = true;

               

                var userPhones = dataContext.UserPhones
                    .Where(p => p.UserId == id);

                // ToList runs the phone query here, so the view gets a materialized list.
                ViewData["Entities"] = userPhones.ToList();

                TemplatePath = "~/views/user/_phonesview.haml";
                LayoutPath = "none";

                // These two flags come from the request as given and are independent of the
                // permission result above.
                ViewData["popup"] = popup;
                ViewData["readOnly"] = readOnly;

                RenderView();
            }
        }

        #endregion Public methods
    }
}

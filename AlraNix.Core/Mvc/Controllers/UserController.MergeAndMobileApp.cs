/*
 * Merges two user accounts into one, prepares and stores the mobile-app email for a user, and
 * links a user to a service under a role. The merge action checks the chosen ids and the caller's
 * role limits. It then fills each empty field of the kept user from the removed one, merges phones
 * and trait fields, repoints references through a database function and one raw update, and
 * removes the other user, all inside one transaction. The web actions answer through RenderJson or
 * RenderView rather than a return value, while ChangeRole is static and opens its own data
 * context.
 */
namespace AlraNix.Mvc.Controllers
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Xml.Linq;

    using AlraNix.Common;
    using AlraNix.Common.ActionResult;
    using AlraNix.Common.Exceptions;
    using AlraNix.Common.Helpers;
    using AlraNix.Common.Table;
    using AlraNix.Domain;
    using AlraNix.Domain.Helpers;
    using AlraNix.Domain.Models;
    using AlraNix.Domain.Notifications;
    using AlraNix.Domain.ViewModels;
    using AlraNix.Helpers;
    using AlraNix.Mvc.Infrastructure;
    using AlraNix.Security;
    using AlraNix.Web.Infrastructure.Controller;

    using LinqKit;

    using Microsoft.AspNetCore.Http;
    using Microsoft.EntityFrameworkCore;
    using Microsoft.Net.Http.Headers;

    using Npgsql;

    using SixLabors.ImageSharp;
    using SixLabors.ImageSharp.Formats;

    public partial class UserController : TableController<AlraNixDataContext, User>
    {
        private Dictionary<int, bool?> ExecutorsIsAvailableDictionary = new Dictionary<int, bool?>();
        
        /// <summary>
        /// Действие "Слить пользователей"
        /// </summary>
        [AllowedRole("deleteusers")]
        public void MergeUsersFormSubmit()
        {
            // The outer try turns the validation exceptions thrown before the transaction, and any
            // failure creating the context, into a JSON error answer.
            try
            {
                int selectedUserId;
                // A missing or non-numeric selectedUserId stops the merge before any database
                // work.
                if (!int.TryParse(this.Request.QueryForm("selectedUserId"), out selectedUserId))
                {
                    throw new Exception("Не выбран сохраняемый пользователь");
                }

                // Only the first id other than the kept one is merged. For example, userIds
                // "5,7,9" with selectedUserId 5 gives 7, and 9 is ignored. If userIds holds only
                // 5, FirstOrDefault yields 0 and the merge is rejected.
                int deletedUserId = this.Request.QueryForm("userIds").GetIdsFromString().Where(p => p != selectedUserId).FirstOrDefault();
                if (deletedUserId == 0)
                {
                    throw new Exception("Не выбран удаляемый пользователь");
                }

                using (var dc = new AlraNixDataContext())
                {
                    // The raised timeout covers the whole merge, including the database function
                    // and the raw update below.
                    dc.CommandTimeout = 600;

                    // The current user's role supplies two id lists that limit which roles may be
                    // deleted and which may be kept. A null or empty list means no limit is
                    // applied.
                    var user = dc.Users.FirstOrDefault(p => p.Id == this.Identity.Id);
                    var availableRolesForDelete = user.Role.AvailableRolesForDelete.GetIdsFromString();
                    var availableRolesForCreate = user.Role.AvailableRolesForCreate.GetIdsFromString();

                    var savedUser = dc.Users.FirstOrDefault(p => p.Id == selectedUserId);
                    if (savedUser == null)
                    {
                        throw new Exception("Не выбран сохраняемый пользователь");
                    }

                    var deletedUser = dc.Users.FirstOrDefault(p => p.Id == deletedUserId);
                    if (deletedUser == null)
                    {
                        throw new Exception("Не выбран удаляемый пользователь");
                    }

                    // The removed user's role must be in the caller's delete list. On failure the
                    // answer is a JSON error and nothing has been changed.
                    if (availableRolesForDelete != null && availableRolesForDelete.Any()
                        && !availableRolesForDelete.Contains(deletedUser.RoleId))
                    {
                        var resultText = string.Format(ResourceHelper.GeneralResource("User.DeleteError"),
                            deletedUser.Name,
                            ResourceHelper.GeneralResource("User.DeletePermissionError"));
                        var result = new AJAXResult(false) { Description = resultText };
                        this.RenderJson(result);
                        return;
                    }

                    // The kept user's role is checked against the create list, not the delete
                    // list.
                    if (availableRolesForCreate != null && availableRolesForCreate.Any()
                        && !availableRolesForCreate.Contains(savedUser.RoleId))
                    {
                        var resultText = ResourceHelper.GeneralResource("User.EditException");
                        var result = new AJAXResult(false) { Description = resultText };
                        this.RenderJson(result);
                        return;
                    }

                    // The names are captured before the merge, because the removed user is deleted
                    // and the success message needs both names as they were.
                    string savedUserName = savedUser.Name;
                    string deletedUserName = deletedUser.Name;

                    // The connection is opened explicitly when it is not already open, so the
                    // transaction starts on an open connection.
                    if (dc.Database.GetDbConnection().State != ConnectionState.Open)
                    {
                        dc.Database.GetDbConnection().Open();
                    }

                    using (var scope = dc.Database.BeginTransaction(IsolationLevel.ReadCommitted))
                    {
                        try
                        {
                            // Each field follows the same rule: the kept user's value wins, and
                            // the removed user's value is copied only when the kept one is null or
                            // empty.
                            if (string.IsNullOrEmpty(savedUser.Comments))
                            {
                                savedUser.Comments = deletedUser.Comments;
                            }

                            if (savedUser.DefaultServiceId == null)
                            {
                                savedUser.DefaultServiceId = deletedUser.DefaultServiceId;
                            }

                            // The editor is always set to the caller, whatever else was copied.
                            savedUser.EditorId = this.Identity.Id;

                            if (string.IsNullOrEmpty(savedUser.Email))
                            {
                                savedUser.Email = deletedUser.Email;
                            }

                            if (string.IsNullOrEmpty(savedUser.Login))
                            {
                                savedUser.Login = deletedUser.Login;
                            }

                            if (savedUser.ManagerId == null)
                            {
                                savedUser.ManagerId = deletedUser.ManagerId;
                            }

                            // The Telegram id is copied only when the kept user lacks one and the
                            // removed user has one.
                            if (savedUser.TelegramId == null && deletedUser.TelegramId != null)
                            {
                                savedUser.TelegramId = deletedUser.TelegramId;
                            }

                            // Phones the kept user already has are skipped. A copied phone keeps
                            // its main or mobile flag only if the kept user has no such phone yet.
                            // For example, if the kept user has A (main) and the removed user has
                            // A and B (main, mobile), only B is added, with IsMain false and
                            // IsMobile true.
                            if (deletedUser.UserPhones.Any())
                            {
                                var phones = savedUser.UserPhones.Select(s => s.Phone).ToList();
                                bool userHasMainPhone = savedUser.UserPhones.Any(s => s.IsMain == true);
                                bool userHasMobilePhone = savedUser.UserPhones.Any(s => s.IsMobile == true);
                                foreach (UserPhone phone in deletedUser.UserPhones.Where(s => !phones.Contains(s.Phone)))
                                {
                                    savedUser.UserPhones.Add(new UserPhone(phone.Phone, !userHasMainPhone ? phone.IsMain ?? false : false, !userHasMobilePhone ? phone.IsMobile ?? false: false));
                                }
                            }

                            if (string.IsNullOrEmpty(savedUser.Name))
                            {
                                savedUser.Name = deletedUser.Name;
                            }

                            if (string.IsNullOrEmpty(savedUser.Password))
                            {
                                savedUser.Password = deletedUser.Password;
                            }

                            // The photo and its content type are copied together, and only when
                            // the kept photo is missing or zero-length and the removed one is not.
                            if (savedUser.Photo == null || savedUser.Photo.Length == 0)
                            {
                                if (deletedUser.Photo != null && deletedUser.Photo.Length != 0)
                                {
                                    savedUser.Photo = deletedUser.Photo;
                                    savedUser.PhotoContentType = deletedUser.PhotoContentType;
                                }
                            }

                            if (string.IsNullOrEmpty(savedUser.Position))
                            {
                                savedUser.Position = deletedUser.Position;
                            }

                            if (savedUser.Rate == null)
                            {
                                savedUser.Rate = deletedUser.Rate;
                            }

                            if (string.IsNullOrEmpty(savedUser.ServiceDeskPath))
                            {
                                savedUser.ServiceDeskPath = deletedUser.ServiceDeskPath;
                            }

                            if (string.IsNullOrEmpty(savedUser.TimeZone))
                            {
                                savedUser.TimeZone = deletedUser.TimeZone;
                            }

                            // слияние характеристик
                            Dictionary<string, string> targetTraits = savedUser.UserData?.Data?.Elements("field").ToDictionary(p => p.Attribute("id").Value, p => p.Value) ?? new Dictionary<string, string>();
                            // Empty source fields are dropped, and a source value fills a target
                            // field only when that field is absent or empty. For example, target
                            // {1:"", 2:"x"} and source {1:"y", 2:"z", 3:""} give {1:"y", 2:"x"}.
                            // ToDictionary throws on a repeated id attribute, which rolls back the
                            // whole merge.
                            Dictionary<string, string> sourceTraits = deletedUser.UserData?.Data?.Elements("field").Where(p => !string.IsNullOrEmpty(p.Value)).ToDictionary(p => p.Attribute("id").Value, p => p.Value) ?? new Dictionary<string, string>();
                            foreach (var sourceTraitId in sourceTraits.Keys)
                            {
                                string targetTrait;
                                if (!targetTraits.TryGetValue(sourceTraitId, out targetTrait) || string.IsNullOrEmpty(targetTrait))
                                {
                                    targetTraits[sourceTraitId] = sourceTraits[sourceTraitId];
                                }
                            }

                            // The trait XML is rebuilt from the merged dictionary. A field with an
                            // empty value is written with only its id attribute and no text.
                            var data = new List<XElement>();
                            foreach (var id in targetTraits.Keys)
                            {
                                var traitValue = targetTraits[id];
                                data.Add(string.IsNullOrEmpty(traitValue) ? new XElement("field", new XAttribute("id", id)) : new XElement("field", new XAttribute("id", id), new XText(traitValue)));
                            }

                            // A kept user with no UserData gets a new one, so the merged fields
                            // have somewhere to be stored.
                            if (savedUser.UserData == null)
                            {
                                savedUser.UserData = new UserData();
                            }

                            savedUser.UserData.Data = new XElement("data", data);

                            // Обновление сущности во всех таблицах
                            dc.up_MergeUsersInForeignTables(deletedUserId, selectedUserId);

                            // The {0} and {1} placeholders become command parameters. Task
                            // expenses created by the removed user are reassigned to the kept
                            // user.
                            dc.Database.ExecuteSqlRaw(@" update ""TaskExpenses"" set ""CreatorId"" = {0} where ""CreatorId"" = {1}", selectedUserId, deletedUserId);

                            // Both search strings are computed only after every field has been
                            // merged, so they read the merged values.
                            savedUser.SearchString = savedUser.GenerateSearchString(dc, this.Identity.TimeZoneId);
                            savedUser.SearchStringComboBox = savedUser.GenerateSearchStringCombobox(dc);
                            // The function has already moved or dropped the merged-away user's UserData
                            // row, so the context must not delete it again with the user.
                            if (deletedUser.UserData != null)
                            {
                                dc.Entry(deletedUser.UserData).State = EntityState.Detached;
                            }

                            // The removal and the save run before Commit. Any exception up to
                            // Commit leaves the transaction uncommitted and goes to the rollback
                            // below.
                            dc.Users.Remove(deletedUser);
                            dc.SubmitChanges();
                            scope.Commit();
                            this.RenderJson(new AJAXResult(true) { Result = string.Format(ResourceHelper.GeneralResource("User.MergeSuccess"), deletedUserName, savedUserName) });
                        }
                        catch (Exception ex)
                        {
                            // On failure, all merge changes are rolled back and the exception is
                            // returned to the browser as a JSON error.
                            if (scope != null)
                            {
                                scope.Rollback();
                            }

                            this.RenderJson(new AJAXResult(ex));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // This catch receives the validation exceptions thrown above, each carrying its
                // own message.
                this.RenderJson(new AJAXResult(ex));
            }
        }

        /// <summary>
        /// Renders the email form for one user and platform, without a layout, from a
        /// NotificationUserMobileApp built from those two values.
        /// </summary>
        public void GetMobileAppEmailForm()
        {
            using (var dc = new AlraNixDataContext())
            {
                // int.Parse throws on a missing or non-numeric userId, and this action has no
                // catch.
                int userId = int.Parse(Request.QueryForm("userId"));
                string userPlatform = Request.QueryForm("platform");
                var mail = new NotificationUserMobileApp(userId, userPlatform);
                this.ViewData["mail"] = mail;
                this.RenderView("~/views/user/mobileappemailform.haml", layout: "none");
            }
        }

        /// <summary>
        /// Stores the posted recipient, subject and body as a notification row and answers with a
        /// success text. Nothing is sent within this method.
        /// </summary>
        public void SendMobileAppEmailForm()
        {
            try
            {
                using (var dc = new AlraNixDataContext())
                {
                    string rec = Request.QueryForm("Recipient");
                    string subject = Request.QueryForm("Subject");
                    string body = Request.QueryForm("Body");
                    // The sender is the EmailFrom of a default SMTP record whose EmailFrom is
                    // non-empty. If there is none, it stays null.
                    string emailFrom = dc.Smtps
                        .Where(s => s.IsDefault == true && s.EmailFrom != null && s.EmailFrom != "")
                        .Select(s => s.EmailFrom)
                        .FirstOrDefault();

                    // The row is stored as an email, not an SMS, with no task and no sent,
                    // deadline or reaction date.
                    var notification = new Notification
                    {
                        InsertDate = DateTime.Now,
                        Recipient = rec,
                        Subject = subject,
                        Body = body,
                        DeadlineDate = null,
                        SentDate = null,
                        TaskId = null,
                        ReactionDate = null,
                        IsSms = false,
                        EmailFrom = emailFrom
                    };

                    dc.Notifications.Add(notification);
                    dc.SubmitChanges();
                    this.RenderJson(new AJAXResult() { Description = ResourceHelper.GeneralResource("User.MobileApplicationSendEmailSuccess") });
                }
            }
            catch (Exception ex)
            {
                // On failure only the exception message is returned, in Description.
                this.RenderJson(new AJAXResult() { Description = ex.Message });
            }
        }

        /// <summary>
        /// действия по смене ролей. Возвращает, создана ли новая сущность (сервис-роль-пользователь)
        /// </summary>
        /// <returns>Создана ли новая сущность</returns>
        public static bool ChangeRole(int rid, int sid, int uid, Role role = null, bool isMassChange = false)
        {
            // The result is true only when a new service-user link is created. An existing link
            // that is updated returns false.
            var result = false;
            using (var dc = new AlraNixDataContext())
            {
                // If the role, the user or the service does not exist, nothing is changed and
                // false is returned.
                if (!dc.Roles.Any(r => r.Id == rid)
                    || !dc.Users.Any(u => u.Id == uid)
                    || !dc.Services.Any(ss => ss.Id == sid))
                {
                    return result;
                }

                // For a mass change without a preloaded role, the role is loaded here and passed
                // to the executor check.
                if (isMassChange && role == null)
                {
                    role = dc.Roles.FirstOrDefault(x => x.Id == rid);
                }

                // SingleOrDefault throws if more than one link exists for the same service and
                // user.
                var serviceUser = dc.ServiceUsers.SingleOrDefault(su => su.ServiceId == sid && su.UserId == uid);

                if (serviceUser == null)
                {
                    // A new link has no previous role, so null is passed as the old role id.
                    SecurityHelper.IsExceedExecutorsOnService(dc, uid, rid, null, role);
                    serviceUser = new ServiceUser
                                      {
                                          UserId = uid,
                                          ServiceId = sid,
                                      };
                    result = true;
                    dc.ServiceUsers.Add(serviceUser);
                }
                else
                {
                    // For an existing link, its current role id is passed so the check can compare
                    // the old role with the new one.
                    SecurityHelper.IsExceedExecutorsOnService(dc, uid, rid, serviceUser.RoleId, role);
                }

                // Whether new or existing, the link takes the new role, is marked direct and is
                // undeleted, so a soft-deleted link is restored.
                serviceUser.RoleId = rid;
                serviceUser.DirectLink = true;
                serviceUser.IsDeleted = false;

                // The save runs only when the context tracks pending updates or inserts, so
                // nothing is written when no change is pending.
                if (dc.GetChangeSet().Updates.Count > 0 || dc.GetChangeSet().Inserts.Count > 0)
                {
                    dc.SubmitChanges();
                }
            }

            return result;
        }
    }
}

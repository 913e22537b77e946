/*
 * Applies a partial edit of one user record from a loosely typed payload, where any property left
 * null keeps its stored value. The caller's roles set the scope: editusers may change any user,
 * including role, company, login, name and manager settings, while others are held to their own
 * record's contact data and preferences. Lookup and permission failures throw before anything is
 * saved. After the edits, the executors limit is checked, the change time is stamped if anything
 * changed, and the context is submitted.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Claims;
using AlraNix.Domain.Models;
using AlraNix.Security;
using AlraNix.Common.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore.Proxies.Internal;
using System.Security.Principal;
using AlraNix.Domain.Helpers;
using Microsoft.AspNetCore.SignalR;

namespace AlraNix.API.Domain.Services
{
    public partial class UserService : BaseService, IUserService
    {
        [Authorize(Roles = "editusers,editmyaccount")]
        public bool Update(AlraNixDataContext alraNixDataContext, IAlraNixPrincipal principal, dynamic userEdit)
        {
            var curIdentity = principal.Identity as IAlraNixIdentity;

            int userId = 0;
            // Id may arrive as a number or a string, so it is parsed from its text form; a missing
            // or non-numeric Id is reported the same way as an unknown user.
            if (userEdit.Id == null || !Int32.TryParse(userEdit.Id.ToString(), out userId))
            {
                throw new Exception("The user is not found");
            }

            // Without editusers the caller may only edit their own account; when the identity is
            // not an IAlraNixIdentity this check is skipped.
            if (!principal.IsInRole("editusers") && curIdentity != null)
            {
                if (userId != curIdentity.Id)
                {
                    throw new Exception("Access denied");
                }
            }

            var u = alraNixDataContext.Users.FirstOrDefault(x => x.Id == userId);
            if (u == null)
            {
                throw new Exception("The user is not found");
            }

            // user is produced from u before any field is assigned, and is passed with the edited
            // u to the executors limit check.
            var user = LINQHelper.Cast<User>(u);
            user.Id = u.Id;

            // Each flag marks a property as present in the payload; only flagged properties are
            // written below.
            var roleEdited = userEdit.RoleId != null;
            var companyEdited = userEdit.CompanyId != null;
            var loginEdited = userEdit.Login != null;
            var nameEdited = userEdit.Name != null;
            var passwordEdited = (userEdit.Password != null && userEdit.ConfirmPassword != null);
            var emailEdited = userEdit.Email != null;
            var phoneEdited = userEdit.Phone != null;
            var commentsEdited = userEdit.Comments != null;
            var archiveEdited = userEdit.IsArchive != null;
            var positionEdited = userEdit.Position != null;
            var mobileEdited = userEdit.MobilePhone != null;
            var tzEdited = userEdit.TimeZone != null;
            var langEdited = userEdit.CurrentLanguage != null;
            var phonesEdited = userEdit.Phones?.HasValues ?? false;
            // Zero or negative manager or rule values count as not sent.
            var managerEdited = userEdit.ManagerId != null && userEdit.ManagerId > 0;
            var detectMngrEdited = userEdit.DetectManagerRule != null && userEdit.DetectManagerRule > 0;

            if (principal.IsInRole("editusers") || principal.IsInRole("editmyaccount"))
            {
                if (principal.IsInRole("editusers"))
                {
                    #region account properties
                    if (roleEdited)
                        u.RoleId = userEdit.RoleId;

                    if (companyEdited)
                        u.CompanyId = userEdit.CompanyId;

                    if (loginEdited)
                        u.Login = userEdit.Login;

                    if (nameEdited)
                        u.Name = userEdit.Name;

                    // ManagerId is written whenever either flag is set, and the rule falls back to
                    // 3 when no positive rule was sent: ManagerId 7 alone gives ManagerId 7 and
                    // rule 3.
                    if (managerEdited || detectMngrEdited)
                    {
                        u.ManagerId = userEdit.ManagerId;
                        u.DetectManagerRule = detectMngrEdited ? (int)userEdit.DetectManagerRule : 3;
                    }
                    #endregion
                }

                #region contact data
                // The password is stored as its MD5Encode result, and only when both fields match;
                // a mismatch is ignored without an error.
                if (passwordEdited && userEdit.Password == userEdit.ConfirmPassword)
                    u.Password = RequestHelper.MD5Encode(userEdit.Password.ToString());

                if (emailEdited)
                    u.Email = userEdit.Email;

                // Updates the phone flagged as main, or adds one as main and not mobile if there
                // is none.
                if (phoneEdited)
                {
                    var item = u.UserPhones.FirstOrDefault(x => x.IsMain.GetValueOrDefault());
                    if (item != null)
                    {
                        item.Phone = userEdit.Phone;
                    }
                    else
                    {
                        u.UserPhones.Add(new UserPhone((string)userEdit.Phone, true, false));
                    }
                }

                if (commentsEdited)
                    u.Comments = userEdit.Comments;
                #endregion

                if (archiveEdited)
                    u.IsArchive = userEdit.IsArchive;

                #region preferences
                if (positionEdited)
                    u.Position = userEdit.Position;

                // Same pattern for the mobile entry, created as not main and mobile.
                if (mobileEdited)
                {
                    var item = u.UserPhones.FirstOrDefault(x => x.IsMobile.GetValueOrDefault());
                    if (item != null)
                    {
                        item.Phone = userEdit.MobilePhone;
                    }
                    else
                    {
                        u.UserPhones.Add(new UserPhone((string)userEdit.MobilePhone, false, true));
                    }
                }

                if (tzEdited)
                    u.TimeZone = userEdit.TimeZone;

                if (langEdited)
                    u.CurrentLanguage = userEdit.CurrentLanguage;

                // Entries in Phones only update existing phones matched by Id; they never add new
                // ones.
                if (phonesEdited)
                {
                    foreach (var phone in userEdit.Phones)
                    {
                        var phoneToUpdate = u.UserPhones.FirstOrDefault(x => x.Id == (int)phone.Id);
                        phoneToUpdate.Phone = (string)phone.Phone;
                    }
                }
                #endregion
            }

            try
            {
                // This runs before SubmitChanges so the timestamp joins the same save; with no
                // pending updates Changed keeps its old value.
                if (alraNixDataContext.GetChangeSet().Updates.Count > 0)
                {
                    u.Changed = DateTime.Now;
                }

                try
                {
                    // Any failure of the limit check becomes an ArgumentException with a localized
                    // message, which the outer handler rethrows to the caller.
                    SecurityHelper.IsExecutorsCountExceeded(alraNixDataContext, user, u);
                }
                catch
                {
                    throw new ArgumentException(ResourceHelper.GeneralResource("SystemInfo.ExceededLimitOfExecutorsApi"));
                }

                alraNixDataContext.SubmitChanges();
                return true;
            }
            catch (ArgumentException)
            {
                throw;
            }
            catch (Exception)
            {
                // Any other error, including a failed submit, is returned as false rather than
                // thrown.
                return false;
            }
        }
    }
}

using Microsoft.AspNetCore.Mvc;
using AlraNix.Domain.Models;
using AlraNix.Mvc.Infrastructure.Notice;
using System.Linq;
using AlraNix.Security;
using AlraNix.Shared.Models.Departments;
using AlraNix.Shared.Models.EquipmentKinds;
using AlraNix.Shared.Models.Diagnotics;
using AlraNix.Shared.Models.DiagnoticsRecords;
using AlraNix.Shared.Models.DiagnoticsRecordStatuses;
using AlraNix.Shared.Models.DiagnoticsStorages;
using AlraNix.Shared.Models.Documents;
using AlraNix.Shared.Models.Enums;
using AlraNix.Shared.Models.Equipment;
using AlraNix.Shared.Models.Nomenclatures;
using AlraNix.Shared.Models.Organizations;
using AlraNix.Shared.Models.Positions;
using AlraNix.Shared.Models.ServiceRequests;
using AlraNix.Shared.Models.ServiceRequestStatuses;
using AlraNix.Shared.Models.Storages;
using AlraNix.Shared.Models.Users;
using AlraNix.Shared.Models.WriteOffReasons;
using System.Linq.Expressions;
using LinqKit;

namespace AlraNix.Mvc.MvcControllers;

/// <summary>
/// Builds the short user-info view from the signed-in user's record; each call opens its own data
/// context.
/// </summary>
public class LayoutController : Controller
{
        public ActionResult GetUserInfoShort( IAlraNixIdentity identity)
        {
            using (var context = new AlraNixDataContext())
            {
                // First throws if no user row matches the identity's Id.
                var user = context.Users.First(p => p.Id == identity.Id);

                ViewBag.userName = user.Name;
                ViewBag.userLogin = user.Login;
                // Needs the Role loaded; if it isn't, this throws a NullReferenceException.
                ViewBag.roleName = user.Role.Name;
                // userEmail is set only for a non-empty address, so the view must allow it to be
                // absent.
                if (!string.IsNullOrEmpty(user.Email))
                    ViewBag.userEmail = user.Email;

                return View("GetUserInfoShort2");
            }
        }
}

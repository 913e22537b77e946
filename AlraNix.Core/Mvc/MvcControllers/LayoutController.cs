/*
 * Looks up the current user by identity id and hands name, login, role name and, if present, email
 * to the "GetUserInfoShort2" view through ViewBag.
 */
using Microsoft.AspNetCore.Mvc;
using AlraNix.Domain.Models;
using System.Linq;
using AlraNix.Security;
using System.Linq.Expressions;
using LinqKit;

namespace AlraNix.Mvc.MvcControllers;

public class LayoutController : Controller
{
        public ActionResult GetUserInfoShort( IAlraNixIdentity identity)
        {
            using (var context = new AlraNixDataContext())
            {
                // First throws when no user has this id instead of returning null.
                var user = context.Users.First(p => p.Id == identity.Id);

                ViewBag.userName = user.Name;
                ViewBag.userLogin = user.Login;
                ViewBag.roleName = user.Role.Name;
                // An empty or null email leaves userEmail unset, so the view reads it as null.
                if (!string.IsNullOrEmpty(user.Email))
                    ViewBag.userEmail = user.Email;

                return View("GetUserInfoShort2");
            }
        }
}

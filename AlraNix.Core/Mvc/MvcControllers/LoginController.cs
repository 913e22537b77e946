using System;
using System.Linq;
using System.Threading.Tasks;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.Security;
using AlraNix.Domain.Services;
using AlraNix.Domain.ViewModels;
using AlraNix.Helpers;
using AlraNix.Security;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace AlraNix.Mvc.MvcControllers
{
    /// <summary>
    /// Log-on page: login (or e-mail, phone) and password, LDAP when LDAPAuthentication is on, the
    /// mailed two-factor code when the twofactorauth setting is on; log-off.
    /// </summary>
    [AllowAnonymous]
    public class LoginController : Controller
    {
        private const string PendingUserKey = "LogOn2FaUserId";
        private const string ReturnUrlKey = "LogOnReturnUrl";
        private readonly AlraNixDataContext _dc;
        private readonly ILoginService _loginService;
        private readonly IUserPersister _userPersister;

        public LoginController(AlraNixDataContext dc, ILoginService loginService, IUserPersister userPersister)
        {
            _dc = dc;
            _loginService = loginService;
            _userPersister = userPersister;
        }

        [HttpGet]
        public IActionResult LogOn(string returnUrl)
        {
            if (User is IAlraNixPrincipal && User.Identity?.IsAuthenticated == true)
                return RedirectAfterLogOn(returnUrl);
            ViewBag.ReturnUrl = returnUrl;
            return View(new LogOnView { RememberMe = true });
        }

        [HttpPost]
        public async Task<IActionResult> LogOn(LogOnView model, string returnUrl)
        {
            ViewBag.ReturnUrl = returnUrl;
            var login = model.Login?.Trim() ?? string.Empty;
            var password = model.Password ?? string.Empty;
            User user = null;
            if (login.Length > 0 && password.Length > 0)
            {
                var where = _loginService.GetUserWhere(login, null);
                var hash = model.IsEncripted ? password : RequestHelper.MD5Encode(password);
                user = await _dc.Users.Where(where).FirstOrDefaultAsync(u => u.Password == hash && !u.IsArchive);
                if (user == null && ConfigurationHelper.AppSettings["LDAPAuthentication"]?.ToUpperInvariant() == "TRUE" && !model.IsEncripted)
                    user = _loginService.GetLdapUser(login, password, where);
            }
            if (user == null)
                return LogOnError(model, ResourceHelper.GeneralResource("Login", "WrongLoginOrPassword", "Wrong login or password"));
            if (user.BlockedTill.HasValue && user.BlockedTill.Value > DateTime.Now)
                return LogOnError(model, ResourceHelper.GeneralResource("Login", "UserBlocked", "The user is blocked"));

            if (await _loginService.Need2Fa(user.Id, model.RememberMe, _dc))
            {
                HttpContext.Session.SetInt32(PendingUserKey, user.Id);
                HttpContext.Session.SetString(ReturnUrlKey, returnUrl ?? string.Empty);
                return RedirectToAction(nameof(LogOnAuthenticator));
            }
            SignIn(user, model.RememberMe);
            return RedirectAfterLogOn(returnUrl);
        }

        /// <summary>Second step: the code mailed by LoginService.Need2Fa, valid for 10 minutes.</summary>
        [HttpGet]
        public IActionResult LogOnAuthenticator()
        {
            return HttpContext.Session.GetInt32(PendingUserKey).HasValue ? View() : RedirectToAction(nameof(LogOn));
        }

        [HttpPost]
        public async Task<IActionResult> LogOnAuthenticator(string code)
        {
            var userId = HttpContext.Session.GetInt32(PendingUserKey);
            if (!userId.HasValue)
                return RedirectToAction(nameof(LogOn));
            var user2Fa = _dc.GetUser2Fa(userId.Value);
            var user = await _dc.Users.FirstOrDefaultAsync(u => u.Id == userId.Value && !u.IsArchive);
            if (user == null || user2Fa == null || DateTime.Now > user2Fa.Date.AddMinutes(10) || user2Fa.Code != code?.Trim())
            {
                ModelState.AddModelError(string.Empty, ResourceHelper.GeneralResource("Login", "WrongCode", "Wrong or expired code"));
                return View();
            }
            _dc.ClearCacheByCacheKey("user2fa_" + user.Id);
            HttpContext.Session.Remove(PendingUserKey);
            var returnUrl = HttpContext.Session.GetString(ReturnUrlKey);
            HttpContext.Session.Remove(ReturnUrlKey);
            SignIn(user, user2Fa.RememberMe);
            return RedirectAfterLogOn(returnUrl);
        }

        public async Task<IActionResult> Logout()
        {
            await HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
            HttpContext.Session.Clear();
            return RedirectToAction(nameof(LogOn));
        }

        private void SignIn(User user, bool rememberMe)
        {
            _userPersister.SetPrincipal(new AlraNixPrincipal(new AlraNixIdentity(user, _dc), user.GetPermissions(_dc)), rememberMe);
        }

        private IActionResult LogOnError(LogOnView model, string message)
        {
            ModelState.AddModelError(string.Empty, message);
            model.Password = null;
            return View(model);
        }

        /// <summary>To the local returnUrl, else to the page the .ivp handler remembered, else to the task list.</summary>
        private IActionResult RedirectAfterLogOn(string returnUrl)
        {
            var remembered = HttpContext.Session.GetString("RedirectAfterLogin");
            HttpContext.Session.Remove("RedirectAfterLogin");
            if (!string.IsNullOrEmpty(returnUrl) && Url.IsLocalUrl(returnUrl))
                return LocalRedirect(returnUrl);
            if (!string.IsNullOrEmpty(remembered) && Url.IsLocalUrl(remembered))
                return LocalRedirect(Url.Content("~" + remembered));
            return RedirectToAction("Index", "Task");
        }
    }
}

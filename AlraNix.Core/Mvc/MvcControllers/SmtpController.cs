/*
 * Serves the SMTP settings screens. It saves and verifies server settings through
 * SmtpTableService, and runs an OAuth sign-in round trip. OAuthToken takes the provider callback
 * and redirects the code to the base URL carried in state. GetOAuthToken then exchanges that code
 * through OAuthAuthorizationService and caches the result under a fresh GUID. RefreshToken passes
 * a stored import mail account to the OAuth service and saves any changes.
 */
using AlraNix.Domain.Enums;
using AlraNix.Domain.Models;
using AlraNix.Domain.Services;
using AlraNix.Domain.ViewModels;
using AlraNix.Domain.ViewModels.Dto;
using AlraNix.Helpers;
using AlraNix.Mvc.Infrastructure.Attributes;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using System;
using System.Linq;
using System.Threading.Tasks;
using AlraNix.Common.Helpers;
using AlraNix.Security;

namespace AlraNix.Mvc.MvcControllers
{
    /// <summary>
    /// Every action needs the editsettings permission, except the two OAuth callbacks, which are
    /// marked AllowAnonymous.
    /// </summary>
    [PermissionAuthorize(Roles = "editsettings")]
    public class SmtpController : ResizableTableController<Smtp, SmtpViewModel, SmtpSubmitModel, ISmtp>
    {
        AlraNixDataContext _dc;
        SmtpTableService _service;
        ITableStateService _tableStateService;
        OAuthAuthorizationService _oauthService;
        IMemoryCache _cache;

        public SmtpController(SmtpTableService service, ITableStateService tableStateService, OAuthAuthorizationService oauthService, IMemoryCache cache, AlraNixDataContext dc)
            : base(tableStateService, service) 
        {
            _service = service;
            _tableStateService = tableStateService;
            _dc = dc;
            _oauthService = oauthService;
            _cache = cache;
        }

        [HttpPost]
        public override async Task<ActionResult> Save(SmtpSubmitModel submitModel, string returnAfterSave, IAlraNixIdentity identity)
        {
            try
            {
                // Failures come back as JSON with the exception message rather than an error
                // response, so the client script always gets a success flag.
                await _service.Update(submitModel, identity);

                return Json(new { success = true });
            }
            catch (Exception e)
            {
                return Json(new { success = false, error = e.Message });
            }
        }

        [AllowAnonymous]
        public ActionResult OAuthToken(string state, string code)
        {
            // State is expected as "{typeId}_{baseUrl}". A base URL containing an underscore
            // yields more than two parts and falls through to the empty view.
            var stateSplit = (state ?? "").Split("_", StringSplitOptions.RemoveEmptyEntries).ToList();

            string typeId = "";

            if (!string.IsNullOrEmpty(state) && stateSplit.Count == 2)
            {
                string url = stateSplit[1];
                typeId = stateSplit[0];

                // The trailing slash is trimmed so the path joins with a single slash. Code and
                // type are appended without URL encoding.
                url = url.TrimEnd('/') + "/smtp/GetOAuthToken?code=" + code + "&typeid=" + typeId;
                return Redirect(url);
            }

            return PartialView("OAuthToken", "");
        }

        [AllowAnonymous]
        public ActionResult GetOAuthToken(string typeId, string code)
        {
            try
            {
                // All three values come from the AppSettings:SmtpOAuth:{typeId} section.
                string redirectUri = ConfigurationHelper.Configuration.GetSection("AppSettings:SmtpOAuth:" + typeId)["RedirectUri"];
                string clientId = ConfigurationHelper.Configuration.GetSection("AppSettings:SmtpOAuth:" + typeId)["ClientId"];
                string clientSecret = ConfigurationHelper.Configuration.GetSection("AppSettings:SmtpOAuth:" + typeId)["ClientSecret"];

                // Parsing ignores case, so "gmail" and "Gmail" both match an enum member of that
                // name.
                if (Enum.TryParse(typeId, true, out SmtpTypeEnum smtpType))
                {
                    OAuthTokenDto res = _oauthService.AuthorizeUrlCallback(smtpType, clientId, clientSecret, code, redirectUri).GetAwaiter().GetResult();

                    // Only the GUID key reaches the view. The token DTO stays in server memory and
                    // expires after 30 minutes, so any later lookup must happen within that
                    // window.
                    string uid = Guid.NewGuid().ToString();
                    
                    _cache.Set(uid, res, TimeSpan.FromMinutes(30));

                    ViewBag.token = uid;

                    return PartialView("OAuthToken", res.default_email);
                }
                else
                {
                    ViewBag.token = "";
                }
            }
            catch { ViewBag.token = ""; }
            return PartialView("OAuthToken", "");
        }

        public void RefreshToken()
        {
            // The typeid value is read from the query or form and matched against
            // ImportMailAccounts.Id. If it does not parse, nothing is written to the response.
            if(int.TryParse(RequestHelper.QueryForm(Request, "typeid"), out int typeId))
            {
                using (AlraNixDataContext dc = new())
                {
                    var importMail = dc.ImportMailAccounts.FirstOrDefault(s => s.Id == typeId);
                    var res = _oauthService.RefreshToken(importMail).GetAwaiter().GetResult();
                    // Changes are submitted on the same context that loaded importMail, so edits
                    // the service makes to that tracked entity are persisted.
                    dc.SubmitChanges();
                    Response.WriteAsync(res.ToString()).Wait();
                }
            } 
        }

        [HttpPost]
        public async Task<ActionResult> VerifySmtpServer(SmtpSubmitModel submitModel)
        {
            try
            {
                // The service's boolean result becomes the success flag, and thrown errors are
                // reported by message.
                bool result = await _service.VerifySmtpServer(submitModel);
                return Json(new { success = result, error = "" });
            }
            catch (Exception e)
            {
                return Json(new { success = false, error = e.Message });
            }
        }

    }
}

/*
 * Answers an anonymous site health check and serves the captcha image. CheckSite reads a login and
 * password from the request and looks the user up in the database. When LDAP authentication is
 * enabled in app settings and the database has no match, it asks the injected login service
 * instead. With no credentials it only checks that some user exists. A systemInformation parameter
 * appends pipe-separated API, tariff, executor-limit and two-factor fields, and the status and
 * HTTPS flag are written straight to the response as text.
 */
using System;
using System.Web;
using System.Linq;
using System.Security.Claims;

using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using AngleSharp.Html.Parser;

using AlraNix.Helpers;
using AlraNix.Security;

using AlraNix.Common.Helpers;

using AlraNix.Domain;
using AlraNix.Domain.Models;

using AlraNix.Web.Infrastructure;
using AlraNix.Mvc.Infrastructure;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;

using Microsoft.AspNetCore.Mvc;


using System.Security.Cryptography;

using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using LinqKit;
using Microsoft.EntityFrameworkCore;
using SixLabors.ImageSharp;
using System.Threading.Tasks;
using AlraNix.Domain.Services;
using Microsoft.Extensions.Primitives;
using AngleSharp.Common;

namespace AlraNix.Mvc.MvcControllers
{
    public class AspxController : Controller
    {
        /// <summary>
        /// Injected login service, used for the LDAP lookup and the two-factor check.
        /// </summary>
        private ILoginService _loginService;

        public AspxController(ILoginService loginService)
        {
            _loginService = loginService;
        }

        [AllowAnonymous]
        public async System.Threading.Tasks.Task CheckSite()
        {
            bool isHttps = this.Request.IsHttps;

            string statusString = "";

            // LDAP fallback is on only when the setting equals "true" in any letter case; a
            // missing or empty setting turns it off.
            bool ldapAuthentication = !string.IsNullOrEmpty(ConfigurationHelper.AppSettings["LDAPAuthentication"]) && ConfigurationHelper.AppSettings["LDAPAuthentication"].ToUpperInvariant() == "TRUE";

            // Missing values become empty strings before trimming, so whitespace-only input counts
            // as absent below.
            string name = (string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "login")) ? String.Empty : RequestHelper.QueryForm(Request, "login")).Trim();
            string password = (string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "password")) ? String.Empty : RequestHelper.QueryForm(Request, "password")).Trim();

            // Stays null unless the credentials matched, so the 2FA field reports False whenever
            // no login succeeded.
            User validUser = null;

            try
            {
                using (var dc = new AlraNixDataContext())
                {
                    if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(password))
                    {
                        // The login matches regardless of case, while the password must match
                        // exactly.
                        var user = await dc.Users.FirstOrDefaultAsync(x => x.Login.ToUpper() == name.ToUpper() && x.Password == password);
                        if (user == null && ldapAuthentication)
                        {
                            user = _loginService.GetLdapUser(name, password);
                        }
                        if (user == null)
                        {
                            statusString = "wrong password";
                        }
                        else
                        {
                            statusString = "OK";
                            validUser = user;
                        }
                    }
                    else
                    {
                        // Without both credentials the check only proves the database is reachable
                        // and holds at least one user.
                        var user = dc.Users.FirstOrDefault();
                        statusString = user != null ? "OK" : "Отсутсвует пользователи в БД";
                    }

                    // Any non-empty systemInformation value turns on the extra fields.
                    if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "systemInformation")))
                    {
                        var isApiInclude = dc.SystemFields.Any(x => x.Key.ToLower() == "includeapi" && x.Value.ToLower() == "true");
                        // Enum.Parse ignores case here; a missing or unknown tariffplan setting
                        // throws, and the catch block then writes that exception message as the
                        // status.
                        var tariff = (TariffPlan)Enum.Parse(typeof(TariffPlan), ConfigurationHelper.AppSettings["tariffplan"], true);
                        var field = await dc.SystemFields.FirstOrDefaultAsync(x => x.Key.ToLower() == "maxexecutors");
                        string maxExecutorsField = field == null ? "" : field.Value;
                        // Enterprise and Professional always show the localized no-limit text;
                        // other plans use a stored maxexecutors value when present, else a
                        // per-plan default. For example, SaaS with no stored value gives "5", and
                        // an unlisted plan gives an empty string.
                        string maxExecutors = tariff == TariffPlan.Enterprise || tariff == TariffPlan.Professional ? ResourceHelper.GeneralResource("SystemInfo.NoLimits") :
                               !string.IsNullOrEmpty(maxExecutorsField) ? maxExecutorsField :
                               tariff == TariffPlan.FreeLance ? "1" :
                               tariff == TariffPlan.Free ? "3" :
                               tariff == TariffPlan.SaaS ? "5" :
                               tariff == TariffPlan.SaaSPlus ? "50" : "";
                        // Example: a correct login on Free, API not included and no stored limit
                        // yields "OK|APIInclude:False|Tariff:Free|MaxExecutors:3|2FA:False|" when
                        // the service needs no 2FA.
                        statusString = $"{(string.IsNullOrEmpty(statusString) ? "" : statusString + "|")}APIInclude:{isApiInclude}|Tariff:{tariff}|MaxExecutors:{maxExecutors}|2FA:{await Need2Fa(dc, validUser)}|";
                    }

                }

                Response.ContentType = "text/html;charset=utf-8";
                // The output is "Status: <status>", a newline, then "HTTPS:True" or "HTTPS:False".
                Response.WriteAsync($"Status: {statusString} {Environment.NewLine}HTTPS:{isHttps}").Wait();

            }
            catch (Exception ex)
            {
                Response.ContentType = "text/html;charset=utf-8";
                Response.WriteAsync($"Status: {ex.Message} {Environment.NewLine}HTTPS:{isHttps}").Wait();
            }

        }

        /// <summary>
        /// The captcha image of the public forms (was Captcha.aspx); its text is kept in the session.
        /// </summary>
        [AllowAnonymous]
        [Route("Captcha")]
        public ActionResult Captcha()
        {
            return new CaptchaResult();
        }

        /// <summary>
        /// Returns false for a null user without calling the service, so the service is only asked
        /// about a real user id.
        /// </summary>
        private async Task<bool> Need2Fa(AlraNixDataContext dc, User user)
        {
            return user != null && await _loginService.Need2Fa(user.Id, true, dc);
        }

    }
}

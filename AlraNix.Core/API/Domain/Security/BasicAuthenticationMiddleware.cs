/*
 * Middleware that signs API callers in from HTTP Basic credentials and turns later redirects into
 * JSON 401 or 403 replies. Requests that already hold an AlraNixPrincipal, or lack a Basic header,
 * pass straight on. Otherwise the credentials are checked against stored users, with an optional
 * LDAP fallback, and a match becomes the principal on the thread and the HttpContext. After the
 * pipeline runs, that principal decides whether a 302 becomes a 403 or a 401.
 */
using AlraNix.Domain.Models;
using AlraNix.Domain.Security;
using AlraNix.Helpers;
using Microsoft.AspNetCore.Http;
using System;
using System.Globalization;
using System.Linq;
using System.Security.Claims;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AlraNix.Domain.Services;
using System.Security.Principal;
using AlraNix.Common.Helpers;
using Task = System.Threading.Tasks.Task;

namespace AlraNix.API.Domain.Security
{
    public class BasicAuthenticationMiddleware
    {
        private const string Realm = "AlraNix API";
        private readonly RequestDelegate _next;

        public BasicAuthenticationMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task Invoke(HttpContext context)
        {
            // A principal set earlier skips both Basic parsing and the 302 rewrite below.
            if (context?.User is AlraNixPrincipal)
            {
                await _next.Invoke(context);
                return;
            }

            string authHeader = context.Request.Headers["Authorization"];
            // The prefix test is case-sensitive. With no header, or another scheme, the request
            // continues anonymously rather than being refused here.
            if (authHeader != null && authHeader.StartsWith("Basic"))
            {
                var adUser = context.Request.Headers["ADUser"];

                if (!AuthenticateUser(
                       authHeader.Substring("Basic".Length).Trim(), adUser))
                {
                    // Return authentication error
                    context.Response.Headers
                        .Add("WWW-Authenticate",
                            $"Basic realm=\"{Realm}\"");
                    // A failed Basic attempt ends the request here, and the next middleware is
                    // never called.
                    context.Response.StatusCode = 401;
                    context.Response.ContentType = "application/json";
                    await context.Response.WriteAsync("{\"Message\": \"Authorization has been denied for this request.\"}");
                    return;
                }
            }

            await _next.Invoke(context);
            // Any 302 from later middleware is turned into a status code, and its Location header
            // is dropped so clients are not redirected.
            if (context.Response.StatusCode == 302)
            {
                // A signed-in caller was refused a role (forbid), anyone else needs to sign in.
                context.Response.StatusCode = context.User is AlraNixPrincipal ? 403 : 401;
                context.Response.Headers.Remove("Location");
                context.Response.Headers
                    .Add("WWW-Authenticate",
                        $"Basic realm=\"{Realm}\"");
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync("{\"Message\": \"Authorization has been denied for this request.\"}");
            }
        }

        /// <summary>
        /// Returns true only when a user is found and set as principal. No colon, an empty name, no
        /// match or malformed Base64 all give false.
        /// </summary>
        private static bool AuthenticateUser(string credentials, string aduser)
        {
            try
            {
                // The LDAP fallback needs the LDAPAuthentication setting to equal "true" in any
                // letter case, and a missing setting leaves it off.
                var ldapAuthentication = ConfigurationHelper.AppSettings["LDAPAuthentication"]?.ToUpperInvariant() == "TRUE";

                using var db = new AlraNixDataContext();
                User user = null;

                // Malformed Base64 throws FormatException, which the catch turns into false.
                credentials = Encoding.UTF8.GetString(Convert.FromBase64String(credentials));
                // Only the first colon splits, so passwords may contain colons: "Bob :x:y" gives
                // name "bob" and password "x:y".
                int separator = credentials.IndexOf(':');
                if (separator > 0)
                {
                    var name = credentials.Substring(0, separator)
                        .Trim()
                        .ToLower();
                    var password = credentials.Substring(separator + 1)
                        .Trim();
                    
                    var passwordEncoded = RequestHelper.MD5Encode(password);
                    user = db.Users
                        .FirstOrDefault(
                            u => u.Login.ToLower() == name
                                && u.Password == passwordEncoded
                                && !u.IsArchive);

                    // LDAP runs only after the local lookup fails, and never with a blank
                    // password.
                    if (user is null && ldapAuthentication && !string.IsNullOrWhiteSpace(password))
                    {
                        var loginService = new LoginService(db, new SettingsService(), null);

                        user = loginService.GetLdapUser(name, password, null);
                    }
                }

                if (user is not null)
                {
                    var identity = new AlraNixIdentity(user, db);
                    // Culture follows the user's language for the rest of the work on this thread.
                    Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture(identity.Language);
                    Thread.CurrentThread.CurrentUICulture = CultureInfo.CreateSpecificCulture(identity.Language);
                    SetPrincipal(new AlraNixPrincipal(identity,
                        user.GetPermissions(db)));
                    return true;
                }
            }
            catch (FormatException)
            {
            }
            return false;
        }

        private static void SetPrincipal(ClaimsPrincipal principal)
        {
            Thread.CurrentPrincipal = principal;
            if (AppServicesHelper.HttpContext_Current != null)
            {
                AppServicesHelper.HttpContext_Current.User = principal;
            }
        }
    }
}

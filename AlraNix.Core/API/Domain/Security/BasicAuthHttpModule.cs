/*
 * Authenticates API requests from an HTTP Basic Authorization header and installs the resulting
 * principal for the request. On AuthenticateRequest, requests whose URL has an "api" segment and
 * carry a basic-scheme Authorization header are passed to AuthenticateUser. AuthenticateUser
 * resolves a User and sets both Thread.CurrentPrincipal and HttpContext.User. On EndRequest, 401
 * responses to the same URLs get a WWW-Authenticate challenge naming the realm.
 */
using AlraNix.Domain.Models;
using System;
using System.Globalization;
using System.Linq;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Mvc;
using System.Configuration;
using AlraNix.Domain.Security;
using System.Security.Principal;
using AlraNix.Domain.Services;


namespace AlraNix.API.Domain.Security
{
    public class BasicAuthHttpModule : IHttpModule
    {
        /// <summary>
        /// Realm name sent in the challenge header added by OnApplicationEndRequest.
        /// </summary>
        private const string Realm = "AlraNix API";

        #region Implementation of IHttpModule

        /// <summary>
        /// Initializes a module and prepares it to handle requests.
        /// </summary>
        /// <param name="context">An <see cref="T:System.Web.HttpApplication"/> that provides access to the methods, properties, and events common to all application objects within an ASP.NET application 
        ///                 </param>
        public void Init(HttpApplication context)
        {
            // Register event handlers
            context.AuthenticateRequest += OnApplicationAuthenticateRequest;
            context.EndRequest += OnApplicationEndRequest;
        }

        /// <summary>
        /// Sets the principal on both the thread and the current HttpContext; the HttpContext
        /// assignment is skipped when there is no current request context.
        /// </summary>
        private static void SetPrincipal(IPrincipal principal)
        {
            Thread.CurrentPrincipal = principal;
            if (HttpContext.Current != null)
            {
                HttpContext.Current.User = principal;
            }
        }

        /// <summary>
        /// Tries, in order, an AD lookup, a login and password match against the data context and,
        /// when enabled, an LDAP lookup; if none yields a user, this method sets no principal.
        /// </summary>
        private static void AuthenticateUser(string credentials, string aduser)
        {
            try
            {

                // The AD path applies only when the ADUser header is present and the
                // apiAdUserAuthorization setting is non-empty.
                var ad = !string.IsNullOrEmpty(aduser) && !string.IsNullOrEmpty(ConfigurationManager.AppSettings["apiAdUserAuthorization"]);

                bool LDAPAuthentication = ConfigurationManager.AppSettings["LDAPAuthentication"]?.ToUpperInvariant() == "TRUE";

                var _context = DependencyResolver.Current.GetService<AlraNixDataContext>();

                User user = null;

                if (ad == true)
                {
                    // Here the Basic parameter is compared as raw, undecoded text to the
                    // configured setting; the user is then matched by ADGuid text against the
                    // upper-cased header value.
                    if (credentials.Trim() == ConfigurationManager.AppSettings["apiAdUserAuthorization"])
                    {
                        user = _context.Users.FirstOrDefault(x => x.IsArchive == false && x.ADGuid.ToString() == aduser.ToUpper()); ;
                    }
                }

                if (user == null)
                {
                    var encoding = Encoding.UTF8;
                    // A parameter that is not valid base64 throws FormatException, which the catch
                    // below swallows. For example, decoded text "bob:pa:ss" splits at the first
                    // colon into name "bob" and password "pa:ss".
                    credentials = encoding.GetString(Convert.FromBase64String(credentials));

                    var separatorIndex = credentials.IndexOf(':');
                    // A colon at index 0 (empty name) or no colon at all leaves user null.
                    if (separatorIndex > 0)
                    {
                        var name = credentials.Substring(0, separatorIndex);
                        var password = credentials.Substring(separatorIndex + 1);

                        user = _context.Users.FirstOrDefault(u => u.Login == name && u.Password == AuthHelper.MD5Encode(password) && u.IsArchive == false);

                        if (user == null)
                        {
                            // LDAP is consulted only after the local login and password match
                            // fails.
                            if(LDAPAuthentication)
                            {

                                var loginService = new LoginService(_context, new SettingsService());
                                user = loginService.GetLdapUser(name, password, null);
                            }
                        }
                    }
                }

                if (user != null)
                {

                    var alraNixIdentity = new AlraNixIdentity(user, _context);

                    // Culture for the rest of the request thread comes from the identity's
                    // Language.
                    Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture(alraNixIdentity.Language);
                    Thread.CurrentThread.CurrentUICulture = CultureInfo.CreateSpecificCulture(alraNixIdentity.Language);

                    SetPrincipal(new AlraNixPrincipal(alraNixIdentity, user.GetPermissions(_context)));
                }

    
            }
            catch (FormatException)
            {
                // Credentials were not formatted correctly.
            }
        }

     
        private static void OnApplicationAuthenticateRequest(object sender, EventArgs e)
        {
            var request = HttpContext.Current.Request;

            var authHeader = request.Headers["Authorization"];
            var adUser = request.Headers["ADUser"];

            // Segments are compared upper-cased, so "/Api/" and a trailing "/api" both match;
            // requests without an Authorization header are left untouched.
            if (request.Url.Segments.Select(s => s.ToUpperInvariant()).Any(s => s == "API/" || s == "API") && authHeader != null)
            {
                var authHeaderVal = AuthenticationHeaderValue.Parse(authHeader);

                // RFC 2617 sec 1.2, "scheme" name is case-insensitive
                if (authHeaderVal.Scheme.Equals("basic", StringComparison.OrdinalIgnoreCase) &&
                    authHeaderVal.Parameter != null)
                {
                    AuthenticateUser(authHeaderVal.Parameter, adUser);
                }

            }
        }

        private static void OnApplicationEndRequest(object sender, EventArgs e)
        {
            var response = HttpContext.Current.Response;

            // The challenge is added only to API URLs whose response ended with status 401.
            if (HttpContext.Current.Request.Url.Segments.Select(s => s.ToUpperInvariant()).Any(s => s == "API/" || s == "API") && response.StatusCode == 401)
            {
                response.AddHeader("WWW-Authenticate", $"Basic realm=\"{Realm}\"");
            }

        }

        #endregion

        #region Implementation of IDisposable

        /// <summary>
        /// Disposes of the resources (other than memory) used by the module that implements <see cref="T:System.Web.IHttpModule"/>.
        /// </summary>
        public void Dispose()
        {
        }
        #endregion
    }
}

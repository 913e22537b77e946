using System.Security.Claims;
using AlraNix.Security;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http;

namespace AlraNix.Domain.Security
{
    /// <summary>
    /// Keeps the principal in the authentication cookie (ticket in the session store); rememberMe
    /// makes the cookie persistent. GetPrincipal gives the current user when its identity is a T.
    /// </summary>
    public class FormsAuthenticationUserPersister<T> : IUserPersister where T : IAlraNixIdentity
    {
        private readonly IHttpContextAccessor _httpContextAccessor;

        public FormsAuthenticationUserPersister(IHttpContextAccessor httpContextAccessor)
        {
            _httpContextAccessor = httpContextAccessor;
        }

        public void SetPrincipal(ClaimsPrincipal user, bool rememberMe)
        {
            var http = _httpContextAccessor.HttpContext;
            http.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, user,
                new AuthenticationProperties { IsPersistent = rememberMe }).GetAwaiter().GetResult();
            http.User = user;
        }

        public ClaimsPrincipal GetPrincipal()
        {
            var user = _httpContextAccessor.HttpContext?.User;
            return user?.Identity is T ? user : null;
        }
    }
}

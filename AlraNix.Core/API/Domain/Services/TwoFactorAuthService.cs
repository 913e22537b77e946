using System;
using AlraNix.Domain.Models;
using AlraNix.Domain.Services;
using AlraNix.Security;

namespace AlraNix.API.Domain.Services
{
    /// <summary>
    /// The code mailed at sign-in (LoginService.Need2Fa) and its check, as on the LogOnAuthenticator form.
    /// </summary>
    public class TwoFactorAuthService : ITwoFactorAuthService
    {
        private readonly ILoginService _loginService;

        public TwoFactorAuthService(ILoginService loginService)
        {
            _loginService = loginService;
        }

        public System.Threading.Tasks.Task<bool> Need2Fa(IAlraNixIdentity identity, AlraNixDataContext dc)
        {
            return _loginService.Need2Fa(identity.Id, false, dc);
        }

        public bool Check2FaKey(IAlraNixIdentity identity, AlraNixDataContext dc, string key)
        {
            var user2Fa = dc.GetUser2Fa(identity.Id);
            if (user2Fa == null || DateTime.Now > user2Fa.Date.AddMinutes(10) || user2Fa.Code != key?.Trim())
                return false;
            dc.ClearCacheByCacheKey("user2fa_" + identity.Id);
            return true;
        }
    }
}

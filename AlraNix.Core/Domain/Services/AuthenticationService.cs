/*
 * Checks credentials: true when some user has exactly this login and a stored Password equal to
 * RequestHelper.MD5Encode of the given password.
 */
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using System.Linq;

namespace AlraNix.Domain.Services
{
    public class AuthenticationService : IAuthenticationService
    {
        public bool IsAuthenticated(string login, string password)
        {
            using (var dc = new AlraNixDataContext())
            {
                return dc.Users.Any(u => u.Login == login && u.Password == RequestHelper.MD5Encode(password));
            }
        }
    }
}

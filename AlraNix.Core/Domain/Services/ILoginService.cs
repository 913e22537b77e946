/*
 * Resolves users at login. A user can come from a Windows claims identity or from LDAP
 * credentials. GetLoginStringType classifies a login string, and GetUserWhere turns a login and
 * that type into a user predicate. Need2Fa decides asynchronously whether a second factor is
 * needed.
 */
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using System.Linq.Expressions;
using System.Security.Claims;
using System.Threading.Tasks;
using AlraNix.Domain.Enums;

namespace AlraNix.Domain.Services
{
    public interface ILoginService
    {
        WindowsAuthorizationResult GetUserByIdentity(ClaimsIdentity identity);

        /// <summary>
        /// whereUser is an expression tree rather than a delegate, so a query provider can
        /// translate it; it defaults to null.
        /// </summary>
        User GetLdapUser(string login, string password, Expression<System.Func<User, bool>> whereUser = null);

        LoginStringType GetLoginStringType(string login);
        Expression<System.Func<User, bool>> GetUserWhere(string login, LoginStringType? loginStringType);
        Task<bool> Need2Fa(int identityId, bool rememberMe, AlraNixDataContext dc);
    }
}

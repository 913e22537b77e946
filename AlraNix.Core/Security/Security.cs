/*
 * Security contracts: a persister that stores and restores the claims principal, a principal
 * exposing role names, and an identity carrying user, company, locale and database fields.
 */
using System.Security.Claims;
using System.Security.Principal;

namespace AlraNix.Security;

public interface IUserPersister {
    void SetPrincipal(ClaimsPrincipal user, bool rememberMe);
    ClaimsPrincipal GetPrincipal();
}

public interface IAlraNixPrincipal : IPrincipal
{
    string[] Roles { get; }
};

public interface IAlraNixIdentity:IIdentity
{
    int Id { get; set; }
    int RoleId { get; set; }
    int CompanyId { get; set; }
    string TimeZoneId { get; set; }
    string Language { get; set; }
    string Login { get; set; }
    string Password { get; set; }
    decimal? Rate { get; set; }
    string DbName { get; set; }
}

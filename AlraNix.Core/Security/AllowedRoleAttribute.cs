/*
 * Role-based access attribute: a caller passes when the roles include "all", or when a user
 * identity is given and the current HTTP principal is in any listed role.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Http;

namespace AlraNix.Security;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, Inherited = true)]
public class AllowedRoleAttribute : SecurityAttribute
{
    public string[] Roles;

    public AllowedRoleAttribute(params string[] roles)
    {
        Roles = new string[roles.Length];
        roles.CopyTo(Roles, 0);
    }

    public override bool IsOK(IAlraNixIdentity? user)
    {
        var http = new HttpContextAccessor().HttpContext;
        if (http == null)
        {
            throw new InvalidOperationException("HttpContext is null");
        }
        // The identity only needs to be non-null, since roles are read from the HTTP principal;
        // "all" matches case-sensitively.
        return Roles.Contains("all") || (user != null && Roles.Any(role => http.User.IsInRole(role)));
    }
}

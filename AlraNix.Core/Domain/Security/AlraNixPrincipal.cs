using System;
using System.Linq;
using System.Security.Claims;
using AlraNix.Security;

namespace AlraNix.Domain.Security
{
    /// <summary>
    /// The signed-in user with the permission aliases of the user's role; IsInRole(alias) is true
    /// when the role holds that permission.
    /// </summary>
    public class AlraNixPrincipal : ClaimsPrincipal, IAlraNixPrincipal
    {
        public AlraNixPrincipal(IAlraNixIdentity identity, string[] roles) : base(identity)
        {
            Roles = roles ?? Array.Empty<string>();
        }

        public string[] Roles { get; }

        public override bool IsInRole(string role) =>
            role != null && Roles.Any(r => string.Equals(r, role, StringComparison.OrdinalIgnoreCase));
    }
}

using System.Security.Claims;
using System.Threading.Tasks;
using AlraNix.Domain.Models;
using AlraNix.Security;
using Microsoft.AspNetCore.Authentication;
using Microsoft.EntityFrameworkCore;

namespace AlraNix.Domain.Security
{
    /// <summary>
    /// Turns an authenticated plain principal (a cookie ticket read back without the session store)
    /// into an AlraNixPrincipal, from the user id claim; an AlraNixPrincipal passes unchanged.
    /// </summary>
    public class ClaimsTransformer : IClaimsTransformation
    {
        private readonly AlraNixDataContext _dc;

        public ClaimsTransformer(AlraNixDataContext dc)
        {
            _dc = dc;
        }

        public async Task<ClaimsPrincipal> TransformAsync(ClaimsPrincipal principal)
        {
            if (principal is IAlraNixPrincipal || principal?.Identity?.IsAuthenticated != true
                || !int.TryParse(principal.FindFirst(ClaimTypes.NameIdentifier)?.Value, out var userId))
                return principal;
            var user = await _dc.Users.FirstOrDefaultAsync(u => u.Id == userId && !u.IsArchive);
            return user == null ? principal : new AlraNixPrincipal(new AlraNixIdentity(user, _dc), user.GetPermissions(_dc));
        }
    }
}

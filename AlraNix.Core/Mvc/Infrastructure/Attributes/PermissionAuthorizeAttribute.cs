using System.Linq;
using System.Reflection;
using AlraNix.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;

namespace AlraNix.Mvc.Infrastructure.Attributes
{
    /// <summary>
    /// Signed-in users only; Roles is a comma list of permission aliases, any one of which admits.
    /// Also enforces the Security attributes (AllowedRole...) of the controller and the action, as the
    /// .ivp handler does; [AllowAnonymous] lets everyone through.
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.Class | System.AttributeTargets.Method, AllowMultiple = true, Inherited = true)]
    public class PermissionAuthorizeAttribute : AuthorizeAttribute, IAuthorizationFilter
    {
        public void OnAuthorization(AuthorizationFilterContext context)
        {
            if (context.ActionDescriptor is not ControllerActionDescriptor action
                || context.ActionDescriptor.EndpointMetadata.OfType<IAllowAnonymous>().Any())
                return;
            var identity = context.HttpContext.User?.Identity as IAlraNixIdentity;
            var ok = action.ControllerTypeInfo.GetCustomAttributes<SecurityAttribute>(true)
                .Concat(action.MethodInfo.GetCustomAttributes<SecurityAttribute>(true))
                .All(a => a.IsOK(identity));
            if (!ok)
                context.Result = identity == null ? new ChallengeResult() : new ForbidResult();
        }
    }
}

using System.Threading.Tasks;
using AlraNix.Security;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace AlraNix.Domain.Binders
{
    public class AlraNixIdentityModelBinder : IModelBinder
    {
        public Task BindModelAsync(ModelBindingContext bindingContext)
        {
            // If the request user is not an IAlraNixPrincipal, binding still succeeds with null.
            var user = bindingContext.HttpContext.User as IAlraNixPrincipal;
            bindingContext.Result = ModelBindingResult.Success(user?.Identity);
            return Task.CompletedTask;
        }
    }
}

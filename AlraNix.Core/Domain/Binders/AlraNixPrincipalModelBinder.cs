using System.Threading.Tasks;
using AlraNix.Security;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace AlraNix.Domain.Binders
{
    public class AlraNixPrincipalModelBinder : IModelBinder
    {
        public Task BindModelAsync(ModelBindingContext bindingContext)
        {
            // Succeeds with null when the current user is not an IAlraNixPrincipal.
            var user = bindingContext.HttpContext.User as IAlraNixPrincipal;
            bindingContext.Result = ModelBindingResult.Success(user);
            return Task.CompletedTask;
        }
    }
}

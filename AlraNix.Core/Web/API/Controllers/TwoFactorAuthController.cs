using System;
using System.Net;
using System.Threading.Tasks;
using AlraNix.API.Domain.Services;
using AlraNix.Domain.Exceptions;
using AlraNix.Web.API.Controllers.Base;
using Microsoft.AspNetCore.Mvc;
using AlraNix.Security;
using AlraNix.Domain.Models;
namespace AlraNix.Web.API.Controllers
{
    //Контроллер двухфакторной аутентификации
    public class TwoFactorAuthController: BaseController<ITwoFactorAuthService>
    {
        public TwoFactorAuthController(ITwoFactorAuthService service, AlraNixDataContext dc)
            : base(service, dc) { }

        [HttpGet("{id}")]
        public IActionResult Get(string id)
        {
            var result = false;
            // This local principal is built from User and hides any inherited member with the same
            // name; if User is not an IAlraNixPrincipal, the cast gives null and this line throws
            // before the try.
            IAlraNixIdentity principal = (User as IAlraNixPrincipal).Identity as IAlraNixIdentity;
            try
            {
                // The route id is passed to the service as the key to check, and the answer is
                // sent as true or false.
                result = Service.Check2FaKey(principal, DataContext, id);
            }
            catch (Exception ex)
            {
                throw new HttpResponseException(HttpStatusCode.BadRequest, ex.Message);
            }

            return Ok(result);
            
        }

        [HttpGet]
        public async Task<IActionResult> Get()
        {
            var need = false;
            // This cast is done outside the try, so a failure here is not turned into a 400.
            IAlraNixIdentity principal = (User as IAlraNixPrincipal).Identity as IAlraNixIdentity;
            try
            {
               need = await Service.Need2Fa(principal, DataContext);
            }
            catch (Exception ex)
            {
                throw new HttpResponseException(HttpStatusCode.BadRequest, ex.Message);
            }

            return Ok(need);

        }

    }
}

/*
 * Takes a UserDeviceEdit from a JSON body and passes it, with the current identity and data
 * context, to the push service's AddTestPush. It answers 201 on success.
 */
using AlraNix.API.Domain.Models.Edits;
using AlraNix.API.Domain.Services;

using AlraNix.Domain.Models;
using AlraNix.Domain.Exceptions;
using AlraNix.Web.API.Controllers.Base;

using System;
using System.Net;
using Microsoft.AspNetCore.Mvc;

namespace AlraNix.Web.API.Controllers
{
    public class PushController : BaseController<IPushService>
    {
        public PushController(IPushService service, AlraNixDataContext dc) : base(service, dc) { }

        [HttpPost]
        public IActionResult Post([FromBody] UserDeviceEdit model)
        {
            try
            {
                Service.AddTestPush(identity, DataContext, model);
                return CreateResponse(HttpStatusCode.Created);
            }
            catch (Exception ex)
            {
                throw new HttpResponseException(HttpStatusCode.BadRequest, "It wasn't succeeded to add push-notification.", ex.Message);
            }
        }
    }
}

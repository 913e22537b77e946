/*
 * Stores and removes push tokens for the current user's devices: POST adds a token from the body
 * and answers 201, and GET with a device type and token deletes the matching one. Service failures
 * become 400 responses carrying the exception message.
 */
using System;
using System.Net;
using AlraNix.API.Domain.Models.Edits;
using AlraNix.API.Domain.Services;
using AlraNix.Domain.Exceptions;
using AlraNix.Web.API.Controllers.Base;
using Microsoft.AspNetCore.Mvc;
using AlraNix.Domain.Models;
namespace AlraNix.Web.API.Controllers
{
    //Контроллер, который сохраняет и удаляет пуш токены устройств текущего пользователя
    public class TokenController: BaseController<ITokenService>
    {
        public TokenController(ITokenService service, AlraNixDataContext dc) : base(service, dc) {}

        [HttpPost]
        public IActionResult Post([FromBody] UserDeviceEdit model)
        {
            try
            {
                Service.AddToken(identity, DataContext, model);
                return CreateResponse(HttpStatusCode.Created);
            }
            catch (Exception ex)
            {
                throw new HttpResponseException(HttpStatusCode.BadRequest,
                    "It wasn't succeeded to create token.", ex.Message);
            }
        }

        [HttpGet]
        public bool Get(string deviceType, string token)
        {
            var result = true;
            try
            {
                // The service reports whether a token was removed; false is treated as no match
                // for this user and gives the 404 below.
                result = Service.DeleteToken(identity, DataContext, deviceType, token);
            }
            catch (Exception ex)
            {
                throw new HttpResponseException(HttpStatusCode.BadRequest,
                    "It wasn't succeeded to delete token.", ex.Message);
            }

            if (!result)
            {
                throw new HttpResponseException(HttpStatusCode.NotFound,
                    "Token was not found for current user.");
            }

            CreateResponse(HttpStatusCode.OK);
            // Reached only after a successful delete, so the body returned here is always true.
            return result;
        }
    }
}

/*
 * Takes an AddUserModel through a POST limited to the editallservices role and passes it, with the
 * current principal, to the service's AddUser. A valid non-null model answers 201 on success and
 * 400 with the exception message on failure. A null model or invalid model state answers 400
 * without calling the service.
 */
using AlraNix.API.Domain.Models.Edits;
using AlraNix.API.Domain.Services;
using AlraNix.Domain.Models;
using AlraNix.Domain.Exceptions;
using AlraNix.Web.API.Controllers.Base;

using System;
using System.Linq;
using System.Net;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace AlraNix.Web.API.Controllers
{
    public class ServiceUserController : BaseController<IServiceUserService>
    {
        public ServiceUserController(IServiceUserService service, AlraNixDataContext dc) : base(service, dc) { }

        /// <summary>
        /// Role-based authorization runs before the action, so callers without editallservices
        /// never reach the model checks.
        /// </summary>
        [Authorize(Roles = "editallservices")]
        [HttpPost]
        public IActionResult Post([FromBody]AddUserModel model)
        {
            IActionResult result;

            // The null model is tested together with ModelState. In the else branch, the null case
            // is reported first with its own message.
            if (ModelState.IsValid && model != null)
            {
                try
                {
                    Service.AddUser(DataContext, principal, model);
                    result = CreateResponse(HttpStatusCode.Created);
                }
                catch (Exception ex)
                {
                    result = HttpResponseMessage(HttpStatusCode.BadRequest, "Возникла ошибка при добавлении. Причина: " + ex.Message);
                }
            }
            else
            {
                if (model == null)
                {
                    return HttpResponseMessage(HttpStatusCode.BadRequest, "В запросе нет данных.");
                }
                if (!ModelState.IsValid)
                {
                    // Flattens all errors from every model-state entry, preferring ErrorMessage
                    // and falling back to the exception message or empty text. For example, two
                    // invalid fields produce "first, second" after the fixed prefix.
                    var messages = System.Linq.Enumerable.ToList(ModelState.Values.SelectMany(item => item.Errors, (item, error) =>
                    {
                        return string.IsNullOrEmpty(error.ErrorMessage) ? (error.Exception != null ? error.Exception.Message : "") : error.ErrorMessage;
                    }));
                    return HttpResponseMessage(HttpStatusCode.BadRequest, "Возникла ошибка при добавлении. Причина: " + string.Join(", ", messages));
                }
                return HttpResponseMessage(HttpStatusCode.BadRequest, "Возникла ошибка при добавлении. Причина не известна. Обратитесь к разработчикам. Код ошибки: 5BAED248-395E-4B19-834F-BA7C327D3C3F");
            }
            return result;
        }
    }
}

/*
 * Takes an AddCompanyModel through a POST limited to the editallservices role. A non-null model
 * with valid state goes to the service's Add with the current principal and yields 201, while an
 * exception there yields 400 with its message. Otherwise the service is not called: a missing body
 * gets its own 400 message, and invalid model state gets a 400 listing every validation error.
 */
using AlraNix.API.Domain.Models.Edits;
using AlraNix.API.Domain.Services;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.Exceptions;
using AlraNix.Web.API.Controllers.Base;

using System;
using System.Linq;
using System.Net;
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace AlraNix.Web.API.Controllers
{
    public class ServiceCompanyController : BaseController<IServiceCompanyService>
    {
        public ServiceCompanyController(IServiceCompanyService service, AlraNixDataContext dc) : base(service, dc) { }

        /// <summary>
        /// Only callers in the editallservices role reach the action; others are turned away by the
        /// authorization filter before the body runs.
        /// </summary>
        [Authorize(Roles = "editallservices")]
        [HttpPost]
        public IActionResult Post([FromBody]AddCompanyModel model)
        {
            IActionResult result;

            // Both conditions must hold to call the service. The else branch then reports
            // whichever failed, checking the null body first.
            if (ModelState.IsValid && model != null)
            {
                try
                {
                    Service.Add(DataContext, principal, model);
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
                    // Each model-state error becomes text: its ErrorMessage when set, otherwise
                    // the attached exception's message, otherwise an empty string. For example,
                    // one required-field error and one parse failure give two messages joined by a
                    // comma and a space.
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

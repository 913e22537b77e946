/*
 * Exposes four role-guarded PUT endpoints that pass a loosely typed JSON body to the archive
 * service's bulk updates for users, companies, services and assets. Each action follows the same
 * path. A valid, non-null body goes to the matching Update method along with the inherited data
 * context and principal. A true result becomes 200 OK, and any exception becomes 400 carrying its
 * message. A false result or a rejected request falls through to checks that pick a specific 400
 * reason.
 */
using System.Linq;
using System.Net;
using AlraNix.API.Domain.Services;
using AlraNix.Domain.Models;
using AlraNix.Security;
using AlraNix.Web.API.Controllers.Base;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;

#nullable disable

namespace AlraNix.Web.API.Controllers
{
    /// <summary>
    /// The service and data context reach the actions only through the base class, as `Service` and
    /// `DataContext`.
    /// </summary>
    public class ArchiveController : BaseController<IArchiveService>
    {
        /// <summary>
        /// Both dependencies are handed straight to the base constructor, and this class keeps no
        /// state of its own.
        /// </summary>
        public ArchiveController(IArchiveService service, AlraNixDataContext dc)
            : base(service, dc)
        {
        }

        /// <summary>
        /// Only callers in the "editusers" role reach this action, and the same role also guards
        /// the companies endpoint.
        /// </summary>
        [Authorize(Roles = "editusers")]
        [HttpPut("Users")]
        public IActionResult PutUsers(int id, [FromBody] dynamic arcUserEdit)
        {
            // The body is bound as `dynamic`, so model state checks only binding and not any shape
            // of the update. The service call runs only when binding succeeded and a body arrived.
            if (ModelState.IsValid && arcUserEdit != null)
            {
                try
                {
                    // The argument is dynamic, so this call is bound at run time. A binding
                    // failure then throws inside the try and comes back as a 400, the same as a
                    // service error.
                    if (Service.UpdateUsers(DataContext, principal, arcUserEdit))
                    {
                        return HttpResponseMessage(HttpStatusCode.OK, "Обновление пользователей выполнено успешно.");
                    }
                }
                catch (System.Exception e)
                {
                    // Any exception, whether from the service or from runtime binding, becomes a
                    // 400 whose text includes the exception message instead of a 500.
                    return HttpResponseMessage(HttpStatusCode.BadRequest,
                        "Не удалось обновить пользователей. Причина: " + e.Message);
                }
            }

            // This point is reached on a false result, invalid model state or a null body. A null
            // body is checked first, so a request that is both null and invalid gets only the
            // empty-request message.
            if (arcUserEdit == null)
                return HttpResponseMessage(HttpStatusCode.BadRequest, "В запросе пришел пустой запрос.");
            if (!ModelState.IsValid)
            {
                // Each error supplies its own message or, when that is empty, its exception's
                // message. With neither, an empty string is kept, so errors "A" and a blank one
                // join as "A, ".
                var modelErrors = ModelState.Values
                                            .SelectMany(item => item.Errors)
                                            .Select(error => string.IsNullOrEmpty(error.ErrorMessage)
                                                ? error.Exception?.Message ?? ""
                                                : error.ErrorMessage)
                                            .ToList();
                return HttpResponseMessage(HttpStatusCode.BadRequest,
                    "Не удалось обновить пользователей. Причина: " + string.Join(", ", modelErrors));
            }

            // This is reached only when the model was valid, the body was non-null and the service
            // returned false. It always uses the same fixed error code, shared by all four
            // endpoints.
            return HttpResponseMessage(HttpStatusCode.BadRequest,
                "Не удалось обновить пользователей. Причина не известна. Обратитесь к разработкчикам. Код ошибки: 9E6D9EBC-66E7-4417-9990-19FD1DC778B6");
        }

        /// <summary>
        /// The logic mirrors PutUsers, with the companies update and messages about companies.
        /// </summary>
        [Authorize(Roles = "editusers")]
        [HttpPut("Companies")]
        public IActionResult PutCompanies(int id, [FromBody] dynamic arcCompanyEdit)
        {
            if (ModelState.IsValid && arcCompanyEdit != null)
            {
                try
                {
                    if (Service.UpdateCompanies(DataContext, principal, arcCompanyEdit))
                        return HttpResponseMessage(HttpStatusCode.OK,
                            "Обновление компаний выполнено успешно.");
                }
                catch (System.Exception e)
                {
                    return HttpResponseMessage(HttpStatusCode.BadRequest,
                        "Не удалось обновить компании. Причина: " + e.Message);
                }
            }

            if (arcCompanyEdit == null)
                return HttpResponseMessage(HttpStatusCode.BadRequest, "В запросе пришел пустой запрос.");

            if (!ModelState.IsValid)
            {
                var modelErrors = ModelState.Values
                    .SelectMany(item => item.Errors)
                    .Select(error => string.IsNullOrEmpty(error.ErrorMessage)
                        ? error.Exception?.Message ?? ""
                        : error.ErrorMessage)
                    .ToList();
                return HttpResponseMessage(HttpStatusCode.BadRequest,
                    "Не удалось обновить компании. Причина: " + string.Join(", ", modelErrors));
            }

            return HttpResponseMessage(HttpStatusCode.BadRequest,
                "Не удалось обновить компании. Причина не известна. Обратитесь к разработкчикам. Код ошибки: 9E6D9EBC-66E7-4417-9990-19FD1DC778B6");
        }

        /// <summary>
        /// This action is guarded by "editservices" instead. Its body parameter shares its name
        /// with the companies action, but it is passed to the services update.
        /// </summary>
        [Authorize(Roles = "editservices")]
        [HttpPut("Services")]
        public IActionResult PutServices(int id, [FromBody] dynamic arcCompanyEdit)
        {
            if (ModelState.IsValid && arcCompanyEdit != null)
            {
                try
                {
                    if (Service.UpdateServices(DataContext, principal, arcCompanyEdit))
                        return HttpResponseMessage(HttpStatusCode.OK,
                            "Обновление сервисов выполнено успешно.");
                }
                catch (System.Exception e)
                {
                    return HttpResponseMessage(HttpStatusCode.BadRequest,
                        "Не удалось обновить сервисы. Причина: " + e.Message);
                }
            }

            if (arcCompanyEdit == null)
                return HttpResponseMessage(HttpStatusCode.BadRequest, "В запросе пришел пустой запрос.");

            if (!ModelState.IsValid)
            {
                var modelErrors = ModelState.Values
                    .SelectMany(item => item.Errors)
                    .Select(error => string.IsNullOrEmpty(error.ErrorMessage)
                        ? error.Exception?.Message ?? ""
                        : error.ErrorMessage)
                    .ToList();
                return HttpResponseMessage(HttpStatusCode.BadRequest,
                    "Не удалось обновить сервисы. Причина: " + string.Join(", ", modelErrors));
            }

            return HttpResponseMessage(HttpStatusCode.BadRequest,
                "Не удалось обновить сервисы. Причина не известна. Обратитесь к разработкчикам. Код ошибки: 9E6D9EBC-66E7-4417-9990-19FD1DC778B6");
        }

        /// <summary>
        /// Access requires the "editassets" role, and the flow otherwise matches the other three
        /// actions.
        /// </summary>
        [Authorize(Roles = "editassets")]
        [HttpPut("Assets")]
        public IActionResult PutAssets(int id, [FromBody] dynamic arcAssetEdit)
        {
            if (ModelState.IsValid && arcAssetEdit != null)
            {
                try
                {
                    // Only a true result returns 200. A false result leaves the try without a
                    // response and drops to the checks below.
                    if (Service.UpdateAssets(DataContext, principal, arcAssetEdit))
                        return HttpResponseMessage(HttpStatusCode.OK,
                            "Обновление активов выполнено успешно.");
                }
                catch (System.Exception e)
                {
                    return HttpResponseMessage(HttpStatusCode.BadRequest,
                        "Не удалось обновить активы. Причина: " + e.Message);
                }
            }

            if (arcAssetEdit == null)
                return HttpResponseMessage(HttpStatusCode.BadRequest, "В запросе пришел пустой запрос.");

            if (!ModelState.IsValid)
            {
                var modelErrors = ModelState.Values
                    .SelectMany(item => item.Errors)
                    .Select(error => string.IsNullOrEmpty(error.ErrorMessage)
                        ? error.Exception?.Message ?? ""
                        : error.ErrorMessage)
                    .ToList();
                return HttpResponseMessage(HttpStatusCode.BadRequest,
                    "Не удалось обновить активы. Причина: " + string.Join(", ", modelErrors));
            }

            // Both earlier checks passed, so the asset update reported failure without throwing.
            return HttpResponseMessage(HttpStatusCode.BadRequest,
                "Не удалось обновить активы. Причина не известна. Обратитесь к разработкчикам. Код ошибки: 9E6D9EBC-66E7-4417-9990-19FD1DC778B6");
        }
    }
}

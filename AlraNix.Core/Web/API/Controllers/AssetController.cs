/*
 * An ASP.NET Core API controller for assets that hands each read, create and update to
 * IAssetService, passing along the DataContext and principal inherited from BaseController. The
 * GET actions turn any failure into an HttpResponseException with status 400. POST and PUT instead
 * return 400 response objects built by HttpResponseMessage. PUT returns 409 for a
 * ConcurrentTaskException. Successful writes set the Location header to the asset's Get route.
 */
using AlraNix.API.Domain.Models.Views;
using AlraNix.API.Domain.Services;
using AlraNix.Domain.Exceptions;
using AlraNix.Domain.Models;
using AlraNix.Web.API.Controllers.Base;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Net;
using System.Linq;

namespace AlraNix.Web.API.Controllers
{
    public class AssetController : BaseController<IAssetService>
    {
        public AssetController(IAssetService service, AlraNixDataContext dc) : base(service, dc)
        {
        }

        [HttpGet]
        public AssetListView GetAll(int serviceid = -1, string fields = null, string search = null, int pagesize = 25, int page = 1, bool isTaskHintMode = false)
        {
            try
            {
                return Service.GetAll(DataContext, principal, serviceid, fields, search, pagesize, page, isTaskHintMode);
            }
            catch (Exception ex)
            {
                var message = $"It wasn't succeeded to receive the list of assets.";
                // Only the caught exception's message text goes into the response exception; the
                // exception object itself is not passed on.
                throw new HttpResponseException(HttpStatusCode.BadRequest, message, ex.Message);
            }
        }

        [HttpGet("{id}")]
        public AssetView Get(int id)
        {
            try
            {
                return Service.Get(DataContext, principal, id);
            }
            catch (Exception ex)
            {
                var message = $"It wasn't succeeded to receive the asset.";
                throw new HttpResponseException(HttpStatusCode.BadRequest, message, ex.Message);
            }
        }

        [Authorize(Roles = "editownassets,editowndepartmentassets,editowncompanyassets,editallassets")]
        [HttpPost]
        public IActionResult Post([FromBody] dynamic assetEdit)
        {
            // The service runs only when the body is non-null and the model state is valid. On
            // failure, the null check below runs first, so a null body gets the empty-asset
            // message even if model state is also invalid.
            if (ModelState.IsValid && assetEdit != null)
            {
                try
                {
                    // assetEdit is dynamic, so the service call is bound at runtime and its result
                    // is converted to AssetView when assigned.
                    AssetView created = Service.Create(DataContext, principal, assetEdit);
                    var response = CreateResponse(HttpStatusCode.Created, created);

                    // The Location header points at the new asset through its Get action.
                    Response.Headers.Location = new Uri(Url.Link(null, new { action = "Get", id = created.Id }) ?? "~", UriKind.RelativeOrAbsolute).ToString();
                    return response;
                }
                catch(Exception e)
                {
                    return HttpResponseMessage(HttpStatusCode.BadRequest, "Возникла ошибка при создании актива. Причина: " + e.Message);
                }
            }

            if (assetEdit == null)
            {
                return HttpResponseMessage(HttpStatusCode.BadRequest, "В запросе пришел пустой актив.");
            }

            if (!ModelState.IsValid)
            {
                // Each error gives its ErrorMessage, or the exception's message when that is
                // empty, or "" when neither exists. Blank entries still add separators, so two
                // blank errors join to ", ".
                var errors = ModelState.Values.SelectMany(item => item.Errors, (item, error) =>
                {
                    return string.IsNullOrEmpty(error.ErrorMessage) ? error.Exception != null ? error.Exception.Message : "" : error.ErrorMessage;
                }).ToList();

                var message = "Возникла ошибка при создании актива. Причина: " + String.Join(", ", errors);
                return HttpResponseMessage(HttpStatusCode.BadRequest, message);
            } 

            return HttpResponseMessage(HttpStatusCode.BadRequest, "Возникла ошибка при создании актива. Причина не известна. Обратитесь к разработчикам. Код ошибки: 5BAED248-395E-4B19-834F-BA7C327D3C3F");
        }

        [Authorize(Roles = "editownassets,editowndepartmentassets,editowncompanyassets,editallassets")]
        [HttpPut("{id}")]
        public IActionResult Put(int id, [FromBody] dynamic assetEdit)
        {
            if (ModelState.IsValid && assetEdit != null)
            {
                try
                {
                    // The route id is written into the body before Update, so it replaces any Id
                    // the client sent.
                    assetEdit.Id = id;
                    AssetView updated = Service.Update(DataContext, principal, assetEdit);

                    var response = CreateResponse(HttpStatusCode.OK, updated);

                    // As in Post, Location points to the Get action; Url.Link returning null falls
                    // back to "~".
                    Response.Headers.Location = new Uri(Url.Link(null, new { action = "Get", id = updated.Id }) ?? "~", UriKind.RelativeOrAbsolute).ToString();

                    return response;
                }
                catch (ConcurrentTaskException ex)
                {
                    return HttpResponseMessage(HttpStatusCode.Conflict, ex.Message);
                }
                catch (Exception ex)
                {
                    return HttpResponseMessage(HttpStatusCode.BadRequest, "Не удалось обновить актив. Причина: " + ex.Message);
                }
            }

            if (assetEdit == null)
            {
                return HttpResponseMessage(HttpStatusCode.BadRequest, "В запросе пришел пустой актив.");
            }

            if (!ModelState.IsValid)
            {
                // Builds the error list the same way as in Post, using the update message prefix
                // below.
                var errors = ModelState.Values.SelectMany(item => item.Errors, (item, error) =>
                {
                    return string.IsNullOrEmpty(error.ErrorMessage) ? error.Exception != null ? error.Exception.Message : "" : error.ErrorMessage;
                }).ToList();

                var message = "Не удалось обновить актив. Причина: " + String.Join(", ", errors);
                return HttpResponseMessage(HttpStatusCode.BadRequest, message);
            }

            return HttpResponseMessage(HttpStatusCode.BadRequest, "Не удалось обновить актив. Причина не известна. Обратитесь к разработкчикам. Код ошибки: 18F29E86-1749-4A81-8A13-AB8EEF97F7CC");
        }
    }
}

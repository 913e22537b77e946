/*
 * Serves company documents over HTTP: one document by id, a filtered and paged list, creation and
 * update. Each action passes the base class's data context and principal to the injected service.
 * Read actions turn service failures into a thrown HttpResponseException, while write actions
 * report errors through HttpResponseMessage results. Create and update take untyped JSON bodies,
 * so checking their fields is left to model binding and the service.
 */
using AlraNix.API.Domain.Models.Views;
using AlraNix.API.Domain.Services;
using AlraNix.Domain.Exceptions;
using AlraNix.Domain.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using System;
using System.Linq;
using System.Net;
using AlraNix.Web.API.Controllers.Base;

namespace AlraNix.Web.API.Controllers
{
    public class CompanyDocumentController : BaseController<ICompanyDocumentService>
    {
        /// <summary>
        /// Both dependencies go straight to the base controller, which exposes them as Service and
        /// DataContext.
        /// </summary>
        public CompanyDocumentController(ICompanyDocumentService service, AlraNixDataContext dc) : base(service, dc)
        {

        }
        #region HttpVerbs
        /// <summary>
        /// Either the view role or the edit role may read; only editusers may create or update.
        /// </summary>
        [Authorize(Roles = "viewusers,editusers")]
        /// <summary>
        /// Get the company document by the given id.
        /// </summary>
        [HttpGet("{id}")]
        public CompanyDocumentView Get(int id)
        {
            CompanyDocumentView company;
            // Any service exception becomes a 400 with the exception message as detail, so callers
            // cannot tell a failed query from a bad id.
            try
            {
                company = Service.Get(DataContext, principal, id);
            }
            catch (Exception x)
            {
                string errorText = "It wasn't succeeded to receive the company document.";
                throw new HttpResponseException(HttpStatusCode.BadRequest, errorText, x.Message);
            }
            // This check sits outside the try, so the 404 is not caught and rewritten as a 400.
            if (company == null)
            {
                throw new HttpResponseException(HttpStatusCode.NotFound,
                   string.Format("Not exist company document with ID = {0}", id), null);
            }
            return company;
        }
        /// <summary>
        /// получить список компаний-документов
        /// параметры:
        /// fields - список выводимых полей
        /// </summary>
        [Authorize(Roles = "viewusers,editusers")]
        [HttpGet]
        public CompanyDocumentListView GetAll(string fields = null, [FromQuery] CompanyDocumentFilter companyDocumentFilter = null, string search = null, int pagesize = 25, int page = 1)
        {
            try
            {
                // Paging values pass through unchanged; with no query parameters the service gets
                // pagesize 25, page 1, and a null filter and search.
                return Service.GetAll(DataContext, principal, fields, companyDocumentFilter, search, pagesize, page);
            }
            catch (Exception x)
            {
                string errorText = "It wasn't succeeded to receive the list of company documents.";
                throw new HttpResponseException(HttpStatusCode.BadRequest, errorText, x.Message);
            }
        }
        [Authorize(Roles = "editusers")]
        /// <summary>
        /// Создать новую компанию-документа.
        /// JSON для создания может иметь следующий вид:
        /// {
        /// name: 'Name',
        /// note: 'Note'        
        /// }
        /// </summary>
        [HttpPost]
        public IActionResult Post([FromBody] dynamic companyDocumentEdit)
        {
            // A valid model with a body goes to the service; a null body or binding errors fall to
            // the branches below.
            if (ModelState.IsValid && companyDocumentEdit != null)
            {
                CompanyDocumentView newCompanyDocument;
                try
                {
                    newCompanyDocument = Service.Create(DataContext, principal, companyDocumentEdit);
                }
                catch (Exception x)
                {
                    return HttpResponseMessage(HttpStatusCode.BadRequest, "Company document was not created. The reason: " + x.Message);
                }
                // The created view becomes the response body, and its Id feeds the Location
                // header.
                var response = CreateResponse(HttpStatusCode.Created, newCompanyDocument);
                // Url.Link returns null when no route reaches the Get action; the "~" fallback then
                // reaches new Uri, which throws on a relative string, so the 201 response is never
                // sent even though the document is already created.
                Response.Headers.Location = new StringValues(new Uri(Url.Link(null, new { action = "Get", id = newCompanyDocument.Id }) ?? "~", UriKind.RelativeOrAbsolute).ToString());
                return response;
            }
            else if (companyDocumentEdit == null)
            {
                return HttpResponseMessage(HttpStatusCode.BadRequest, "In the request came an empty JSON of company document.");
            }
            else if (!ModelState.IsValid)
            {
                // Each binding error gives its ErrorMessage, or its Exception message when the
                // message is empty, or an empty string when neither exists; for a message "A" and
                // an exception "B" the reason reads "A, B".
                var errors = ModelState.Values.SelectMany(item => item.Errors)
                    .Select(error =>
                        string.IsNullOrEmpty(error.ErrorMessage)
                            ? error.Exception != null ? error.Exception.Message : "" : error.ErrorMessage).ToList();
                return HttpResponseMessage(HttpStatusCode.BadRequest, "Failed to create company document. The reason: " + string.Join(", ", errors));
            }
            return HttpResponseMessage(HttpStatusCode.BadRequest, "Failed to create company document. The reason is not known. Contact with the developers. Error code: 234DDE6C-0BEF-11E3-B937-2E336188709B");
        }

        [Authorize(Roles = "editusers")]
        /// <summary>
        /// Обновить компанию-документа. 
        /// JSON для обновления записи компании-документа может иметь следующий вид: 
        /// {
        /// name: 'Edit_Name',
        /// note: 'Edit_Note'        
        /// }
        /// </summary>
        [HttpPut("{id}")]
        public IActionResult Put(int id, [FromBody] dynamic companyDocumentEdit)
        {
            if (ModelState.IsValid && companyDocumentEdit != null)
            {
                bool updated;
                try
                {
                    // The route id overwrites any Id in the body before the update, so the URL
                    // decides which record changes; a failure while setting it on the dynamic
                    // object is caught below as a 400.
                    companyDocumentEdit.Id = id;
                    updated = Service.Update(DataContext, principal, companyDocumentEdit);
                }
                catch (Exception x)
                {
                    return HttpResponseMessage(HttpStatusCode.BadRequest, "ailed to update company document. The reason: " + x.Message);
                }
                // When Update returns false, nothing is returned here, and control skips the
                // else-if branches and reaches the final 400 with the fixed error code.
                if (updated)
                {
                    return HttpResponseMessage(HttpStatusCode.OK, "Update company document was success.");
                }
            }
            else if (companyDocumentEdit == null)
            {
                return HttpResponseMessage(HttpStatusCode.BadRequest, "In the request came an empty JSON of company document");
            }
            else if (!ModelState.IsValid)
            {
                // Same error flattening as in Post, joined with ", ".
                var errors = ModelState.Values.SelectMany(item => item.Errors)
                    .Select(error =>
                        string.IsNullOrEmpty(error.ErrorMessage)
                            ? error.Exception != null ? error.Exception.Message : "" : error.ErrorMessage).ToList();
                return HttpResponseMessage(HttpStatusCode.BadRequest, "Failed to update company document. The reason: " + string.Join(", ", errors));
            }
            return HttpResponseMessage(HttpStatusCode.BadRequest, "Failed to update company document. The reason is not known. Contact with the developers. Error code: B9235ECE-0BF1-11E3-B42C-B4356188709B");
        }
        #endregion
    }
}

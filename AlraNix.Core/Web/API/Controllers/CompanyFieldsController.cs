/*
 * Serves the full list of company fields as a GET endpoint. It delegates the query to the company
 * fields service with the controller's data context and turns any failure into a 400 response.
 */
using AlraNix.API.Domain.Models.Views;
using AlraNix.API.Domain.Services;
using AlraNix.Domain.Models;
using AlraNix.Domain.Exceptions;
using AlraNix.Web.API.Controllers.Base;

using System;
using System.Collections.Generic;
using System.Net;
using Microsoft.AspNetCore.Mvc;

namespace AlraNix.Web.API.Controllers
{
    public class CompanyFieldsController : BaseController<ICompanyFieldsService>
    {
        public CompanyFieldsController(ICompanyFieldsService service, AlraNixDataContext dc) : base(service, dc) { }

        /// <summary>
        /// Takes no filter or paging arguments, so the service result is returned as is.
        /// </summary>
        [HttpGet]
        public List<CompanyFieldView> GetAll()
        {
            try
            {
                var result = Service.GetAll(DataContext);

                return result;
            }
            catch (Exception ex)
            {
                // Any exception type ends up as BadRequest, and the service's own message travels
                // alongside this fixed text.
                var notes = "It wasn't succeeded to receive the list of CompanyFields.";

                throw new HttpResponseException(HttpStatusCode.BadRequest, notes, ex.Message);
            }
        }
    }
}

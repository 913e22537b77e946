/*
 * Serves the custom user field list on HTTP GET by handing the data context held by the base class
 * to the service, and reports any failure to the client as a 400 error.
 */
using System;
using System.Net;
using AlraNix.API.Domain.Services;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc;
using AlraNix.API.Domain.Models;
using AlraNix.Domain.Models;
using AlraNix.Domain.Exceptions;
using view = AlraNix.API.Domain.Models.Views;
using AlraNix.Web.API.Controllers.Base;

namespace AlraNix.Web.API.Controllers
{
    /// <summary>
    /// Read-only listing of custom user fields.
    /// </summary>
    public class UserFieldsController : BaseController<IUserFieldsService>
    {
        /// <summary>
        /// Both dependencies go unchanged to the base constructor, which exposes them as Service
        /// and DataContext.
        /// </summary>
        public UserFieldsController(IUserFieldsService service, AlraNixDataContext dc)
            : base(service, dc)
        {
        }

        // GET api/UserFields
        [HttpGet]
        public List<view.UserFieldView> GetAll()
        {
            // Failures surface as 400 with the exception message as detail.
            try
            {
                return this.Service.GetAll(this.DataContext);
            }
            catch (Exception ex)
            {
                // Every exception type maps to this one status, and only the exception's text is
                // passed on, not the exception itself.
                throw new HttpResponseException(HttpStatusCode.BadRequest,
                    "It wasn't succeeded to receive the list of UserFields.", ex.Message);
            }
        }

    }
}

/*
 * Exposes asset link types over HTTP. A GET returns the service's list for the data context, and a
 * POST passes the raw request body and the caller's principal to the service to create one.
 */
using System;
using System.Collections.Generic;
using AlraNix.API.Domain.Models;
using AlraNix.API.Domain.Models.Edits;
using AlraNix.API.Domain.Models.Views;
using AlraNix.API.Domain.Services;
using AlraNix.Domain.Exceptions;
using AlraNix.Domain.Models;
using AlraNix.Security;
using Microsoft.AspNetCore.Mvc;
using AlraNix.Web.API.Controllers.Base;
using System.Net;
using AlraNix.Helpers;

namespace AlraNix.Web.API.Controllers
{
    public class AssetLinkTypesController : BaseController<IAssetLinkTypeService>
    {
        public AssetLinkTypesController(IAssetLinkTypeService service, AlraNixDataContext dc) : base(service, dc)
        {
        }

        #region GET
        // GET: /AssetLinkTypes/
        [HttpGet]
        public List<AssetLinkTypeView> GetAll()
        {
            // Any failure from the service is reported as Bad Request carrying the original
            // exception message, never as a server error.
            try
            {
                return Service.GetAll(DataContext);
            }
            catch (Exception ex)
            {
                string message = "It wasn't succeeded to receive the list of CompanyFields.";
                throw new HttpResponseException(HttpStatusCode.BadRequest, message, ex.Message);
            }
        }
        #endregion

        #region POST
        // POST /AssetLinkTypes/
        [HttpPost]
        public AssetLinkTypeView Post([FromBody] dynamic edit)
        {
            // The body binds as dynamic, so nothing is validated here. Shape checks are left to
            // the service, and its exceptions propagate unwrapped.
            return Service.Create(DataContext, principal, edit);
        }
        #endregion
    }
}

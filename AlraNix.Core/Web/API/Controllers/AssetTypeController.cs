/*
 * Serves asset types over HTTP as a paged, filterable list or as a single record by id. Both are
 * resolved by the service against the data context and the caller's identity. The single-record
 * path turns a null result into Not Found and any other failure into Bad Request.
 */
using System;
using System.Net;
using AlraNix.API.Domain.Models.Edits;
using AlraNix.API.Domain.Models.Views;
using AlraNix.API.Domain.Services;
using AlraNix.Domain.Exceptions;
using AlraNix.Domain.Models;
using Microsoft.AspNetCore.Mvc;
using AlraNix.Web.API.Controllers.Base;

namespace AlraNix.Web.API.Controllers
{
    public class AssetTypeController : BaseController<IAssetTypeService>
    {
        public AssetTypeController(IAssetTypeService service, AlraNixDataContext dc) : base(service, dc)
        {
        }

        #region GET
        //GET: /AssetTypes/
        [HttpGet]
        public AssetTypeListView GetAll(string include = null, string fields = null, bool archive = false, int pagesize = 25, int page = 1)
        {
            // Query parameters pass through unchecked, with defaults of page 1, page size 25,
            // archive false and no include or fields filter. An odd value such as pagesize=0
            // reaches the service as is.
            return Service.GetAll(DataContext, identity, include, fields, archive, pagesize, page);
        }

        // GET: /AssetTypes/5
        [HttpGet("{id}")]
        public AssetTypeView Get(int id)
        {
            try
            {
                AssetTypeView assetType = Service.Get(DataContext, id, identity);
                // Null covers both an id that doesn't exist and one the caller may not view. The
                // response does not tell these apart, so both give 404.
                if (assetType == null)
                {
                    throw new HttpResponseException(HttpStatusCode.NotFound,
                        string.Format("Нет типа актива с ID = {0} или у вас недостаточно прав для просмотра этого типа актива", id), null);
                }
                return assetType;
            }
            catch (HttpResponseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                string message = "It wasn't succeeded to receive the type of task.";
                throw new HttpResponseException(HttpStatusCode.BadRequest, message, ex.Message);
            }
        }
        #endregion
    }
}

using AlraNix.API.Domain.Models.Views;
using AlraNix.API.Domain.Services;
using AlraNix.Domain.Models;
using AlraNix.Domain.Exceptions;
using AlraNix.Web.API.Controllers.Base;

using System;
using System.Net;
using Microsoft.AspNetCore.Mvc;

namespace AlraNix.Web.API.Controllers
{
    /// <summary>
    /// Categories of requests, all or those of a service.
    /// </summary>
    public class CategoryController : BaseController<ICategoryService>
    {
        public CategoryController(ICategoryService service, AlraNixDataContext dc) : base(service, dc) { }

        [HttpGet]
        public CategoryListView GetAll(int serviceid = -1, string fields = null, string search = null, int pagesize = 25, int page = 1, bool isTaskHintMode = false)
        {
            try
            {
                return Service.GetAll(DataContext, principal, serviceid, fields, search, pagesize, page, isTaskHintMode);
            }
            catch (Exception ex)
            {
                throw new HttpResponseException(HttpStatusCode.BadRequest, "It wasn't succeeded to receive the list of categories.", ex.Message);
            }
        }

        [HttpGet("{id}")]
        public CategoryView Get(int id)
        {
            try
            {
                return Service.Get(DataContext, id);
            }
            catch (Exception ex)
            {
                // The service throws on a missing id.
                throw new HttpResponseException(HttpStatusCode.NotFound, string.Format("Нет категории с ID = {0}", id), ex.Message);
            }
        }
    }
}

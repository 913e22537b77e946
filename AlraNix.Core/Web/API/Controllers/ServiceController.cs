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
    /// Services the caller may see: for=filtertasks or createtask narrows them to the caller's
    /// own; without it only the editservices role sees them.
    /// </summary>
    public class ServiceController : BaseController<IServiceService>
    {
        public ServiceController(IServiceService service, AlraNixDataContext dc) : base(service, dc) { }

        [HttpGet]
        public ServiceListView GetAll(string @for = null, string fields = null, bool archive = false, int pagesize = 25, int page = 1)
        {
            try
            {
                return Service.GetAll(DataContext, principal, @for, fields, archive, pagesize, page);
            }
            catch (Exception ex)
            {
                throw new HttpResponseException(HttpStatusCode.BadRequest, "It wasn't succeeded to receive the list of services.", ex.Message);
            }
        }

        [HttpGet("{id}")]
        public ServiceView Get(int id)
        {
            ServiceView item;
            try
            {
                item = Service.Get(DataContext, id, principal);
            }
            catch (Exception ex)
            {
                throw new HttpResponseException(HttpStatusCode.BadRequest, "It wasn't succeeded to receive the service.", ex.Message);
            }
            // Null when there is no such service or the caller is not on it.
            if (item == null)
            {
                throw new HttpResponseException(HttpStatusCode.NotFound, string.Format("Нет сервиса с ID = {0} или у вас недостаточно прав для его просмотра", id), null);
            }
            return item;
        }
    }
}

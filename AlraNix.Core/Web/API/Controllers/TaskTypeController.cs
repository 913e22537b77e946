/*
 * Serves task types: a paged list (25 per page by default) filtered by service id, include,
 * fields, a query-bound TaskTypeFilter and an archive flag, and a single type by id. The list
 * passes principal first and the data context second, while the single lookup uses identity.
 */
using System;
using System.Net;
using AlraNix.API.Domain.Models.Views;
using AlraNix.API.Domain.Services;
using AlraNix.Domain.Exceptions;
using AlraNix.Web.API.Controllers.Base;
using AlraNix.Domain.Models;
using Microsoft.AspNetCore.Mvc;

namespace AlraNix.Web.API.Controllers
{
    //Контроллер по получению типов заявок
    public class TaskTypeController : BaseController<ITaskTypeService>
    {
        public TaskTypeController(ITaskTypeService service, AlraNixDataContext dc):base(service, dc){ }

        [HttpGet]
        public TaskTypeListView GetAll(int serviceid = -1, string include = null, string fields = null, [FromQuery] TaskTypeFilter typeFilter = null, bool archive = false, int pagesize = 25, int page = 1)
        {
            return Service.GetAll(principal, DataContext, serviceid, include, fields, typeFilter, archive, pagesize, page);
        }

        [HttpGet("{id}")]
        public TaskTypeView Get(int id, int serviceid = -1)
        {
            try
            {
                var taskType = Service.Get(DataContext, identity, id, serviceid);

                // A null from the service means either no such type or no right to view it; both
                // give 404.
                if (taskType == null)
                    throw new HttpResponseException(HttpStatusCode.NotFound, $"Нет типа заявок с ID = {id} или у вас недостаточно прав для просмотра этого типа заявок");

                return taskType;
            }
            catch (HttpResponseException)
            {
                // Rethrown unchanged so the 404 keeps its code instead of becoming a 400 below.
                throw;
            }
            catch (Exception e)
            {
                throw new HttpResponseException(HttpStatusCode.BadRequest, "It wasn't succeeded to receive the type of task.",
                    e.Message);
            }
        }
    }
}

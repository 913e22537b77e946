/*
 * Returns a task's history as a TaskLifetimeListView, paged 25 per page by default. The service
 * receives identity, the include list and the lastcommentsontop flag, which stays null when the
 * query omits it.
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
    //Контроллер по получению хронологии заявки.
    public class TaskLifetimeController : BaseController<ITaskLifetimeService>
    {
        public TaskLifetimeController(ITaskLifetimeService service, AlraNixDataContext dc) 
            : base(service, dc)
        { }

        [HttpGet]
        public TaskLifetimeListView GetAll(int taskid, string include = null, bool? lastcommentsontop = null, int pagesize = 25, int page = 1)
        {
            try
            {
				return Service.GetAll(DataContext, identity, taskid, include, lastcommentsontop, pagesize, page);
            }
            catch (Exception e)
            {
				// The task id goes into the summary message and the service's exception message
				// into the details of the 400.
				var message = $"It wasn't succeeded to receive the lifetime of the task with ID = {taskid}";
                throw new HttpResponseException(HttpStatusCode.BadRequest, message,
                    e.Message);
            }
        }
    }
}

/*
 * Returns task status views from the service for the current identity; the optional StatusFilter
 * is bound from the query string and passed on as is, together with the data context.
 */
using System.Collections.Generic;
using AlraNix.API.Domain.Models.Views;
using AlraNix.API.Domain.Services;
using AlraNix.Domain.Models;
using AlraNix.Web.API.Controllers.Base;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
namespace AlraNix.Web.API.Controllers
{
    //Контроллер по получению статусов. 
    public class TaskStatusController : BaseController<ITaskStatusService>
    {
        public TaskStatusController(ITaskStatusService service, AlraNixDataContext dc) 
            : base(service, dc) { }

        [HttpGet]
        public IEnumerable<TaskStatusView> Get([FromQuery] StatusFilter filter = null)
        {
            return Service.GetAll(identity, DataContext, filter);
        }
    }
}

/*
 * Returns the task priority views the service gives back for the data context; the call passes no
 * user, filter or paging, so the result does not depend on the caller.
 */
using System.Collections.Generic;
using AlraNix.API.Domain.Models.Views;
using AlraNix.API.Domain.Services;
using AlraNix.Domain.Exceptions;
using AlraNix.Web.API.Controllers.Base;
using AlraNix.Domain.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
namespace AlraNix.Web.API.Controllers
{
    //Контроллер по получению приоритетов задач
    public class TaskPriorityController : BaseController<ITaskPriorityService>
    {
        public TaskPriorityController(ITaskPriorityService service, AlraNixDataContext dc) 
            : base(service, dc){ }

        [HttpGet]
        public IEnumerable<TaskPriorityView> Get()
        {
            return Service.GetAll(DataContext);
        }
    }
}

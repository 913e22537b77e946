/*
 * Lists task observers as a UserListView: the GET forwards the data context, current principal,
 * service id (default -1), field list, search text and paging (10 rows, page 1) to the injected
 * service without catching errors.
 */
using AlraNix.API.Domain.Models.Views;
using AlraNix.API.Domain.Services;
using AlraNix.Domain.Exceptions;
using AlraNix.Web.API.Controllers.Base;
using AlraNix.Domain.Models;
using Microsoft.AspNetCore.Mvc;

namespace AlraNix.Web.API.Controllers
{
    //Контроллер по получению наблюдателей
    public class TaskObserverController : BaseController<ITaskObserverService>
    {
        public TaskObserverController(ITaskObserverService service, AlraNixDataContext dc) : base(service, dc){ }

        [HttpGet]
        public UserListView GetAll(int serviceid = -1, string fields = null, string search = null, int pagesize = 10, int page = 1)
        {
            return Service.GetAll(DataContext, principal, serviceid, fields, search, pagesize, page);
        }
    }
}

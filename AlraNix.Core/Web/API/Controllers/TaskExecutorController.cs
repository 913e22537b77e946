/*
 * Lists task executors as a UserListView through the injected service, passing the current
 * principal and the filters; executorgroupid defaults to 0 and, like the serviceid default of -1,
 * is forwarded unchanged.
 */
using AlraNix.API.Domain.Models.Views;
using AlraNix.API.Domain.Services;
using AlraNix.Domain.Models;
using AlraNix.Web.API.Controllers.Base;
using Microsoft.AspNetCore.Mvc;

namespace AlraNix.Web.API.Controllers
{
	//Контроллер по получению исполнителей.
    public class TaskExecutorController : BaseController<ITaskExecutorService>
    {
        public TaskExecutorController(ITaskExecutorService service, AlraNixDataContext dc) 
            : base(service, dc) { }

		[HttpGet]
		public UserListView GetAll(int serviceid = -1, string fields = null, string search = null, int pagesize = 10, int page = 1, int executorgroupid = 0)
		{
			return Service.GetAll(DataContext, principal, serviceid, fields, search, pagesize, page, executorgroupid);
		}
    }
}

/*
 * Lists executor groups as an ExecutorGroupListView: the GET passes the data context, current
 * principal, service id, fields, search and paging (10 rows, page 1 by default) straight to the
 * injected service, with no error handling here.
 */
using AlraNix.API.Domain.Models.Views;
using AlraNix.API.Domain.Services;
using AlraNix.Domain.Models;
using AlraNix.Web.API.Controllers.Base;
using Microsoft.AspNetCore.Mvc;
namespace AlraNix.Web.API.Controllers
{
	//Контроллер по получению групп исполнителей.
    public class TaskExecutorGroupController : BaseController<ITaskExecutorGroupService>
    {
        public TaskExecutorGroupController(ITaskExecutorGroupService service, AlraNixDataContext dc) 
            : base(service, dc) { }

        [HttpGet]
		public ExecutorGroupListView GetAll(int serviceid = -1, string fields = null, string search = null, int pagesize = 10, int page = 1)
		{
			return Service.GetAll(DataContext, principal, serviceid, fields, search, pagesize, page);
		}
    }
}

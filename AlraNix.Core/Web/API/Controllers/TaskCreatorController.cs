/*
 * Serves a GET that lists task creators as a UserListView by handing the data context, current
 * principal, service id, field list, search text and paging values to the injected service;
 * exceptions are not caught here.
 */
using AlraNix.API.Domain.Models.Views;
using AlraNix.API.Domain.Services;
using AlraNix.Domain.Exceptions;
using AlraNix.Web.API.Controllers.Base;
using AlraNix.Domain.Models;
using Microsoft.AspNetCore.Mvc;

namespace AlraNix.Web.API.Controllers
{
    //Контроллер по получению инициаторов заявок.
    public class TaskCreatorController : BaseController<ITaskCreatorService>
    {
        public TaskCreatorController(ITaskCreatorService service, AlraNixDataContext dc)
            : base(service, dc)
        { }

		[HttpGet]
		public UserListView GetAll(int serviceid = -1, string fields = null, string search = null, int pagesize = 10, int page = 1)
		{
			return Service.GetAll(DataContext, principal, serviceid, fields, search, pagesize, page);
		}
    }
}

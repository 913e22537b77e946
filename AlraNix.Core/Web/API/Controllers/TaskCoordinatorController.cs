/*
 * Serves a GET that lists task coordinators as a UserListView, filtered by workflow, status,
 * service and creator ids, with optional field selection, search text and paging (10 per page,
 * page 1 by default). The call goes straight to the injected service along with the data context
 * and the current principal.
 */
using System;
using System.Net;
using AlraNix.API.Domain.Models.Views;
using AlraNix.API.Domain.Services;
using AlraNix.Domain.Exceptions;
using AlraNix.Web.API.Controllers.Base;
using AlraNix.Domain.Models;
using Microsoft.AspNetCore.Mvc;
using AlraNix.Helpers;

namespace AlraNix.Web.API.Controllers
{
    //Контроллер по получению координаторов заявок.
    public class TaskCoordinatorController: BaseController<ITaskCoordinatorService>
    {
        public TaskCoordinatorController(ITaskCoordinatorService service, AlraNixDataContext dc) 
            : base(service, dc) { }

        [HttpGet]
        public UserListView GetAll(int workflowid, int statusid, int serviceid, 
				int creatorid, string fields = null, string search = null, int pagesize = 10, int page = 1)
        {
            try
            {
                return Service.GetAll(DataContext, principal, workflowid, statusid, serviceid, creatorid, fields, search, pagesize, page);
            }
            catch (Exception e)
            {
                HttpResponseMessage(HttpStatusCode.BadRequest, string.Format("It wasn't succeeded to receive the task. Reason :"+ e.Message));
                // Any failure from the service becomes a 400 response whose details carry the
                // original exception message.
                throw new HttpResponseException(HttpStatusCode.BadRequest, "It wasn't succeeded to receive the task.",
                    e.Message);
            }
        }
    }
}

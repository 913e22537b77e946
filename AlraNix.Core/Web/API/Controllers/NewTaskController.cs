/*
 * Builds the form for creating a task on a service. The action asks the new-task service for a
 * TaskFormView, handing it the caller's principal and the injected task-rights service, then
 * translates the outcome into HTTP errors. A 403 from the service becomes a 400 with a no-rights
 * message, and other failures become a 400 carrying the exception text. A null form becomes a 404.
 */
using AlraNix.API.Domain.Models.Views;
using AlraNix.API.Domain.Services;
using AlraNix.Common.Exceptions;
using AlraNix.Domain.Models;
using AlraNix.Domain.Exceptions;
using AlraNix.Security;
using AlraNix.Web.API.Controllers.Base;

using System;
using System.Net;
using System.Security.Principal;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;

namespace AlraNix.Web.API.Controllers
{
    public class NewTaskController : BaseController<INewTaskService>
    {
        /// <summary>
        /// Set once in the constructor and only forwarded to the main service on each call.
        /// </summary>
        private ITaskRightsService _taskRightsService;

        public NewTaskController(INewTaskService service, AlraNixDataContext dc, ITaskRightsService taskRightsService) : base(service, dc)
        {
            _taskRightsService = taskRightsService;
        }

        [HttpGet]
        public async Task<TaskFormView> Get(int serviceid, int tasktypeid = -1, string include = null)
        {
            TaskFormView result;
            try
            {
                result = await Service.Get(DataContext, principal, _taskRightsService, serviceid, tasktypeid, include);
            }
            catch (AlraNixWebException exception)
            {
                // A 403 is reported to the client as a 400 with a fixed permissions message
                // instead of the exception text.
                if (exception.StatusCode == 403)
                {
                    throw new HttpResponseException(HttpStatusCode.BadRequest, "Возникла ошибка при создании заявки", "У пользователя нет прав создавать заявки.");
                }

                throw new HttpResponseException(HttpStatusCode.BadRequest, "Возникла ошибка при создании заявки", exception.Message);
            }
            catch (Exception ex)
            {
                throw new HttpResponseException(HttpStatusCode.BadRequest, "Нельзя создать заявку на сервисе.", ex.Message);
            }
            // Null is checked only after a successful call. For example, serviceid 42 yielding no
            // form gives a 404 whose message contains "ID = 42".
            if (result == null)
            {
                throw new HttpResponseException(HttpStatusCode.NotFound, string.Format("Нельзя создать заявку на сервисе с ID = {0}", serviceid), null);
            }
            return result;
        }
    }
}

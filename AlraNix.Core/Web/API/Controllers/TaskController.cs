using AlraNix.API.Domain.Models.Views;
using AlraNix.API.Domain.Security;
using AlraNix.API.Domain.Services;
using AlraNix.Common.Exceptions;
using AlraNix.Domain.Models;
using AlraNix.Domain.Exceptions;
using AlraNix.Web.API.Controllers.Base;

using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;

namespace AlraNix.Web.API.Controllers
{
    /// <summary>
    /// Requests: list, form, field recalculation, create and update. The rights are checked by the
    /// service; its 403 answers pass through as 403.
    /// </summary>
    public class TaskController : BaseController<ITaskService>
    {
        private ITaskRightsService _taskRightsService;

        public TaskController(ITaskService service, AlraNixDataContext dc, ITaskRightsService taskRightsService) : base(service, dc)
        {
            _taskRightsService = taskRightsService;
        }

        #region HTTPGET
        [HttpGet]
        public TaskListView GetAll(string fields = null, string sort = null, string include = null, string search = null, int serviceid = -1, int filterid = -1,
            bool archive = false, int pagesize = 25, int page = 1, bool isLikeSearch = false, bool count = true, bool rights = false, [FromQuery] TaskFilter taskFilter = null, bool allcount = false)
        {
            try
            {
                return Service.GetAll(DataContext, principal, fields, sort, include, search, serviceid, filterid, archive, pagesize, page, isLikeSearch, count, rights, taskFilter, null, allcount);
            }
            catch (AlraNixWebException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new HttpResponseException(HttpStatusCode.BadRequest, "It wasn't succeeded to receive the list of tasks.", ex.Message);
            }
        }

        /// <summary>
        /// Chosen over GetAll only when the field query parameter is present: the workflow and SLA
        /// recalculated after a form field changed.
        /// </summary>
        [HttpGet]
        [QueryParameterConstraint("field")]
        public TaskPartialView GetPartial(int field, int oldworkflowid, int serviceid, int priorityid, int statusid, int? taskid = null, int? creatorid = null, int? tasktypeid = null, string assetids = null, string categoryids = null)
        {
            try
            {
                return Service.Get(DataContext, identity, field, oldworkflowid, serviceid, priorityid, statusid, taskid, creatorid, tasktypeid, assetids, categoryids);
            }
            catch (AlraNixWebException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new HttpResponseException(HttpStatusCode.BadRequest, "It wasn't succeeded to recalculate the task.", ex.Message);
            }
        }

        [HttpGet("{id}")]
        public async Task<TaskFormView> Get(int id, string include = null, int? newtasktypeid = null, int? newserviceid = null)
        {
            TaskFormView result;
            try
            {
                result = await Service.Get(DataContext, principal, _taskRightsService, id, include, newtasktypeid, newserviceid);
            }
            catch (AlraNixWebException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new HttpResponseException(HttpStatusCode.BadRequest, "It wasn't succeeded to receive the task.", ex.Message);
            }
            // A null form means no request has this id.
            if (result == null)
            {
                throw new HttpResponseException(HttpStatusCode.NotFound, string.Format("Нет заявки с ID = {0}", id), null);
            }
            return result;
        }
        #endregion

        #region HTTPPOST
        /// <summary>
        /// The body is the Task of the form /api/NewTask gives, with the fields filled in.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> Post([FromBody] dynamic taskEdit)
        {
            if (ModelState.IsValid && taskEdit != null)
            {
                try
                {
                    TaskFormView created = await Service.Create(DataContext, principal, _taskRightsService, taskEdit);
                    var response = CreateResponse(HttpStatusCode.Created, created);
                    Response.Headers.Location = new Uri(Url.Link(null, new { action = "Get", id = ((dynamic)created.Task).Id }) ?? "~", UriKind.RelativeOrAbsolute).ToString();
                    return response;
                }
                catch (AlraNixWebException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    return HttpResponseMessage(HttpStatusCode.BadRequest, "Возникла ошибка при создании заявки. Причина: " + ex.Message);
                }
            }

            if (taskEdit == null)
            {
                return HttpResponseMessage(HttpStatusCode.BadRequest, "В запросе пришла пустая заявка.");
            }

            var errors = ModelState.Values.SelectMany(item => item.Errors, (item, error)
                => string.IsNullOrEmpty(error.ErrorMessage) ? error.Exception != null ? error.Exception.Message : "" : error.ErrorMessage).ToList();
            return HttpResponseMessage(HttpStatusCode.BadRequest, "Возникла ошибка при создании заявки. Причина: " + string.Join(", ", errors));
        }
        #endregion

        #region HTTPPUT
        [HttpPut("{id}")]
        public async Task<IActionResult> Put(int id, [FromBody] dynamic taskEdit)
        {
            if (ModelState.IsValid && taskEdit != null)
            {
                try
                {
                    // The route id overrides any Id in the body.
                    taskEdit.Id = id;
                    TaskFormView updated = await Service.Update(DataContext, principal, _taskRightsService, taskEdit);
                    return CreateResponse(HttpStatusCode.OK, updated);
                }
                catch (AlraNixWebException)
                {
                    throw;
                }
                catch (ConcurrentTaskException ex)
                {
                    return HttpResponseMessage(HttpStatusCode.Conflict, ex.Message);
                }
                catch (Exception ex)
                {
                    return HttpResponseMessage(HttpStatusCode.BadRequest, "Не удалось обновить заявку. Причина: " + ex.Message);
                }
            }

            if (taskEdit == null)
            {
                return HttpResponseMessage(HttpStatusCode.BadRequest, "В запросе нет данных для изменения.");
            }

            var errors = ModelState.Values.SelectMany(item => item.Errors, (item, error)
                => string.IsNullOrEmpty(error.ErrorMessage) ? error.Exception != null ? error.Exception.Message : "" : error.ErrorMessage).ToList();
            return HttpResponseMessage(HttpStatusCode.BadRequest, "Не удалось обновить заявку. Причина: " + string.Join(", ", errors));
        }
        #endregion
    }
}

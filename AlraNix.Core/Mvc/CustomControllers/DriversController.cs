/*
 * Runs the driver task form on top of the general task controller and hands task logic to
 * DriverTaskService. On a POST or PUT it builds the task name and description from posted custom
 * fields. It then copies each posted value listed in Fields into the submit model, keyed by the
 * task type field that the custom field maps to.
 */
using AutoMapper;
using AlraNix.Domain.Hubs;
using AlraNix.Domain.Models;
using AlraNix.Domain.Services;
using AlraNix.Domain.ViewModels;
using AlraNix.Mvc.Models;
using AlraNix.Mvc.MvcControllers;
using AlraNix.Mvc.Services;
using AlraNix.Security;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.SignalR;
using System;
using System.Linq;
using System.Threading.Tasks;
using AlraNix.Common.Helpers;

namespace AlraNix.Mvc.CustomControllers
{
    using Fields = AlraNix.Mvc.Models.Fields;
    public class DriversController : TaskController
    {
        /// <summary>
        /// The task service is created here with a new TaskFileService rather than injected; every
        /// other dependency goes straight to the base.
        /// </summary>
        public DriversController(
            AlraNixDataContext dc,
            IHubContext<TaskFormHub> hub,
            IHubContext<PushNotifyHub> pushhub,
            ITaskAutoAssignService taskAutoAssignService,
            ISettingsService settingsService,
            ITableStateService tableStateService,
            IExcelService excelService,
            ICoordinationListService coordinationListService,
            IMapper mapper,
            IAntiforgery antiforgery,
            IUserPersister userPersister) : base(dc, hub, pushhub, new DriverTaskService(settingsService, new TaskFileService(), taskAutoAssignService, mapper), taskAutoAssignService, settingsService, tableStateService, excelService, coordinationListService, antiforgery, userPersister)
        {
        }

        protected override async Task<TaskSubmitModel> PopulateTaskSubmitModelAsync(AlraNixDataContext dc, TaskSubmitModel model)
        {
            // The base fills the model first, so the name, description and field values set below
            // replace what it set.
            model = await base.PopulateTaskSubmitModelAsync(dc, model);
            if (Request.Method == "POST" || Request.Method == "PUT")
            {
                // The name is a resource prefix joined to the posted passenger value from form key
                // customfield8.
                model.Name = ResourceHelper.GeneralResource("Task.CarTicketName") + RequestHelper.QueryForm(Request, string.Format("customfield{0}", (int)Fields.Passengerfio));
                model.Description = string.Format(ResourceHelper.GeneralResource("Task.CarTicketDescription"), RequestHelper.QueryForm(Request, string.Format("customfield{0}", (int)Fields.Datetimerequest)), RequestHelper.QueryForm(Request, string.Format("customfield{0}", (int)Fields.Purpose)));
                // Maps custom field id to task type field id for this type; ToDictionary throws if
                // two fields share a custom field id.
                var taskTypeFields = dc.TaskTypeFields.Where(x => x.TypeId == model.TypeId && x.CustomFieldId.HasValue).ToDictionary(x => x.CustomFieldId, x => x.Id);
                foreach (int field in Enum.GetValues(typeof(Fields)))
                {
                    // The task type must define every Fields member, or this lookup throws.
                    int taskTypeFieldId = taskTypeFields[field];
                    var fieldKey = string.Format("customfield{0}", field);
                    // A key missing from the request leaves the existing value in place.
                    if (RequestHelper.AllKeys(Request).Contains(fieldKey))
                    {
                        model.TaskTypeFieldValues[taskTypeFieldId] = RequestHelper.QueryForm(Request, fieldKey);
                    }
                }
            }
            return model;
        }
    }
}

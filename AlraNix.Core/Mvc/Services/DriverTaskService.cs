/*
 * Serves driver tasks. It turns off the base service's category, asset and expenditure checks by
 * overriding them with empty bodies. Its view model method lets the base build the model first.
 * For a new task it then sets the priority and initial status. It finishes by attaching a
 * DriverViewModel with car and payer choices, reservation times and the current user's phone.
 */
using AutoMapper;
using AlraNix.Domain.Models;
using AlraNix.Domain.Services;
using AlraNix.Domain.ViewModels;
using AlraNix.Mvc.Models;
using AlraNix.Security;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using AlraNix.Common.Helpers;

namespace AlraNix.Mvc.Services
{
    public class DriverTaskService : TaskService
    {
        public DriverTaskService(
            ISettingsService settingsService,
            ITaskFileService fileTaskService,
            ITaskAutoAssignService taskAutoAssignService,
            IMapper mapper) : base(settingsService, fileTaskService, taskAutoAssignService, mapper)
        {
        }

        protected override void CheckCategoryRequired(AlraNixDataContext dc, Domain.Models.Task task, Status status, int serviceRoleId, TaskTypeMainField categoryField, Workflow workflow, int oldStatusId)
        {
        }

        protected override void CheckAssetRequired(AlraNixDataContext dc, Domain.Models.Task task, Status status, int serviceRoleId, TaskTypeMainField assetField, Workflow workflow, int oldStatusId)
        {
        }

        protected override void CheckExpendituresRequired(Domain.Models.Task task, bool isExpensesRequired)
        {
        }

        public override async Task<ITaskViewModel> GetTaskViewModelAsync(AlraNixDataContext dc, Domain.Models.Task dbTask, int? copyTaskId, ITaskSubmitModel submitModel, IAlraNixPrincipal principal, bool error = false, int maxExecutors = 5, int maxObservers = 5)
        {
            var model = await base.GetTaskViewModelAsync(dc, dbTask, copyTaskId, submitModel, principal, error, maxExecutors, maxObservers);
            // A set ViewResult means the base has already chosen a result, so no driver data is
            // added.
            if (model.ViewResult != null)
            {
                return model;
            }

            var identity = (IAlraNixIdentity)principal.Identity;
            // An Id of zero or less marks an unsaved task, which still needs a priority and a
            // starting status.
            if (model.Id <= 0)
            {
                // First throws if the service is not found; a service with no default priority
                // gives 0.
                model.PriorityId = dc.Services.Where(s => s.Id == model.ServiceId).Select(s => s.DefaultPriorityId).First() ?? 0;
                // Only the first workflow for this service and type is used, with empty asset
                // filters; no workflow makes First throw.
                var workflow = WorkflowRule.GetWorkflowsWithAssetIds(dc, model.ServiceId, model.TypeId, Array.Empty<int>(), Array.Empty<int>()).First();
                var initialStatus = dc.WorkflowStatus.FirstOrDefault(x => x.WorkflowId == workflow.Id && x.Status.IsInitial);
                if (initialStatus == null)
                {
                    throw new ArgumentException(ResourceHelper.GeneralResource("Task.NoStatusException"));
                }
                model.StatusId = initialStatus.StatusId;
            }

            var driverModel = new DriverViewModel();
            // This is the same custom field to task type field map the controller builds; a
            // missing Fields member makes the indexers below throw.
            var taskTypeFields = dc.TaskTypeFields.Where(x => x.TypeId == model.TypeId && x.CustomFieldId.HasValue).ToDictionary(x => x.CustomFieldId, x => x.Id);
            var datetimerequestId = taskTypeFields[(int)Models.Fields.Datetimerequest];
            // The default is parsed in the current culture and shifted from the server's local
            // zone to the user's zone. An unparsable default gives an empty string. First throws
            // if the type lacks the field.
            var timeReserveDef = DateTime.TryParse(model.TaskTypeFields.First(x => x.Id == datetimerequestId).DefaultValue, CultureInfo.CurrentCulture, DateTimeStyles.None, out var timeReserveDefValue) ? timeReserveDefValue.ConvertToTimeZone(TimeZoneInfo.Local.Id, identity.TimeZoneId).ToDateString() : "";
            // An unparsable or missing reservation time becomes DateTime.MinValue instead of
            // failing. The card gives dates as dd.MM.yyyy HH:mm, read as the meetings read theirs.
            var timeReserve = DateTime.TryParse(model.GetAttribute(taskTypeFields[(int)Models.Fields.Datetimerequest]), new CultureInfo("ru-ru"), DateTimeStyles.None, out var timeReserveVal) ? timeReserveVal.ConvertToTimeZone(TimeZoneInfo.Local.Id, identity.TimeZoneId) : DateTime.MinValue;
            // First throws if the signed-in identity has no user row.
            var user = dc.Users.First(u => u.Id == identity.Id);
            driverModel.Payer = model.GetAttribute(taskTypeFields[(int)Models.Fields.Payer]);
            driverModel.Car = model.GetAttribute(taskTypeFields[(int)Models.Fields.Car]);
            // Falls back to an empty collection when GetComboboxValues returns null; the same
            // holds for payers below.
            driverModel.Cars = model.TaskTypeFields.First(x => x.CustomFieldId.GetValueOrDefault() == (int)Models.Fields.Car).GetComboboxValues(true, model.TaskTypeComboBoxes) ?? new NameValueCollection();
            driverModel.Payers = model.TaskTypeFields.First(x => x.CustomFieldId.GetValueOrDefault() == (int)Models.Fields.Payer).GetComboboxValues(true, model.TaskTypeComboBoxes) ?? new NameValueCollection();
            // Each member is keyed by its lowercased name, so Passengerfio becomes "passengerfio"
            // with 8.
            driverModel.Fields = Enum.GetValues(typeof(Models.Fields)).Cast<Models.Fields>().ToDictionary(x => x.ToString().ToLower(), x => (int)x);
            // A MinValue from the failed parse above is formatted like any other date.
            driverModel.TimeReserve = timeReserve.ToDateString();
            driverModel.TimeReserveDefValue = timeReserveDef;
            // Uses the mobile number first, then the general phone, then an empty string.
            driverModel.Telnum = user.MobilePhone ?? user.Phone ?? "";

            model.CustomModel = driverModel;
            return model;
        }
    }
}

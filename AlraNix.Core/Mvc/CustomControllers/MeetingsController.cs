/*
 * Handles meeting-room bookings on top of the generic task controller, which is given a
 * MeetingTaskService to use. Before a meeting is saved, it rebuilds the task name, description and
 * field values from the posted custom fields. After a new meeting is created, it redirects to a
 * pre-filled equipment request task if any equipment option was filled. It also offers small AJAX
 * helpers that move dates into the user's time zone for the schedule view.
 */
using AutoMapper;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Binders;
using AlraNix.Domain.Models;
using AlraNix.Domain.Services;
using AlraNix.Mvc.MvcControllers;
using AlraNix.Mvc.Services;
using AlraNix.Mvc.ViewModels;
using AlraNix.Security;
using AlraNix.Web.Toolkit;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using System;
using System.Globalization;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using AlraNix.Domain.Hubs;
using AlraNix.Domain.ViewModels;


namespace AlraNix.Mvc.CustomControllers
{
    public class MeetingsController : TaskController
    {
        private const string ControllerName = "meetings";
        private readonly MeetingTaskService _meetingTaskService;
        private readonly AlraNixDataContext _dc;
        private readonly ISettingsService _settingsService;



        public MeetingsController(AlraNixDataContext dc, IHubContext<TaskFormHub> hub, IHubContext<PushNotifyHub> pushhub, ITaskAutoAssignService taskAutoAssignService,
                                  ISettingsService settingsService, ITableStateService tableStateService, IExcelService excelService,
                                  ICoordinationListService coordinationListService,IMapper mapper, IAntiforgery antiforgery, IUserPersister userPersister)
            : base(dc, hub, pushhub, new MeetingTaskService(settingsService, new TaskFileService(),taskAutoAssignService, mapper), taskAutoAssignService, settingsService,
                   tableStateService, excelService, coordinationListService,
                   antiforgery, userPersister)
        {
            _dc = dc;
            // The base class stores the service passed in the constructor, and this cast gets the
            // concrete type back so GetSheduleViewModel can be called.
            _meetingTaskService = _taskService as MeetingTaskService;
            _settingsService = settingsService;
        }

        /// <summary>
        /// Returns a redirect only when a task is created with at least one equipment field filled;
        /// in every other case it returns null.
        /// </summary>
        protected override ActionResult AfterSaveTask(AlraNixDataContext dc, AlraNix.Domain.Models.Task task,
                                                      bool create, IAlraNixPrincipal principal)
        {
            var identity = (IAlraNixIdentity)principal.Identity;
            if (create)
            {
                StringBuilder sb = new StringBuilder();
                var equipment = dc.TaskTypeFields.First(ttf => ttf.TypeId == task.TypeId && ttf.CustomFieldId == (int)Fields.Equipment).GetComboboxValues(true);
                var count = equipment.Count;
                // Equipment option i (counting from 1) matches the task field with id 2000+i; with
                // three options, ids 2001 to 2003 are checked, and a value in 2002 adds
                // equipment[1] to the list.
                for (var i = 1; i <= count; i++ )
                {
                    var id = 2000 + i;
                    var field =
                        task.Data.Elements("field").FirstOrDefault(
                            f => f.Attribute("id") != null && f.Attribute("id").Value == id.ToString(CultureInfo.InvariantCulture));
                    if (!string.IsNullOrEmpty(field?.Value))
                    {
                        sb.AppendFormat("\n- {0};", equipment[i-1]?.Trim());
                    }
                }
                if (sb.Length > 0)
                {
                    DateTime date;
                    // The meeting start is read from the TimeServer field using Russian culture
                    // and moved from the server's zone to the user's zone; if it can't be parsed,
                    // DateTime.MinValue is used.
                    var taskDate = (DateTime.TryParse(task.GetCustomAttribute((int)Fields.TimeServer), new CultureInfo("ru-ru"), DateTimeStyles.None, out date))
                                       ? date.ConvertToTimeZone(TimeZoneInfo.Local.Id, identity.TimeZoneId)
                                       : DateTime.MinValue;
                    var itsmAdmServiceId = _settingsService.GetFromDatabase<int>("hwserviceid");

                    // The stored Duration is whole minutes, as written by
                    // PopulateTaskSubmitModelAsync, so int.Parse throws if that field is missing
                    // or not a number.
                    var comment = string.Format(HtmlHelper.Resource("Task.EquipmentRequest"),
                                         taskDate,
                                         (FormatHelper.ToDateTimeRu(FormatHelper.ToDateString(taskDate)).AddMinutes(int.Parse(task.GetCustomAttribute((int)Fields.Duration))).ToTimeString()),
                                         sb);

                    // The equipment request is set for 15 minutes before the meeting, linked by
                    // parentId, and routed to the service id held in the "hwserviceid" setting.
                    var beforeMeeting = taskDate.AddMinutes(-15);
                    return RedirectToAction("Create", "Task", new { equipmentMeetingDate = beforeMeeting.ToString(CultureInfo.InvariantCulture),
                                                                    parentId = task.Id, serviceId = itsmAdmServiceId, description = comment,
                                                                    warningText = ResourceHelper.GeneralResource("Errors.MeetingWarning"), typeId = task.TypeId});
                }
            }
            return null;
        }

        protected override async Task<TaskSubmitModel> PopulateTaskSubmitModelAsync(AlraNixDataContext dc, TaskSubmitModel model)
        {
            model = await base.PopulateTaskSubmitModelAsync(dc, model);
            if (Request.Method == "POST" || Request.Method == "PUT")
            {
                // Themes longer than 20 characters are cut to 20 plus an ellipsis, and that
                // shortened value is then used as the key for the combobox lookup.
                var theme = Request.QueryForm(string.Format("customfield{0}", (int)Fields.Meeting)).Length <= 20
                                ? Request.QueryForm(string.Format("customfield{0}", (int)Fields.Meeting))
                                : Request.QueryForm(string.Format("customfield{0}", (int)Fields.Meeting)).Substring(0, 20) + '…';
                // Duration is read as "HH:mm" by fixed positions; for example "01:30" gives
                // 1*60+30 = 90 minutes, while shorter or non-numeric input throws.
                var timeHours = int.Parse(Request.QueryForm(string.Format("customfield{0}", (int)Fields.Duration)).Substring(0, 2));
                var timeMinutes = int.Parse(Request.QueryForm(string.Format("customfield{0}", (int)Fields.Duration)).Substring(3, 2));
                var timeMinute = timeHours * 60 + timeMinutes;

                var date = Request.QueryForm(string.Format("customfield{0}", (int)Fields.TimeServer));
                var startDate = FormatHelper.ToDateTime(date);
                // Even though it is named startTime, the value is the meeting's end: 10:00 plus 90
                // minutes gives 11:30.
                startDate = startDate.AddMinutes(timeMinute);
                var startTime = startDate.ToShortTimeString();

                var targetUser = Request.QueryForm(string.Format("customfield{0}", (int)Fields.Requester));
                var tssList = dc.TaskTypeFields.First(ttf => ttf.TypeId == model.TypeId && ttf.CustomFieldId == (int)Fields.Meeting).GetComboboxValues(true);
                var equipmentName = tssList[theme];
                model.Name = string.Format(HtmlHelper.Resource("Task.BookingMeeting"), equipmentName, date, startTime, targetUser);

                var content = Request.QueryForm(string.Format("customfield{0}", (int)Fields.Event));
                model.Description = content;

                // Maps each custom field id to the task type's field id, which is the key used in
                // TaskTypeFieldValues.
                var dictionary = dc.TaskTypeFields.Where(x => x.TypeId == model.TypeId && x.CustomFieldId.HasValue).ToDictionary(x => x.CustomFieldId, x => x.Id);
                var fieldsValues = Enum.GetValues(typeof(AlraNix.Mvc.Fields));
                // Goes through every Fields value; if the task type lacks any of them, the
                // dictionary lookup throws KeyNotFoundException.
                foreach (int fieldId in fieldsValues)
                {
                    var fieldInt = fieldId;
                    var taskTypeId = dictionary[fieldId];
                    if (fieldId == (int)Fields.Duration)
                    {
                        // Meetings shorter than five minutes are rejected; Duration is saved as
                        // total minutes rather than "HH:mm", and all other fields are copied as
                        // posted.
                        if (timeMinute < 5)
                            throw new ArgumentException(HtmlHelper.Resource("Notificationrule.SmallDurationError"));
                        model.TaskTypeFieldValues[taskTypeId] = timeMinute.ToString(CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        model.TaskTypeFieldValues[taskTypeId] = Request.QueryForm(string.Format("customfield{0}", fieldInt));
                    }
                }
            }
            return model;
        }

        [HttpPost]
        public ActionResult GetShedule([ToLocalDateTimeZone]DateTime? date, int serviceId, IAlraNixPrincipal principal,
            IAlraNixIdentity identity, bool nonavigation = false)
        {
            // When no date is given, the server's current time is used.
            SheduleViewModel vm = _meetingTaskService.GetSheduleViewModel(_dc, date ?? DateTime.Now, serviceId, ControllerName, principal);
            ViewData["nonavigation"] = nonavigation;
            return View("ScheduleWrap", vm);
        }

        [HttpPost]
        public JsonResult AddMinutesToDate(DateTime date, string hhmm, IAlraNixIdentity identity)
        {
            // The date is moved to the user's zone first, and then the hh:mm offset is added by
            // the service.
            return Json(MeetingTaskService.AddTimeString(date.ConvertToTimeZone(identity.TimeZoneId), hhmm));
        }

        [HttpPost]
        public JsonResult AddDaysToDate(DateTime date, int count, IAlraNixIdentity identity)
        {
            date = date.ConvertToTimeZone(identity.TimeZoneId).AddDays(count);
            return Json(date.ToShortDateString());
        }

        [HttpGet]
        public JsonResult MinutesToHHmm(int minutes)
        {
            return Json(minutes.MinutesToHoursMinutes());
        }

        [HttpPost]
        public JsonResult GetFirstTime(DateTime date, IAlraNixIdentity identity)
        {
            date = date.ConvertToTimeZone(identity.TimeZoneId);
            DateTime start;
            // Rounds up to the next half hour: 10:10 becomes 10:30 and 10:45 becomes 11:00, while
            // 10:00 and 10:30 stay unchanged and keep their seconds.
            if (date.Minute > 0 && date.Minute < 30)
            {
                start = new DateTime(date.Year, date.Month, date.Day, date.Hour, 30, 0);
            }
            else if (date.Minute > 30)
            {
                start = new DateTime(date.Year, date.Month, date.Day, date.Hour, 0, 0).AddHours(1);
            }
            else
            {
                start = date;
            }
            return Json(start.ToDateStringInvariant());
        }
    }
}

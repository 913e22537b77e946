/*
 * Handles meeting-booking tasks on top of the shared task controller. On POST or PUT, the
 * submitted model is rebuilt from the meeting's custom fields: the name is composed from room,
 * date, end time and topic, the participants become the description, and each field value is
 * stored. After a new meeting is saved, ticked equipment checkboxes lead to a redirect that
 * pre-fills a child equipment-request task. The remaining actions return a schedule view and small
 * JSON date and time calculations done in the user's time zone.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Web.Mvc;
using System.Web.SessionState;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Binders;
using AlraNix.Domain.Models;
using AlraNix.Domain.Services;
using AlraNix.Domain.ViewModels;
using AlraNix.Mvc.Infrastructure.Attributes;
using AlraNix.Mvc.MvcControllers;
using AlraNix.Mvc.Services;
using AlraNix.Mvc.ViewModels;
using AlraNix.Security;
using AlraNix.Web.Toolkit;
using HtmlHelper = AlraNix.Web.Toolkit.HtmlHelper;

namespace AlraNix.Mvc.Controllers
{
    public class MeetingsController : TaskController
    {

        private const string ControllerName = "meetings";
        private readonly MeetingTaskService _meetingTaskService;
        private readonly AlraNixDataContext _dc;
        private readonly ISettingsService _settingsService;


        public MeetingsController(AlraNixDataContext dc, ITaskAutoAssignService taskAutoAssignService, ISettingsService settingsService, ITableStateService tableStateService, IExcelService excelService, ICoordinationListService coordinationListService)
            : base(dc, new MeetingTaskService(settingsService, new TaskFileService(), taskAutoAssignService), taskAutoAssignService, settingsService, tableStateService, excelService, coordinationListService)
        {
            this._dc = dc;
            // The base constructor is handed a MeetingTaskService, so this cast yields that same
            // instance; the schedule action depends on it.
            this._meetingTaskService = this._taskService as MeetingTaskService;
            this._settingsService = settingsService;
        }

        /// <summary>
        /// Returns a redirect to a pre-filled equipment-request form only for newly created
        /// meetings with at least one equipment item filled in; otherwise it returns null.
        /// </summary>
        protected override ActionResult AfterSaveTask(AlraNixDataContext dc, Task task, bool create, IAlraNixPrincipal principal)
        {
            var identity = principal.Identity as IAlraNixIdentity;

            if (create)
            {
                var equipmentRequest = new StringBuilder();
                // First throws if this task type has no field with custom field id 6, so every
                // type using this controller needs one.
                var fields = dc.TaskTypeFields.First(ttf => ttf.TypeId == task.TypeId && ttf.CustomFieldId == 6);
                var values = fields.GetComboboxValues(true);
                // The i-th combobox value is paired with the task data field whose id is 2000 + i.
                // For example, the second value is listed only when field "2002" holds a non-empty
                // value.
                for (var i = 1; i <= values.Count; i++)
                {
                    var index = 2000 + i;
                    var field = task.Data.Elements("field").FirstOrDefault(f => f.Attribute("id") != null && f.Attribute("id").Value == index.ToString(CultureInfo.InvariantCulture));
                    if (!string.IsNullOrEmpty(field != null ? field.Value : null))
                    {
                        var value = values[i - 1];
                        equipmentRequest.AppendFormat("\n- {0};", value != null ? value.Trim() : null);
                    }
                }

                if (equipmentRequest.Length > 0)
                {
                    DateTime dtConverted;
                    // The meeting date is parsed with ru-ru rules and moved from the server's
                    // local zone to the user's zone. If parsing fails, the date becomes
                    // DateTime.MinValue.
                    var dt =
                        DateTime.TryParse(task.GetCustomAttribute((int)Fields.Date),
                            new CultureInfo("ru-ru"),
                            DateTimeStyles.None, out dtConverted)
                            ? FormatHelper.ConvertToTimeZone(dtConverted, TimeZoneInfo.Local.Id, identity.TimeZoneId)
                            : DateTime.MinValue;

                    var hwServiceId = _settingsService.GetFromDatabase<int>("hwserviceid");

                    // The end time is the meeting date re-read through FormatHelper plus the
                    // Duration field in minutes. int.Parse throws if Duration is missing or not an
                    // integer.
                    var comment = string.Format(HtmlHelper.Resource("Task.EquipmentRequest"),
                        dt,
                        FormatHelper.ToDateTimeRu(FormatHelper.ToDateString(dt))
                            .AddMinutes(int.Parse(task.GetCustomAttribute((int)Fields.Duration)))
                            .ToTimeString(),
                        equipmentRequest);
                    // The equipment request starts 15 minutes before the meeting, so a 10:00
                    // meeting gives 09:45.
                    var requestStart = dt.AddMinutes(-15);

                    // parentid ties the new request to the saved meeting, and typeId reuses the
                    // meeting's task type.
                    return RedirectToAction("Create", "Task", new
                    {
                        start = requestStart.ToString(CultureInfo.InvariantCulture),
                        parentid = task.Id,
                        serviceId = hwServiceId,
                        comment = comment,
                        typeId = task.TypeId,
                    });
                }
            }

            return null;
        }

        protected override TaskSubmitModel PopulateTaskSubmitModel(AlraNixDataContext dc, TaskSubmitModel model)
        {
            // The base values are filled in first, so the meeting-specific values below overwrite
            // them.
            model = base.PopulateTaskSubmitModel(dc, model);

            if (Request.RequestType == "POST" || Request.RequestType == "PUT")
            {
                // Values longer than 20 characters are cut to 20 and given "…", which matches the
                // form of the combobox keys looked up below. The indexer throws if no such key
                // exists.
                var roomFieldKey =
                    Request[string.Format("customfield{0}", (int)Fields.Room)].Length <= 20 ?
                        Request[string.Format("customfield{0}", (int)Fields.Room)]
                        : Request[string.Format("customfield{0}", (int)Fields.Room)].Substring(0, 20) + "…";

                // Duration arrives as "HH:mm" and is read from fixed positions, so "01:30" gives
                // 1*60 + 30 = 90 minutes. Any other layout throws or reads wrong digits.
                var duration = int.Parse(Request[string.Format("customfield{0}", (int)Fields.Duration)].Substring(0, 2)) * 60 + int.Parse(Request[string.Format("customfield{0}", (int)Fields.Duration)].Substring(3, 2));

                var dateBegin = Request[string.Format("customfield{0}", (int)Fields.Date)];
                // The end time is formatted with the server culture's short time pattern.
                var timeEnd = (FormatHelper.ToDateTime(dateBegin).AddMinutes(duration)).ToShortTimeString();

                var topic = Request[string.Format("customfield{0}", (int)Fields.Topic)];

                var roomField = dc.TaskTypeFields.First(ttf => ttf.TypeId == model.TypeId && ttf.CustomFieldId == (int)Fields.Room)
                    .GetComboboxValues(true)[roomFieldKey];

                var template = HtmlHelper.Resource("Task.BookingMeeting");
                model.Name = string.Format(template, roomField, dateBegin, timeEnd, topic);

                var participants = Request[string.Format("customfield{0}", (int)Fields.Participants)];
                model.Description = participants;
                
                // Maps custom field id to task type field id. ToDictionary throws if this type has
                // two fields with the same custom field id.
                var taskTypeFieldIds = dc.TaskTypeFields.Where(x => x.TypeId == model.TypeId && x.CustomFieldId != null).ToDictionary(x => x.CustomFieldId, x => x.Id);

                // Every Fields member must have a field for this type, or the dictionary lookup
                // throws.
                foreach (Fields field in Enum.GetValues(typeof(Fields)))
                {
                    var id = taskTypeFieldIds[((int)field)];
                    if (field == Fields.Duration)
                    {
                        // Meetings shorter than 5 minutes are rejected; "00:04" gives 4 and
                        // throws.
                        if (duration < 5)
                        {
                            throw new ArgumentException(HtmlHelper.Resource("Notificationrule.SmallDurationError"));
                        }
                        // Duration is stored as total minutes, such as "90", not as the submitted
                        // "HH:mm" text.
                        model.TaskTypeFieldValues[id] = duration.ToString(CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        model.TaskTypeFieldValues[id] = Request[string.Format("customfield{0}", (int)field)];
                    }
                }
            }

            return model;
        }

        [HttpPost]
        [MethodSessionState(SessionStateBehavior.Disabled)]
        public ActionResult GetShedule([ToLocalTimeZone] DateTime? date, int serviceId, IAlraNixPrincipal principal, IAlraNixIdentity identity, bool nonavigation = false)
        {
            // A missing date falls back to the server's current time.
            var model = _meetingTaskService.GetSheduleViewModel(_dc, date ?? DateTime.Now, serviceId, ControllerName, principal);
            ViewData["nonavigation"] = nonavigation;
            return View("ScheduleWrap", model);
        }

        [HttpPost]
        [MethodSessionState(SessionStateBehavior.Disabled)]
        public JsonResult AddMinutesToDate(DateTime date, string hhmm, IAlraNixIdentity identity)
        {
            // The date is converted to the user's zone before the "hhmm" text is added to it.
            return Json(MeetingTaskService.AddTimeString(date.ConvertToTimeZone(identity.TimeZoneId), hhmm)); 
        }

        [HttpPost]
        [MethodSessionState(SessionStateBehavior.Disabled)]
        public JsonResult AddDaysToDate(DateTime date, int count, IAlraNixIdentity identity)
        {
            date = date.ConvertToTimeZone(identity.TimeZoneId).AddDays(count);
            // The result uses the server culture's short date format.
            return Json(date.ToShortDateString()); 
        }

        [HttpGet]
        [MethodSessionState(SessionStateBehavior.Disabled)]
        public JsonResult MinutesToHHmm(int minutes)
        {
            return Json(FormatHelper.MinutesToHoursMinutes(minutes), JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        [MethodSessionState(SessionStateBehavior.Disabled)]
        public JsonResult GetFirstTime(DateTime date, IAlraNixIdentity identity)
        {
            date = date.ConvertToTimeZone(identity.TimeZoneId);
            DateTime result;
            
            // Rounds up to the next half hour: 10:10 becomes 10:30 and 10:45 becomes 11:00.
            // Exactly :00 or :30 is kept as it is, seconds included; the rounded cases drop
            // seconds.
            if (date.Minute > 0 && date.Minute < 30)
            {
                result = new DateTime(date.Year, date.Month, date.Day, date.Hour, 30, 0);
            }            
            else if (date.Minute > 30)
            {
                // AddHours lets 23:45 roll over to 00:00 on the next day.
                result = new DateTime(date.Year, date.Month, date.Day, date.Hour, 0, 0).AddHours(1);
            }
            else
            {
                result = date;
            }
            return Json(FormatHelper.ToDateStringInvariant(result));
        }
    }
}

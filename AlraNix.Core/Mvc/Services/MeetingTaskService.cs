/*
 * Manages meeting-room bookings that are stored as tasks, adding time-slot rules on top of the
 * base task service. On save, BeforeTaskSubmitChanges copies posted checkbox values into the
 * task's XML data, normalises the duration and throws if another task booked for the same meeting
 * overlaps in time. GetTaskViewModelAsync fills defaults for new tasks and attaches a
 * MeetingViewModel built by GetMeetingViewModel. GetSheduleViewModel builds a day grid of
 * half-hour slots within working hours, bounded by GetIntervalBySchedule, and lists the bookings
 * in it. Fields are found by custom field ids: 1 is parsed as the start time, 2 as the duration in
 * minutes, 3 as the meeting combobox, 4 and 5 are shown as details, and 6 holds the checkboxes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using AutoMapper;
using AlraNix.Common.Helpers;
using AlraNix.Domain;
using AlraNix.Domain.Models;
using AlraNix.Domain.Services;
using AlraNix.Domain.ViewModels;
using AlraNix.Helpers;
using AlraNix.Mvc.ViewModels;
using AlraNix.Security;
using AlraNix.Web.Toolkit;
using Task = AlraNix.Domain.Models.Task;

namespace AlraNix.Mvc.Services {

	public class MeetingTaskService : TaskService, IMeetingTaskService {

		/// <summary>
		/// Also passed to the base class; kept here to read the "hwserviceid" setting in
		/// GetMeetingViewModel.
		/// </summary>
		private readonly ISettingsService _settingsService;

		public MeetingTaskService(ISettingsService settingsService, ITaskFileService fileTaskService, ITaskAutoAssignService taskAutoAssignService, IMapper mapper) :
			base(settingsService, fileTaskService, taskAutoAssignService, mapper) {

			_settingsService = settingsService;

		}

		/// <summary>
		/// Empty override, so the base check for a required category has no effect for meeting
		/// tasks; the asset and expenditures overrides below work the same way.
		/// </summary>
		protected override void CheckCategoryRequired(AlraNixDataContext dc, Task task, Status status, int serviceRoleId, TaskTypeMainField categoryField, Workflow workflow,
			int oldStatusId) {



		}

		protected override void CheckAssetRequired(AlraNixDataContext dc, Task task, Status status, int serviceRoleId, TaskTypeMainField assetField, Workflow workflow,
			int oldStatusId) {



		}

		protected override void CheckExpendituresRequired(Task task, bool isExpensesRequired) {
		}

		/// <summary>
		/// Runs before the task is saved and throws an Exception with a localized message when the
		/// booking clashes with another task of the same type and meeting, which stops the save.
		/// </summary>
		protected override void BeforeTaskSubmitChanges(AlraNixDataContext dc, Task task, string[] permissions, ServiceUserSimplyView serviceUser, User user,
			Workflow workflow, ServiceLevel servicelevel, IAlraNixPrincipal principal) {

			var identity = (IAlraNixIdentity)principal.Identity;

			// Maps custom field id to the type's field id; ToDictionary throws if two fields of
			// the type share a custom field id, and the keys[...] lookups below throw if a field
			// is absent.
			var keys = dc.TaskTypeFields.Where(x => x.TypeId == task.TypeId && x.CustomFieldId != null).ToDictionary(
				x => x.CustomFieldId,
				x => x.Id
			);

			var meetingFieldId = keys[3];
			var duratationId = keys[2];

			var fields = dc.TaskTypeFields.Where(ttf => ttf.TypeId == task.TypeId).ToArray();
			var taskMeetingField = fields.First(x => x.Id == meetingFieldId);
			var taskMeetingComboId = 0;
			// If the meeting value doesn't parse, the id stays 0 and the query below matches tasks
			// whose combobox id is 0.
			int.TryParse(task.GetAttribute(meetingFieldId, taskMeetingField), out taskMeetingComboId);

			// Deferred query: the filter that excludes the task itself, added further down, still
			// applies because nothing is enumerated until the foreach.
			var tasksOfCurrentMeeting = dc.Tasks
				.Where(t => t.TypeId == task.TypeId && t.TaskFieldValues.Any(ttfv => ttfv.FieldId == meetingFieldId && ttfv.ComboboxId == taskMeetingComboId));

			var checkBoxes = dc.TaskTypeFields.First(ttf => ttf.CustomFieldId == 6 && ttf.TypeId == task.TypeId)
				.GetComboboxValues(true) ?? new NameValueCollection();

			var checkBoxesDic = checkBoxes.Count > 0 ? checkBoxes.Cast<string>()
				.ToDictionary(p => p, p => checkBoxes[p]) : null;

			// For each option i from 1 to the option count, a posted form value "cb_" + i adds a
			// field element with id 2000 + i and text "true"; unchecked boxes add nothing.
			// Example: with three options and only cb_2 posted, one element with id 2002 is added.
			if (checkBoxesDic != null && checkBoxesDic.Count > 0) {
				var checkBoxesId = new Dictionary<int, string>();

				for (var i = 1; i <= checkBoxesDic.Count; i++) {
					var cbName = "cb_" + i;

					var cb = RequestHelper.QueryForm(AppServicesHelper.HttpContext_Current.Request, cbName);
					if (cb != null) {
						checkBoxesId.Add(2000 + i, "true");
					}
				}

				var crew = checkBoxesId.Select(c => new XElement("field", new XAttribute("id",
						c.Key), new XText(string.IsNullOrEmpty(c.Value) ? " " : c.Value)));

				// Existing field elements are kept and the checkbox elements are appended after
				// them.
				task.Data = new XElement("data", task.Data?.Elements(), crew);
			}

			// A new task has Id 0 and is not yet in the table, so it only needs excluding when
			// editing.
			if (task.Id != 0) {
				tasksOfCurrentMeeting = tasksOfCurrentMeeting.Where(t => t.Id != task.Id);
			}

			// The duration defaults to 30 minutes when the field is blank; a value that doesn't
			// parse as an integer is cut at the first dot or comma, so "45.5" gives 45.
			var durationStr = task.GetAttribute(duratationId, fields.First(x => x.Id == duratationId));
			var duration = 30;

			if (!string.IsNullOrWhiteSpace(durationStr)) {
				int d;

				if (int.TryParse(durationStr, out d)) {
					duration = d;
				} else {

					var durationAtribute = task.Data?.Elements("field").FirstOrDefault(p => p.Attribute("id") != null && p.Attribute("id").Value == duratationId.ToString());

					var newDuration = durationStr.Split(".")[0].Split(",")[0]; // для проверки разрешает дроби

					if (int.TryParse(newDuration, out d) && durationAtribute != null) {
						duration = d;

						durationAtribute.Value = d.ToString();

						// Rebuilds the data with every field except the duration, then appends the
						// corrected duration element, so that element ends up last.
						var parsedData = task.Data.Elements("field").Where(p => p.Attribute("id") != null && p.Attribute("id").Value != duratationId.ToString()).ToList();

						parsedData.Add(durationAtribute);

						task.Data = new XElement("data", parsedData);
					}
				}
			}

			// The type's field map is rebuilt for every other booking of the meeting, at one extra
			// query per task.
			foreach (var t in tasksOfCurrentMeeting) {

				var keyst = dc.TaskTypeFields.Where(x => x.TypeId == t.TypeId && x.CustomFieldId != null).ToDictionary(
					x => x.CustomFieldId,
					x => x.Id
				);

				var durationOriginal = FormatHelper.ToInteger(t.GetAttribute(keyst[2]));
				// Other bookings with no readable duration count as 1 minute, while the task being
				// saved defaults to 30.
				var durationUpdated = durationOriginal ?? 1;

				var taskStartTime = GetTaskTime(keyst, t, identity);
				var taskStartNew = FormatHelper.ToDateTime(taskStartTime);

				var newEndTime = FormatHelper.ToDateTimeRu(AddTimeString(FormatHelper.ToDateStringInvariant(taskStartNew), durationUpdated));
				var oldStartTime = FormatHelper.ToDateTimeRu(GetTaskTime(keyst, task, identity));
				var oldEndTime = FormatHelper.ToDateTimeRu(AddTimeString(FormatHelper.ToDateStringInvariant(oldStartTime), duration));

				// Two bookings clash unless one starts at or after the other ends; touching ends
				// are allowed. Example: an existing 10:00 booking of 30 minutes ends at 10:30, so
				// a new 10:30 start passes, but a 10:15 start throws.
				if (taskStartNew >= oldEndTime || newEndTime <= oldStartTime) {
					continue;
				}

				// The message is filled with the other task's custom field 4, its start and end
				// times and its description.
				throw new Exception(string.Format(HtmlHelper.Resource("Task.MeetingBooked"), t.GetAttribute(keyst[4]), FormatHelper.ToTimeString(FormatHelper.ToDateTimeRu(taskStartTime)),
					FormatHelper.ToTimeString(FormatHelper.ToDateTimeRu(AddTimeString(taskStartTime, durationUpdated))), t.Description));
			}

		}

		/// <summary>
		/// Extends the base view model. A result that already carries a ViewResult is returned as
		/// it is, without the meeting data.
		/// </summary>
		public override async Task<ITaskViewModel> GetTaskViewModelAsync(AlraNixDataContext dc, Task dbTask, int? copyTaskId, ITaskSubmitModel submitModel, IAlraNixPrincipal principal, bool error = false,
			int maxExecutors = 5, int maxObservers = 5) {

			var identity = (IAlraNixIdentity)principal.Identity;
			var result = await base.GetTaskViewModelAsync(dc, dbTask, copyTaskId, submitModel, principal, error, maxExecutors, maxObservers);

			if (result.ViewResult != null) {
				return result;
			}

			// For a task not yet saved, the priority comes from the service's default (0 when
			// unset) and the status from the initial status of the first workflow found for the
			// service and type. An ArgumentException is thrown when that workflow has no initial
			// status.
			if (result.Id <= 0) {

				result.PriorityId = dc.Services.Where(s => s.Id == result.ServiceId).Select(s => s.DefaultPriorityId).First() ?? 0;
				var workflows = WorkflowRule.GetWorkflowsWithAssetIds(dc, result.ServiceId, result.TypeId, Array.Empty<int>(), Array.Empty<int>());
				var workflow = workflows.First();
				var workflowStatus = dc.WorkflowStatus.FirstOrDefault(x => x.WorkflowId == workflow.Id && x.Status.IsInitial);

				if (workflowStatus == null) {
					throw new ArgumentException(HtmlHelper.Resource("Task.NoStatusException"));
				}

				result.StatusId = workflowStatus.StatusId;

			}

			var model = this.GetMeetingViewModel(result, dc, identity);
			result.CustomModel = model;

			return result;
		}

		/// <summary>
		/// Builds the meeting form data: start and end time strings in the user's time zone, the
		/// meeting and checkbox options, the field default time, and flags for schedule and
		/// hardware access.
		/// </summary>
		public MeetingViewModel GetMeetingViewModel(ITaskViewModel model, AlraNixDataContext dc, IAlraNixIdentity identity) {

			var meetingModel = new MeetingViewModel();
			var keys = dc.TaskTypeFields.Where(x => x.TypeId == model.TypeId && x.CustomFieldId != null).ToDictionary(
				x => x.CustomFieldId,
				x => x.Id
			);

			meetingModel.Time = GetTime(keys, model, identity);
			var duration = GetDuration(keys, model);
			// GetDuration returns 0 for a missing duration and AddTimeString adds nothing for 0,
			// so EndTime then equals Time.
			meetingModel.EndTime = AddTimeString(meetingModel.Time, duration);
			meetingModel.Meetings = GetAllMeetings(model);
			meetingModel.CheckBoxes = GetCheckboxes(model);
			meetingModel.StartTime = meetingModel.Time;
			meetingModel.StartTimeDefValue = GetDefaultTime(model, identity);
			// Maps each Fields enum name in lower case to its numeric value.
			meetingModel.Fields = Enum.GetValues(typeof(Fields)).Cast<Fields>().ToDictionary(x => x.ToString().ToLower(), x => (int)x);

			var timeServerFieldId = keys[1];
			var meetingFiledId = keys[3];
			var durationFieldId = keys[2];
			// Loads the current role's permission rows for the start time, meeting and duration
			// fields.
			var permissions = dc.TaskTypeFieldPermissions.Where(p => p.RoleId == model.ServiceRole.Id && (p.FieldId == timeServerFieldId || p.FieldId == meetingFiledId || p.FieldId == durationFieldId)).ToList();
			// An existing task needs CanEdit on every loaded row, a new task needs CanInput. All
			// returns true for an empty list, so a role with no rows for these fields passes.
			meetingModel.CanViewShedule = model.Id > 0 ? permissions.All(p => p.CanEdit == true) : permissions.All(p => p.CanInput);
			meetingModel.NowTime = FormatHelper.ToDateString(FormatHelper.ToCustomTime(FormatHelper.ConvertToTimeZone(DateTime.Now, TimeZoneInfo.Local.Id, identity.TimeZoneId), "0:0"));

			// The hardware flag is set only when the setting is positive and the service exists;
			// it requires the "createtask" permission in the user's role there, a service that is
			// not archived, and an empty Services collection on it.
			var hwServiceId = _settingsService.GetFromDatabase<int>("hwserviceid");
			if (hwServiceId > 0) {
				var hardwareService = dc.Services.FirstOrDefault(sv => sv.Id == hwServiceId);
				if (hardwareService != null) {
					var suwHardware = dc.ServiceUserSimplyViews.FirstOrDefault(suw => suw.UserId == identity.Id && suw.ServiceId == hardwareService.Id);
					var hardwarePermissions = suwHardware != null && suwHardware.Role.HasPermission(dc, "createtask");

					meetingModel.HasPermissionHardware = hardwarePermissions && !hardwareService.IsArchive && !hardwareService.Services.Any();
				}
			}
			
			return meetingModel;
		}

		/// <summary>
		/// The day is bounded by GetIntervalBySchedule using the service's schedule; bookings are
		/// taken from tasks of the type whose controller name matches, compared case-insensitively.
		/// </summary>
		public SheduleViewModel GetSheduleViewModel(AlraNixDataContext dc, DateTime date, int serviceId, string controllerName, IAlraNixPrincipal principal) {

			var identity = (IAlraNixIdentity)principal.Identity;

			var schedule = dc.Services.First(s => s.Id == serviceId).Schedule;
			// The schedule's own time zone is used, or the "TimeZone" setting when it has none;
			// with no schedule the zone stays null.
			var timeZone = schedule != null ? schedule.TimeZone ?? _settingsService.GetFromDatabase("TimeZone") : null;

			var interval = GetIntervalBySchedule(date, schedule, identity.TimeZoneId, timeZone);
			var min = interval.Min;
			var max = interval.Max;

			var tasksDescription = new List<SheduleTaskDescription>();
			var sheduleDetails = new List<SheduleDetails>();

			var taskType = dc.TaskTypes.First(tt => tt.ControllerName.ToLower() == controllerName.ToLower());
			var allMeetings = GetAllNoArchiveMeetings(dc, taskType.Id);

			var allTasks = dc.Tasks.Where(t => t.TypeId == taskType.Id).ToArray();
			var tasks = new List<SheduleItem>();

			var timeList = new List<DateTime>();

			var loopTime = min;
			var intermediate = new DateTime();

			if (allTasks.Any()) {

				foreach (var meeting in allMeetings) {
					foreach (var task in allTasks) {
						// A task belongs to a meeting when its custom field 3 equals the meeting
						// key, compared as strings.
						if (task.GetCustomAttribute(3) != meeting.ToString()) {
							continue;
						}

						var bookedTime = FormatHelper.ToDateTimeRu(task.GetCustomAttribute(1));
						var bookedDuration = FormatHelper.ToInteger(task.GetCustomAttribute(2));

						// After conversion to the user's zone, a booking is skipped when it ends
						// at or before the day start or starts after the day end. Missing
						// durations count as 1 minute here too.
						if (FormatHelper.ConvertToTimeZone(bookedTime.AddMinutes(bookedDuration ?? 1), identity.TimeZoneId) <= min || FormatHelper.ConvertToTimeZone(FormatHelper.ToDateTimeRu(task.GetCustomAttribute(1)), identity.TimeZoneId) > max) { // бронь находится на границе расписанния или за его пределами 
							continue;
						}

						tasksDescription.Add(new SheduleTaskDescription(task.Id, SheduleTaskDetails(dc, task.Id, identity)));
						sheduleDetails.Add(new SheduleDetails(task.Id, task.GetCustomAttribute(4), task.GetCustomAttribute(5)));

						var keyst = dc.TaskTypeFields.Where(x => x.TypeId == task.TypeId && x.CustomFieldId != null).ToDictionary(
							x => x.CustomFieldId,
							x => x.Id
						);
						// Each shown booking gets three parallel entries keyed by task id: a text
						// description (which may be null or a no-access message), the details from
						// fields 4 and 5, and a schedule item with start, duration and meeting.
						tasks.Add(new SheduleItem(FormatHelper.ToDateTimeRu(GetTaskTime(keyst, task, identity)),
							bookedDuration ?? 1, task.Id, task.GetCustomAttribute(3), task.GetCustomAttribute(4), task.GetCustomAttribute(5)));
					}
				}
			}

			// Builds the time axis. An off-grid time between :00 and :30 snaps to :30 and is
			// stored in intermediate; a time after :30 snaps to the next full hour; :00 and :30
			// step by 30 minutes. Example: 08:15 gives 08:15, 08:30, 09:00, and so on.
			while (loopTime <= max) {
				timeList.Add(loopTime);

				if (loopTime.Minute > 0 && loopTime.Minute < 30) {
					loopTime = loopTime.ToCustomMinutes(30);
					intermediate = loopTime;
				} else if (loopTime.Minute > 0 && loopTime.Minute > 30) {
					loopTime = loopTime.AddHours(1).ToCustomMinutes(0);
				} else {
					loopTime = loopTime.AddMinutes(30);
				}
			}

			// Adds the day end when the stepping overshot it. Example: for 21:45 the list stops at
			// 21:30, so 21:45 is appended.
			if (timeList.Last() < max) {
				timeList.Add(max);
			}

			return new SheduleViewModel(taskType.Id, serviceId) {
				Details = sheduleDetails,
				Items = tasks,
				TaskDescriptions = tasksDescription,
				TimeList = timeList,
				Intermediate = intermediate,
				Meetings = allMeetings,
				SheduleDate = min
			};
		}

		/// <summary>
		/// Returns a no-access message when the task is missing or CanView denies it, and null when
		/// the user has no non-deleted role in the task's service.
		/// </summary>
		private string SheduleTaskDetails(AlraNixDataContext dc, int taskid, IAlraNixIdentity identity) {
			var task = dc.Tasks.FirstOrDefault(x => x.Id == taskid);
			if (task == null) {
				return ResourceHelper.GeneralResource("Task.NoAccess");
			}

			var keys = dc.TaskTypeFields.Where(x => x.TypeId == task.TypeId && x.CustomFieldId != null).ToDictionary(
				x => x.CustomFieldId,
				x => x.Id
			);

			var role = dc.ServiceUserSimplyViews.Where(su => su.ServiceId == task.ServiceId && su.UserId == identity.Id && !su.IsDeleted)
				.Select(x => x.Role).FirstOrDefault();

			if (role is null) {
				return null;
			}

			var permission = dc.RolePermissions.Where(x => x.RoleId == role.Id).Select(x => x.Permission.Alias.ToLower()).ToArray();
			var user = dc.Users.First(x => x.Id == identity.Id);
			if (!CanView(dc, task.Id, user, permission, task.MassIncidents)) {
				return ResourceHelper.GeneralResource("Task.NoAccess");
			}

			var descr = task.Description;
			var startTimeString = GetTaskTime(keys, task, identity);
			var startTime = FormatHelper.ToTimeString(FormatHelper.ToDateTimeRu(startTimeString));
			var endTime = FormatHelper.ToTimeString(FormatHelper.ToDateTimeRu(AddTimeString(startTimeString, FormatHelper.ToInteger(task.GetCustomAttribute(2)) ?? 1)));
			var taskName = task.GetCustomAttribute(4);

			// Formats as "start-end name" followed by "\n\r" and the description, with times in
			// the user's zone.
			return $"{startTime}-{endTime} {taskName} \n\r{descr}";
		}

		/// <summary>
		/// Reads custom field 1 with the ru-RU culture and converts it from the server's local zone
		/// to the user's zone; an unparseable value yields DateTime.MinValue formatted as a string.
		/// </summary>
		public static string GetTaskTime(IDictionary<int?, int> keys, Task task, IAlraNixIdentity identity) {
			var startTimePresent = DateTime.TryParse(task.GetAttribute(keys[1]), new CultureInfo("ru-ru"), DateTimeStyles.None, out var date);

			var result = FormatHelper.ToDateString(startTimePresent
				? FormatHelper.ConvertToTimeZone(date, TimeZoneInfo.Local.Id, identity.TimeZoneId)
				: DateTime.MinValue);

			return result;
		}

		/// <summary>
		/// Same conversion as GetTaskTime, read from a view model instead of a stored task.
		/// </summary>
		public static string GetTime(IDictionary<int?, int> keys, ITaskViewModel model, IAlraNixIdentity identity) {
			var startTimePresent = DateTime.TryParse(model.GetAttribute(keys[1]), new CultureInfo("ru-ru"), DateTimeStyles.None,
				out var date);

			var result = FormatHelper.ToDateString(startTimePresent
				? FormatHelper.ConvertToTimeZone(date, TimeZoneInfo.Local.Id, identity.TimeZoneId)
				: DateTime.MinValue);

			return result;
		}

		/// <summary>
		/// Parses the field default with the current culture, not ru-RU, and returns an empty
		/// string when it doesn't parse.
		/// </summary>
		private static string GetDefaultTime(ITaskViewModel model, IAlraNixIdentity identity) {
			var startTimePresent =
				DateTime.TryParse(model.TaskTypeFields.First(ttf => ttf.CustomFieldId == 1).DefaultValue, out var date);

			var result = startTimePresent
				? FormatHelper.ToDateString(FormatHelper.ConvertToTimeZone(date, TimeZoneInfo.Local.Id, identity.TimeZoneId))
				: "";

			return result;
		}

		private int GetDuration(IDictionary<int?, int> keys, ITaskViewModel model) {

			var durationField = keys[2];
			var durationPresent = int.TryParse(model.GetAttribute(durationField), out var duration);

			return durationPresent ? duration : 0;
		}

		public static string AddTimeString(DateTime st, string duration) {
			var durationInMinutes = FormatHelper.ToMinutes(duration);

			return AddTimeString(st, durationInMinutes);
		}

		public static string AddTimeString(string time, int minutes) {
			return AddTimeString(FormatHelper.ToDateTime(time), minutes);
		}

		/// <summary>
		/// Zero or negative minutes leave the date unchanged.
		/// </summary>
		public static string AddTimeString(DateTime date, int minutes) {
			if (minutes > 0) {
				date = date.AddMinutes(minutes);
			}

			var timeString = FormatHelper.ToDateString(date);

			return timeString;

		}

		private static NameValueCollection GetAllMeetings(ITaskViewModel model) {
			var allNoArchiveMeetings = model.TaskTypeFields.First(ttf => ttf.CustomFieldId == 3)
				.GetComboboxValues(true, model.TaskTypeComboBoxes);

			return allNoArchiveMeetings;
		}

		/// <summary>
		/// Unlike the overload above, which uses the model's combobox list, this one reads every
		/// option from the database; GetAllNoArchiveMeetings below passes only combobox rows not
		/// marked archived.
		/// </summary>
		public static NameValueCollection GetAllMeetings(AlraNixDataContext dc, int typeId) {
			var allMeetings = dc.TaskTypeFields.First(ttf => ttf.CustomFieldId == 3 && ttf.TypeId == typeId).GetComboboxValues(true);
			return allMeetings;
		}

		public static NameValueCollection GetAllNoArchiveMeetings(AlraNixDataContext dc, int typeId) {
			var allNoArchiveMeetings = dc.TaskTypeFields.First(ttf => ttf.CustomFieldId == 3 && ttf.TypeId == typeId).GetComboboxValues(true, dc.TaskTypeComboBoxes.Where(ttc => !ttc.IsArchive));
			return allNoArchiveMeetings;
		}

		/// <summary>
		/// Returns null rather than an empty dictionary when the type has no checkbox options.
		/// </summary>
		private static Dictionary<string, string> GetCheckboxes(ITaskViewModel model) {

			var checkBoxes = model.TaskTypeFields.First(ttf => ttf.CustomFieldId == 6 && ttf.TypeId == model.TypeId)
				.GetComboboxValues(true, model.TaskTypeComboBoxes) ?? new NameValueCollection();

			if (checkBoxes.Count <= 0) {
				return null;
			}

			return checkBoxes.Cast<string>().ToDictionary(p => p, p => checkBoxes[p]);
		}

		/// <summary>
		/// Working hours default to 08:00–22:00 and are replaced by the schedule's start and end
		/// for that date, converted from the schedule's zone to the user's.
		/// </summary>
		public static Interval<DateTime> GetIntervalBySchedule(DateTime date, Schedule schedule, string userTimeZoneId, string scheduleTimeZoneId) {
			var minTime = new TimeSpan(8, 0, 0);
			var maxTime = new TimeSpan(22, 0, 0);

			date = date.Date;

			if (schedule != null) {
				var timeInterval = schedule.GetWorkingHours(date, false);

				if (timeInterval != null) {
					minTime = timeInterval.TimeStart.HasValue ? FormatHelper.ConvertToTimeZone(timeInterval.TimeStart, scheduleTimeZoneId, userTimeZoneId).GetValueOrDefault().TimeOfDay : minTime;
					maxTime = timeInterval.TimeEnd.HasValue ? FormatHelper.ConvertToTimeZone(timeInterval.TimeEnd, scheduleTimeZoneId, userTimeZoneId).GetValueOrDefault().TimeOfDay : maxTime;
				}
			}

			// When the end hour is earlier than the start hour after conversion, the range becomes
			// 00:00–23:00 of the same date. Example: 20:00–02:00 gives 00:00–23:00.
			var crossesMidnight = maxTime.Hours < minTime.Hours;
			var min = date + (crossesMidnight ? new TimeSpan() : minTime);
			var max = date + (crossesMidnight ? new TimeSpan(23, 0, 0) : maxTime);

			return new Interval<DateTime>(min, max);
		}

	}
}

/*
 * Serves schedule pages and calendar fragments, and handles confirmation of user schedules. The
 * page actions (Schedule, ShowUserSchedule, UserSchedule) and the fragment actions (Month, Week,
 * Day) parse ids and check access. They fill ViewData and end in PrepareSchedule, which picks the
 * template from the action name, works out the first calendar day and renders. The confirmation
 * actions load a UserSchedule, change its state, queue a Notification and submit everything in one
 * data context. Each action opens and disposes its own AlraNixDataContext and passes it to
 * PrepareSchedule, so rendering runs while that context is still open.
 */
using AlraNix.Common;
using AlraNix.Common.ActionResult;
using AlraNix.Common.Exceptions;
using AlraNix.Common.Helpers;
using AlraNix.Domain;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.Notifications;
using AlraNix.Mvc.Infrastructure;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.Controller;
using Microsoft.AspNetCore.Http;
using NLog;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace AlraNix.Mvc.Controllers
{
    /// <summary>
    /// Create, edit, list and delete behaviour comes from EntityListController; the overrides here
    /// add the editsettings role requirement and schedule-specific data.
    /// </summary>
    [SecurityAttribute]
    public class ScheduleController : EntityListController<Schedule, AlraNixDataContext>
    {
        [AllowedRoleAttribute("editsettings")]
        public override void Save()
        {
            base.Save();
        }

        [AllowedRoleAttribute("editsettings")]
        public override void View(string entityid)
        {
            // The base edit form is used for a new entity (no id) or when "editmode" is present in
            // the query or form; any other id is redirected to the calendar page for that
            // schedule.
            if (string.IsNullOrEmpty(entityid) || !string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "editmode")))
            {
                base.View(entityid);
                return;
            }
            RedirectToAction("Schedule/" + entityid);
        }

        public void Schedule(string scheduleId)
        {
            LayoutPath = "~/views/layouts/page.haml";
            TemplatePath = "~/views/schedule/list.haml";
            ViewData["nofooter"] = true;
            RegisterScript("schedule/schedule.js");
            RegisterStylesheet("schedule/schedule.css");

            int sid;
            // A non-numeric id gives 404 before any database work is done.
            if (!int.TryParse(scheduleId, out sid))
                throw new AlraNixWebException(404);

            using (var dc = new AlraNixDataContext())
            {
                ViewData["extensions"] = dc.Extensions.Where(e => e.System == false).ToArray();
                ViewData["ScheduleId"] = sid;

                var shedulesQuery = dc.Schedules.AsQueryable();
                // Without editsettings, a caller may only see a schedule whose assigned user has
                // the caller as manager; a missing schedule gives 404, and a schedule with no
                // UserSchedule row or another manager gives 403. Only the first UserSchedule row
                // found for the schedule is checked.
                if (!Principal.IsInRole("editsettings"))
                {
                    var shedule = shedulesQuery.FirstOrDefault(x => x.Id == sid);
                    if (shedule == null)
                        throw new AlraNixWebException(404);

                    var scheduleUser = dc.UserSchedules.FirstOrDefault(x => x.ScheduleId == sid);
                    if (scheduleUser == null)
                        throw new AlraNixWebException(403);

                    var managerUser = scheduleUser.User.GetManager(dc);
                    if (managerUser == null || managerUser.Id != Identity.Id)
                        throw new AlraNixWebException(403);

                    ViewData["Schedules"] = new List<Schedule>() { shedule };
                }
                else
                {
                    // HasUserSchedules is computed in the query, and sorting happens in memory
                    // after ToList. Because false sorts before true, unassigned schedules come
                    // first, and each group is ordered by name.
                    ViewData["Schedules"] = shedulesQuery.Select(s => new
                    {
                        Schedule = s,
                        HasUserSchedules = s.UserSchedules.Any()
                    }).ToList().OrderBy(s => s.HasUserSchedules).ThenBy(s => s.Schedule.Name).Select(s => s.Schedule).ToList();
                }

                ViewData["timezones"] = TimeZoneInfo.GetSystemTimeZones();
                // The full page always starts in month view; PrepareSchedule keeps this page's
                // layout because the action name is "Schedule".
                PrepareSchedule(CalendarViewType.Month, sid, dc);
            }
        }

        public void ShowUserSchedule(string userId)
        {
            LayoutPath = "~/views/layouts/popup.haml";
            TemplatePath = "~/views/schedule/list.haml";
            ViewData["nofooter"] = true;
            RegisterScript("schedule/schedule.js");
            RegisterStylesheet("schedule/schedule.css");

            // Read-only popup view of the schedule assigned to a user; a user with no UserSchedule
            // gives 403 instead of 404.
            ViewData["readonlyform"] = true;

            int uid;
            if (!int.TryParse(userId, out uid))
                throw new AlraNixWebException(404);

            using (var dc = new AlraNixDataContext())
            {
                var userSchedule = dc.UserSchedules.FirstOrDefault(x => x.UserId == uid);
                if (userSchedule == null)
                    throw new AlraNixWebException(403);

                ViewData["ScheduleId"] = userSchedule.ScheduleId;
                ViewData["ScheduleName"] = userSchedule.Schedule.Name;
                ViewData["timezones"] = TimeZoneInfo.GetSystemTimeZones();
                PrepareSchedule(CalendarViewType.Month, userSchedule.ScheduleId, dc);
            }
        }

        [AllowedRoleAttribute("editsettings")]
        protected override void BeforeSubmit(AlraNixDataContext dc, Schedule entity)
        {
            // The name is cleaned before it is written into NameXml, so the localized XML never
            // holds the raw input. TimeZone is overwritten with the editor's own zone on every
            // save.
            entity.Name = XSSHelper.ClearXXS(entity.Name);
            entity.TimeZone = Identity.TimeZoneId;
            entity.NameXml = LINQHelper.SetCurrentLanguageText(entity.Name, entity.NameXml);
            entity.DescriptionXml = LINQHelper.SetCurrentLanguageText(entity.Description, entity.DescriptionXml);
        }

        [AllowedRoleAttribute("editsettings")]
        public override void List()
        {
            using (var dc = new AlraNixDataContext())
            {
                // ToArray loads the extensions before the context is disposed, so the view can
                // still use them after base.List runs.
                ViewData["extensions"] = dc.Extensions.Where(e => e.System == false).ToArray();
            }
            base.List();
        }

        [AllowedRoleAttribute("editsettings")]
        public override void Delete()
        {
            base.Delete();
        }

        /// <summary>
        /// Writes the display string of the schedule's time zone, or of the caller's zone when the
        /// schedule has none. A bad id or a missing schedule writes an empty response. First throws
        /// if no system zone has that id.
        /// </summary>
        public void GetCurrentTimeZone(string scheduleid)
        {
            using (var dc = new AlraNixDataContext())
            {
                int id;
                if (!int.TryParse(scheduleid, out id))
                    return;

                var schedule = dc.Schedules.FirstOrDefault(x => x.Id == id);
                if (schedule == null)
                    return;
                var tz = schedule.TimeZone ?? Identity.TimeZoneId;

                Response.WriteAsync(TimeZoneInfo.GetSystemTimeZones().First(x => x.Id == tz).ToString()).Wait();
            }
        }

        public void GetConfirmationStatus(string scheduleid)
        {
            using (var dc = new AlraNixDataContext())
            {
                int id;
                if (!int.TryParse(scheduleid, out id))
                    return;

                // When the schedule has no assigned user, an empty string is written; otherwise
                // HTML from the first matching UserSchedule, built with the caller's editusers
                // role and time zone.
                var userSchedule = dc.UserSchedules.FirstOrDefault(x => x.ScheduleId == id);
                var htmlConfirmationStatus = "";
                if (userSchedule != null)
                    htmlConfirmationStatus = userSchedule.CurrentConfirmationDetailsHtml(Principal.IsInRole("editusers"), Identity.TimeZoneId);
                Response.WriteAsync(htmlConfirmationStatus).Wait();
            }
        }


        /// <summary>
        /// Used by Month, Week and Day, which take the schedule id from the "scheduleid" query or
        /// form value; a non-integer gives 404.
        /// </summary>
        private void PrepareSchedule(CalendarViewType period)
        {
            int scheduleid;
            if (!int.TryParse(RequestHelper.QueryForm(Request, "scheduleid"), out scheduleid))
                throw new AlraNixWebException(404);

            using (var dc = new AlraNixDataContext())
            {
                PrepareSchedule(period, scheduleid, dc);
            }
        }

        private void PrepareSchedule(CalendarViewType period, int scheduleid, AlraNixDataContext dc)
        {

            // Only the two full-page actions keep a layout. Month, Week, Day and UserSchedule
            // render a bare fragment.
            if (Action.ToUpperInvariant() != "SCHEDULE" && Action.ToUpperInvariant() != "SHOWUSERSCHEDULE")
            {
                LayoutPath = "none";
            }
            // This replaces any TemplatePath the caller set. For example, the Week action renders
            // "~/views/schedule/_Week.haml", and Schedule renders "_Schedule.haml".
            TemplatePath = "~/views/schedule/_" + Action + ".haml";

            var culture = CultureInfo.CurrentCulture;
            // The date is parsed with the current culture and defaults to today. A value that
            // cannot be parsed throws FormatException.
            var date = !string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "date")) ? DateTime.Parse(RequestHelper.QueryForm(Request, "date"), culture.DateTimeFormat) : DateTime.Now.Date;

            ViewData["Date"] = date;

            var schedule = dc.Schedules.FirstOrDefault(s => s.Id == scheduleid);
            ViewData["Schedule"] = schedule;

            var firstDay = date;
            switch (period)
            {
                case CalendarViewType.Day:
                    // Day view ignores the requested date and always starts from today.
                    firstDay = DateTime.Today;
                    break;
                case CalendarViewType.Week:
                    // Weeks start on Monday, and Sunday is treated as day 7. A Wednesday (3) moves
                    // back 3 - 1 = 2 days to Monday, and a Sunday moves back 6 days.
                    firstDay = date.AddDays(-1 * (date.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)date.DayOfWeek) + 1);
                    break;
                case CalendarViewType.Month:
                    firstDay = new DateTime(date.Year, date.Month, 1);
                    // currentMonthDayOfWeek is the 1-based Monday-first position of the 1st, so
                    // there are currentMonthDayOfWeek - 1 leading cells from the previous month.
                    var currentMonthDayOfWeek = firstDay.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)firstDay.DayOfWeek;
                    // Example: a 31-day month starting on Saturday (6) gives ceil((5 + 31) / 7) =
                    // ceil(5.14) = 6 rows; a 28-day month starting on Monday gives exactly 4.
                    var rows = (int)Math.Ceiling((currentMonthDayOfWeek - 1 + DateTime.DaysInMonth(date.Year, date.Month)) / 7d);
                    ViewData["Rows"] = rows;
                    // The grid start moves back to the Monday on or before the 1st: 5 days for a
                    // Saturday start, 0 for a Monday start.
                    firstDay = firstDay.AddDays(-1 * currentMonthDayOfWeek + 1);
                    break;
            }

            ViewData["Firstday"] = firstDay;

            if (schedule != null)
            {
                // The zone is taken from the request's "timezone", then the schedule's zone, then
                // the caller's. An unknown id makes FindSystemTimeZoneById throw.
                var tz = TimeZoneInfo.FindSystemTimeZoneById((RequestHelper.QueryForm(Request, "timezone") ?? schedule.TimeZone) ?? Identity.TimeZoneId);

                string id;
                // The view receives an IANA id when a Windows id can be converted; otherwise the
                // id is passed on unchanged, for example when it is already IANA.
                if (!TimeZoneInfo.TryConvertWindowsIdToIanaId(tz.Id, out id))
                    id = tz.Id;
                ViewData["timezoneid"] = id;
            }

            // Called before the caller disposes its context, so the Schedule entity in ViewData is
            // rendered while dc is still open.
            RenderView();
        }
        public void Month()
        {
            PrepareSchedule(CalendarViewType.Month);
        }
        public void Week()
        {
            PrepareSchedule(CalendarViewType.Week);
        }
        public void Day()
        {
            PrepareSchedule(CalendarViewType.Day);
        }

        public void DayDetails(string scheduleid)
        {
            var sdate = RequestHelper.QueryForm(Request, "sdate");
            LayoutPath = "none";
            TemplatePath = "~/views/schedule/daydetails.haml";

            var culture = CultureInfo.CurrentCulture;
            // A missing or badly formatted "sdate" throws here, before any database work.
            DateTime date = DateTime.Parse(sdate, culture.DateTimeFormat);

            ViewData["date"] = date;
            ViewData["timezoneid"] = (RequestHelper.QueryForm(Request, "timezone") ?? Identity.TimeZoneId);

            using (var dc = new AlraNixDataContext())
            {
                int sid;
                // The parse result is ignored, so an invalid id leaves sid at 0 and the lookup
                // runs with 0. When nothing matches, the "schedule" key stays unset.
                // SingleOrDefault throws if more than one row matches.
                int.TryParse(scheduleid, out sid);
                Schedule schedule = dc.Schedules.SingleOrDefault(s => s.Id == sid);
                if (schedule != null)
                    ViewData["schedule"] = schedule;

                RenderView();
            }
        }

        public void UserSchedule(string userid)
        {
            using (var dc = new AlraNixDataContext())
            {
                ViewData["nofooter"] = true;
                RegisterScript("schedule/schedule.js");
                RegisterStylesheet("schedule/schedule.css");
                int uid;

                if (!int.TryParse(userid, out uid))
                    throw new AlraNixWebException(404);

                // First throws when the user has no schedule, unlike the FirstOrDefault checks in
                // the other actions.
                UserSchedule userSchedule = dc.UserSchedules.First(us => us.UserId == uid);
                ViewData["userSchedule"] = userSchedule;
                ViewData["userTimeZone"] = Identity.TimeZoneId;
                // "canEdit" is only set for editusers and is absent otherwise, never false.
                if (Principal.IsInRole("editusers"))
                    ViewData["canEdit"] = true;

                PrepareSchedule(CalendarViewType.Month, userSchedule.ScheduleId, dc);
            }
        }

        public void GetConfirmationRequestForm()
        {
            int userId = 0;
            int scheduleId = 0;
            using (var dc = new AlraNixDataContext())
            {
                // Missing or non-numeric ids stay 0. An unknown user is replaced by an empty User,
                // so the notification model is still built.
                if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "userid")))
                    int.TryParse(RequestHelper.QueryForm(Request, "userid"), out userId);
                if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "scheduleId")))
                    int.TryParse(RequestHelper.QueryForm(Request, "scheduleId"), out scheduleId);
                var employee = dc.Users.FirstOrDefault(x => x.Id == userId);
                ViewData["notificationMailTemplate"] = new NotificationSheduleConfirm(dc, employee ?? new User(), scheduleId);
            }
            TemplatePath = "~/views/user/confirmationrequestform.haml";
            LayoutPath = "none";
            RenderView();
        }
        /// <summary>
        /// schid is a UserSchedule id, not a Schedule id. A non-integer or zero value renders
        /// nothing.
        /// </summary>
        public void ConfirmUserSchedule(string schid)
        {
            try
            {
                var scheduleuserId = 0;
                if (int.TryParse(schid, out scheduleuserId))
                {
                    if (scheduleuserId != 0)
                    {
                        using (var dc = new AlraNixDataContext())
                        {
                            var schedule =  dc.UserSchedules.FirstOrDefault(x => x.Id == scheduleuserId);
                            // The change goes ahead only if IsCanChangeSchedule allows it for this
                            // identity and its editusers role. Otherwise the "not found" message
                            // is shown.
                            if (schedule != null &&
                                schedule.IsCanChangeSchedule(dc, Identity.Id, Principal.IsInRole("editusers")))
                            {
                                schedule.ConfirmSchedule(true, Identity.Name, dc);
                                // The notification goes to the schedule owner's email with an
                                // empty body, and SubmitChanges saves it together with the
                                // confirmation.
                                dc.Notifications.Add(new Notification { InsertDate = DateTime.Now, Subject = ResourceHelper.GeneralResource("Schedule.YourScheduleConfirmed"), Recipient = schedule.User.Email, Body = ""});
                                dc.SubmitChanges();
                                    
                                RenderConfirmMessage(ResourceHelper.GeneralResource("Schedule.SheduleIsConfirmed"));
                            }
                            else
                            {
                                RenderConfirmMessage(ResourceHelper.GeneralResource("Schedule.ScheduleNotFound"));
                            }
                        }
                    }
                
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged together with the raw input, and the exception message is
                // shown to the caller in the same confirmation view.
                string errorRussian =
                    String.Format("{0} \n Входное значение: {1}", ex,schid);
                string errorEnglish =
                    String.Format("{0} \n Input value: {1}", ex,schid);

                WriteToLogHelper.Log("Ошибка при подтверждении расписания", "Error evaluating ticket",
                        errorRussian, errorEnglish);

                RenderConfirmMessage(ex.Message);
                return;
            }
            
        }

		public void SendUserScheduleCard()
		{
			try
			{
				using (var dc = new AlraNixDataContext())
				{
					var recipient = RequestHelper.QueryForm(Request, "Recipient");
					var subject = RequestHelper.QueryForm(Request, "Subject");
					var body = RequestHelper.QueryForm(Request, "Body");
					// The sender is the EmailFrom of the default SMTP entry with a non-empty
					// address. If there is none, EmailFrom is null.
					var emails = dc.Smtps.Where(g => g.EmailFrom != null && g.EmailFrom != "").Where(s => s.IsDefault).Select(g => g.EmailFrom).FirstOrDefault();
					// Recipient, subject and body are copied from the request as they are. The
					// notification is only queued here; SentDate stays null.
					var notification = new Notification
					{
						InsertDate = DateTime.Now,
						Recipient = recipient,
						Subject = subject,
						Body = body,
						DeadlineDate = null,
						SentDate = null,
						TaskId = null,
						ReactionDate = null,
						IsSms = false,
						EmailFrom = emails
					};

					dc.Notifications.Add(notification);
					dc.SubmitChanges();

					RenderJson(new AJAXResult
					{
						Description = ResourceHelper.GeneralResource("User.UserScheduleNotificationSend")
					});
				}
			}
			catch (Exception ex)
			{
				// Both success and failure return an AJAXResult, and a failure carries only the
				// exception message.
				RenderJson(new AJAXResult
				{
					Description = ex.Message
				});
			}
		}

        /// <summary>
        /// Shared renderer for the confirmation outcome: a single text in the mail-action template
        /// without a layout.
        /// </summary>
        private void RenderConfirmMessage(string text)
        {
            ViewData["text"] = text;
            LayoutPath = "none";
            TemplatePath = "~/views/schedule/actionfrommail.haml";
            RenderView();
        }

        /// <summary>
        /// Toggles confirmation of a user's schedule. Only editusers callers change anything, but
        /// every caller with a valid user id receives the current status HTML.
        /// </summary>
        public void ManualChangeConfirmationStatus()
        {
            using (var dc = new AlraNixDataContext())
            {
                int userid;
                if (!int.TryParse(RequestHelper.QueryForm(Request, "userid"), out userid))
                    return;
                var userSchedule = dc.UserSchedules.FirstOrDefault(us => us.UserId == userid);
                if (userSchedule == null)
                    return;

                var isEdit = Principal.IsInRole("editusers");
                if (isEdit)
                {
                    if (userSchedule.IsConfirmed)
                    {
                        // Unconfirming clears the confirmation date and editor name, and no
                        // notification is sent.
                        userSchedule.IsConfirmed = false;
                        userSchedule.ConfirmationDate = null;
                        userSchedule.EditorName = null;
                    }
                    else
                    {
                        // Confirming queues the same owner notification as ConfirmUserSchedule,
                        // and it is saved together with the status change.
                        userSchedule.ConfirmSchedule(true, Identity.Name, dc);
                        dc.Notifications.Add(new Notification { InsertDate = DateTime.Now, Subject = ResourceHelper.GeneralResource("Schedule.YourScheduleConfirmed"), Recipient = userSchedule.User.Email, Body = "" });
                    }
                    dc.SubmitChanges();
                }
                // The HTML is built after SubmitChanges, so it shows the new state.
                Response.WriteAsync(userSchedule.CurrentConfirmationDetailsHtml(isEdit, Identity.TimeZoneId)).Wait();
            }
        }
    }
}

/*
 * Edits schedule periods: a named period that starts on a date and has a list of day slots, each
 * with work and break times. EntityLoaded prepares a new period from the scheduleid and date
 * parameters and seeds seven days. BeforeSubmit resizes the day list to the posted count and
 * copies each slot's times from the numbered form fields. When the current user may not change the
 * linked user schedule, changed slots are flagged as unconfirmed and the schedule is unconfirmed.
 * EntityDeleted unconfirms such schedules after periods are removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Globalization;
using AlraNix.Domain.Models;
using AlraNix.Common.Exceptions;
using AlraNix.Common.ActionResult;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Filters;
using AlraNix.Domain.Security;
using AlraNix.Domain.Helpers;
using System.Net.Mail;
using AlraNix.Domain.Extensions;
using System.Data.Common;
using AlraNix.Security;
using Newtonsoft.Json;

namespace AlraNix.Mvc.Controllers
{
    [AlraNix.Security.Security]
    public class SchedulePeriodController : AlraNix.Web.Infrastructure.Controller.EntityListController<AlraNix.Domain.Models.SchedulePeriod, AlraNix.Domain.Models.AlraNixDataContext>
    {
        /// <summary>
        /// Set by TryParse in EntityLoaded, and left at 0 when scheduleid does not parse.
        /// </summary>
        private int _scheduleId;

        /// <summary>
        /// Returns null when the current user is not an AlraNixPrincipal.
        /// </summary>
        protected AlraNixPrincipal CurrentPrincipal
        {
            get
            {
                return Context.User as AlraNixPrincipal;
            }
        }

        public SchedulePeriodController()
        {
            ViewData["whitebg"] = true;
            LayoutPath = "~/views/layouts/popup.haml";

            RegisterStylesheet(new string[] {
                "schedule/schedule.css"
            });
        }

        protected override void EntityLoaded(AlraNixDataContext dc, SchedulePeriod entity)
        {
            RegisterScript(new string[] {
                    "jquery.timeselect.js",
                    "date.js",
                    "jquery.scrollto.js"
            });
            RegisterStylesheet(new string[] {
                "timeselect/jquery.timeselect.css"
            });

            string Timezone;
            // Initialisation runs only for a new period that has no schedule attached yet.
            if (entity.Id == 0 && entity.Schedule == null)
            {
                // A bad scheduleid adds a form error but continues with 0, which then finds no
                // schedule.
                if (!Int32.TryParse(RequestHelper.QueryForm(Request, "scheduleid"), out _scheduleId))
                {
                    ViewData.Exceptions.Add(new Exception(ResourceHelper.GeneralResource("Schedule.TimetableNotSetCreatingImpossible")));
                }

                // The date is parsed with the current culture. If it fails, TryParse leaves
                // DateTime.MinValue as the start date.
                if (entity.DateStart == DateTime.MinValue)
                {
                    DateTime entityStart;
                    DateTime.TryParse(RequestHelper.QueryForm(Request, "date"), CultureInfo.CurrentCulture, DateTimeStyles.None, out entityStart);
                    entity.DateStart = entityStart;
                }

                entity.ScheduleId = _scheduleId;
                entity.Schedule = dc.Schedules.FirstOrDefault(s => s.Id == _scheduleId);
                if (entity.Schedule == null)
                {
                    ViewData.Exceptions.Add(new Exception(ResourceHelper.GeneralResource("Schedule.TimetableNotSetCreatingImpossible")));
                }
                else
                {

                    entity.Name = entity.Schedule.Name + " с " + FormatHelper.ToDateString(entity.DateStart);
                }

                entity.TypeId = 1;
                // Seeds seven slots numbered 0 to 6 when the period has none.
                if (entity.ScheduleDays.Count == 0)
                {
                    for (int i = 0; i < 7; i++)
                        entity.ScheduleDays.Add(new AlraNix.Domain.Models.ScheduleDay()
                        {
                            Day = i
                        });
                }
            }

            // An empty timezone parameter counts as absent, so "timezone=" falls through to the
            // schedule's zone and then to the user's.
            if(!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "timezone")))
            {
                Timezone = RequestHelper.QueryForm(Request, "timezone");
            }
            else if(entity.Schedule!=null && !string.IsNullOrEmpty(entity.Schedule.TimeZone))
            {
                Timezone = entity.Schedule.TimeZone;
            }
            else
            {
                Timezone = Identity.TimeZoneId;
            }

            ViewData["timezoneid"] = Timezone;

            // Schedule is dereferenced only when no error was recorded. A missing schedule always
            // adds an error above, so this line is not reached with a null schedule.
            if (!ViewData.Exceptions.Any() && !entity.Schedule.UserSchedules.Any())
                ViewData["timezones"] = System.TimeZoneInfo.GetSystemTimeZones();
        }

        protected override void BeforeSubmit(AlraNixDataContext dc, SchedulePeriod entity)
        {
            var sTimeZone = RequestHelper.QueryForm(Request, "timezone")??entity.Schedule.TimeZone ?? Identity.TimeZoneId;

            int cnt;

            // An unparsable days value gives 0. All slots are then trimmed, ok stays false, and
            // the method throws at the end.
            int.TryParse(RequestHelper.QueryForm(Request, "days"), out cnt);

            entity.GetErrorIfCrossPeriods(dc);


            // Pads or trims the slot list from the end until it has exactly cnt entries.
            while (entity.ScheduleDays.Count < cnt)
            {
                entity.ScheduleDays.Add(new ScheduleDay());
            }

            while (entity.ScheduleDays.Count > cnt)
            {
                entity.ScheduleDays.Remove(entity.ScheduleDays.Last());
            }

            var schedule = dc.UserSchedules.FirstOrDefault(x => x.ScheduleId == entity.ScheduleId);

            // skip is true when a linked user schedule exists and the user may not change it,
            // which selects the unconfirmed-change path.
            bool skip = schedule != null && !schedule.IsCanChangeSchedule(dc, Identity.Id, Principal.IsInRole("editusers"));

            bool ok = false;

            // Takes a list copy so that slots can be indexed by position.
            var scheduleDays = entity.ScheduleDays.ToList();

            for (int i = 0; i < cnt; i++)
            {
                var item = scheduleDays[i];
                // Slots are renumbered 0 to cnt-1 in list order.
                item.Day = i;
                // A non-empty dayN field marks slot N as a working day. Its times are parsed
                // against the period's DateStart.
                if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "day" + i.ToString())))
                {

                    var timeStart = FormatHelper.ParseTime(entity.DateStart, RequestHelper.QueryForm(Request, "timestart" + i.ToString()));
                    var timeEnd = FormatHelper.ParseTime(entity.DateStart, RequestHelper.QueryForm(Request, "timeend" + i.ToString()));
                    var breakStart = FormatHelper.ParseTime(entity.DateStart, RequestHelper.QueryForm(Request, "breakstart" + i.ToString()));
                    var breakEnd = FormatHelper.ParseTime(entity.DateStart, RequestHelper.QueryForm(Request, "breakend" + i.ToString()));

                    // In the restricted path, a slot is flagged only when a parsed time differs
                    // from its stored value. Otherwise the flags are cleared.
                    if (skip)
                    {
                        if (item.TimeStart != timeStart || item.TimeEnd != timeEnd || item.BreakEnd != breakEnd || item.BreakStart != breakStart)
                        {
                            item.Changed = DateTime.Now;
                            item.IsNotConfirm = true;
                        }

                        
                    }
                    else
                    {
                        item.Changed = null;
                        item.IsNotConfirm = null;
                    }


                    item.TimeStart = timeStart;
                    item.TimeEnd = timeEnd;
                    item.BreakStart = breakStart;
                    item.BreakEnd = breakEnd;
                    ok = true;
                }
                else
                {
                    // Turning off a day that had any times counts as a change in the restricted
                    // path.
                    if (skip)
                    {
                        if (item.TimeStart != null || item.TimeEnd != null || item.BreakEnd != null || item.BreakStart != null)
                        {
                            item.Changed = DateTime.Now;
                            item.IsNotConfirm = true;
                        }

                        
                    }

                    item.TimeStart = null;
                    item.TimeEnd = null;
                    item.BreakStart = null;
                    item.BreakEnd = null;

                }
            }

            // Saves the chosen zone on the schedule itself, not on the period.
            dc.Schedules.First(x => x.Id == entity.ScheduleId).TimeZone = sTimeZone;

            if (skip)
            {
                // The schedule is unconfirmed once per save, after all slots are processed.
                schedule.ConfirmSchedule(false, Identity.Name, dc);
            }

            // At least one working day is required. The exception is thrown after the slots and
            // the time zone have already been changed on the tracked entities.
            if (!ok)
            {
                throw new Exception(ResourceHelper.GeneralResource("Schedule.OneDayWorkingNoPointCreatingSchedule"));
            }
        }

        /// <summary>
        /// Renders the view instead of redirecting, so the popup stays open.
        /// </summary>
        public override void RedirectAfterSave(int entityId)
        {
            RenderView();
        }

        /// <summary>
        /// Periods are always removed. For each one, the linked schedule is unconfirmed when the
        /// user may not change it.
        /// </summary>
        protected override void EntityDeleted(AlraNix.Domain.Models.AlraNixDataContext dc, List<SchedulePeriod> deleted)
        {
            base.EntityDeleted(dc, deleted);
            foreach (var del in deleted)
            {
                var schedule = dc.UserSchedules.FirstOrDefault(x => x.ScheduleId == del.ScheduleId);

                if (schedule != null )
                {
                    if (!schedule.IsCanChangeSchedule(dc, Identity.Id, Principal.IsInRole("editusers")))
                    {
                        schedule.ConfirmSchedule(false, Identity.Name, dc);
                    }
                }
            }
        }

    }
}

/*
 * Saves and deletes a schedule's exception for one date, a record that holds its own start, end
 * and break times. Save reads id, scheduleid and date from the request, then reuses a flagged row
 * for that date, creates a new one or loads one by id. It copies the form onto the entity, checks
 * that the times are paired, and runs the schedule permission logic before BeforeSubmit and the
 * commit. Delete removes exceptions outright, or marks them deleted and unconfirmed when the
 * linked user schedule may not be changed. Errors are returned as JSON when a json parameter is
 * present, and otherwise collected in ViewData for the re-rendered form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using SqlException = System.Data.Common.DbException;
using System.Globalization;
using AlraNix.Domain.Models;
using AlraNix.Domain.Models.Base;
using AlraNix.Common.Exceptions;
using AlraNix.Common.ActionResult;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Filters;
using AlraNix.Domain.Security;
using AlraNix.Domain.Helpers;
using System.Net.Mail;
using Newtonsoft.Json;
using AlraNix.Domain.Extensions;
using AlraNix.Security;
using Microsoft.AspNetCore.Http;

namespace AlraNix.Mvc.Controllers
{
    [AlraNix.Security.Security]
    public class ScheduleDayExceptionController : AlraNix.Web.Infrastructure.Controller.EntityListController<AlraNix.Domain.Models.ScheduleDayException, AlraNix.Domain.Models.AlraNixDataContext>
    {
        /// <summary>
        /// The constructor sets LayoutPath, so the page.haml fallback at the end of Save only
        /// applies if something clears it first.
        /// </summary>
        public ScheduleDayExceptionController()
        {
            ViewData["whitebg"] = true;

            LayoutPath = "~/views/layouts/popup.haml";
        }
        public override void Save()
        {
            using (AlraNixDataContext dc = new AlraNixDataContext())
            {
                // Missing parameters are allowed, because each check below throws only when a
                // value is present but does not parse. Without them, id and scheduleid stay 0 and
                // date stays DateTime.MinValue.
                int id = 0;
                int scheduleid = 0;
                DateTime date = DateTime.MinValue;

                ScheduleDayException entity = null;
                // Holds an exception already stored for the same date whose IsDeleted has any
                // value. A new request reuses that row instead of adding a second one.
                ScheduleDayException oldEx = null;

                try
                {
                    if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "id")) && !int.TryParse(RequestHelper.QueryForm(Request, "id"), out id))
                    {
                        throw new Exception("Неправильный идентификатор");
                    }
                    if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "scheduleid")) && !Int32.TryParse(RequestHelper.QueryForm(Request, "scheduleid"), out scheduleid))
                    {
                        throw new Exception("Исключение не может быть не привязано к расписанию");
                    }
                    // A date that parses to DateTime.MinValue, such as 0001-01-01, is rejected the
                    // same way as one that does not parse.
                    if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "date")) && (!DateTime.TryParse(RequestHelper.QueryForm(Request, "date"), out date) || date == DateTime.MinValue))
                    {
                        throw new Exception("Исключение не может быть не привязано к дате");
                    }
                    var schedule = dc.UserSchedules.FirstOrDefault(x => x.ScheduleId == scheduleid);
                    if (schedule != null)
                    {
                        // SingleOrDefault throws if two such rows exist for the date, and the
                        // general catch then reports that error.
                        oldEx = schedule.Schedule.ScheduleDayExceptions.SingleOrDefault(x => x.Date == date && x.IsDeleted.HasValue);

                    }

                    // With id <= 0 the flagged row for the date is reused, or a new entity is
                    // made. With id > 0 the row is loaded by its key.
                    entity = id <= 0 ? oldEx ?? new ScheduleDayException() : dc.ScheduleDayExceptions.FirstOrDefault(x => x.Id == id);
                    // Keeps the four time values from before the request overwrites them, so the
                    // comparison below can tell whether the user edited them.
                    var oldEntity = new ScheduleDayException { TimeEnd = entity.TimeEnd, TimeStart = entity.TimeStart,BreakEnd = entity.BreakEnd,BreakStart=entity.BreakStart};
                    BeforeEntityInitialized(dc, entity);

                    RequestHelper.InitializeFromRequest(Request, entity);


                    // XOR requires each pair to be both set or both empty. TimeStart=09:00 with an
                    // empty TimeEnd gives true ^ false = true and throws.
                    if ((entity.TimeEnd.HasValue ^ entity.TimeStart.HasValue) || (entity.BreakEnd.HasValue ^ entity.BreakStart.HasValue))
                    {
                        throw new Exception(ResourceHelper.GeneralResource("Errors.NullDateTime"));
                    }


                    if (schedule != null)
                    {

                        // The restricted path runs only when IsCanChangeSchedule returns false for
                        // the current user id and editusers role.
                        if (!schedule.IsCanChangeSchedule(dc, Identity.Id, Principal.IsInRole("editusers")))
                        {
                            // The entity is flagged when it is new, when it reuses a flagged row,
                            // or when any of the four times differs from the snapshot.
                            if (entity.Id == 0 || oldEx != null || oldEntity.TimeStart != entity.TimeStart || oldEntity.TimeEnd != entity.TimeEnd || oldEntity.BreakEnd != entity.BreakEnd || oldEntity.BreakStart != entity.BreakStart)
                                entity.SetChanges(true);

                            // Clearing IsDeleted means the reused row no longer matches the oldEx
                            // filter on later saves.
                            if(oldEx != null)
                                entity.IsDeleted = null;

                            // The schedule is unconfirmed after any restricted save, whether or
                            // not the times changed.
                            schedule.ConfirmSchedule(false, Identity.Name, dc);
                        }
                        else
                            entity.SetChanges(false);
                    }

                    // Only a new entity has Id 0, because a reused oldEx row already has a key.
                    if (entity.Id == 0)
                    {
                        dc.ScheduleDayExceptions.Add(entity);
                        // Tells the base controller that this save created a record.
                        NewEntity = true;
                    }

                    // BeforeSubmit can throw the one-exception-per-date error, which jumps to the
                    // catch before anything is written.
                    BeforeSubmit(dc, entity);

                    ModelChangedList mcl = dc.GetChangeSet();

                    // SubmitChanges runs only when the change set is non-empty, so an unchanged
                    // form causes no database round trip.
                    if (mcl.Updates.Count > 0 || mcl.Inserts.Count > 0 || mcl.Deletes.Count > 0)
                        dc.SubmitChanges();

                    AfterSubmit(dc, entity);

                    // Stores the request id, not the entity's key, so a newly created exception
                    // records 0 here.
                    Session.SetInt32(Name + "_changed", id);

                    ViewData["postback"] = true;
                }
                catch (AlraNixWebException)
                {
                    // Application exceptions bypass the form error handling and go to the caller
                    // unchanged.
                    throw;
                }
                catch (SqlException ex)
                {
                    // SqlException is the DbException alias from the usings, so a database error
                    // from any provider is wrapped here.
                    var exn = SqlExceptionHelper.WrapException(ex);

                    // When json is requested, the error is rendered as an AJAXResult and Save
                    // stops without building the form.
                    if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "json")))
                    {
                        RenderJson(new AJAXResult(exn));
                        return;
                    }
                    else
                    {
                        ViewData.Exceptions.Add(exn);
                    }
                }
                catch (Microsoft.EntityFrameworkCore.DbUpdateException ex)
                {
                    var exn = SqlExceptionHelper.WrapException(ex);
                    if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "json")))
                    {
                        RenderJson(new AJAXResult(exn));
                        return;
                    }
                    else
                    {
                        ViewData.Exceptions.Add(exn);
                    }
                }
                catch (Exception ex)
                {
                    // This also catches the validation messages thrown above, so they appear as
                    // form errors.
                    if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "json")))
                    {
                        RenderJson(new AJAXResult(ex));
                        return;
                    }
                    else
                    {
                        ViewData.Exceptions.Add(ex);
                    }

                }


                // The entity is null when parsing failed before it was assigned. In that case
                // EntityLoaded is skipped, and the form gets no entity.
                if (entity != null)
                    EntityLoaded(dc, entity);

                // The closeaftersave and returnaftersave options are honoured only after a save
                // without errors.
                if (ViewData.Exceptions.Count == 0)
                {
                    if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "closeaftersave")))
                    {
                        ViewData["closeaftersave"] = true;
                    }

                    if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "returnaftersave")))
                    {
                        ReturnAfterSave(RequestHelper.QueryForm(Request, "returnaftersave"));
                        return;
                    }

                }

                if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "json")))
                {
                    // A successful JSON call returns the saved entity itself.
                    RenderJson(entity);
                    return;
                }

                RegisterFormScripts();

                if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "tab")))
                {
                    ViewData["tab"] = RequestHelper.QueryForm(Request, "tab");
                }

                ViewData["entity"] = entity;

                if (ViewData.Exceptions.Count > 0)
                {
                    // A failed save puts the entity and the exception list in the session
                    // alongside the re-rendered form.
                    Session.SetObject("ErrorEntity", entity);
                    Session.SetObject("ErrorText", ViewData.Exceptions);

                }

                if (string.IsNullOrEmpty(TemplatePath))
                    TemplatePath = "~/views/" + Name + "/form.haml";

                if (string.IsNullOrEmpty(LayoutPath))
                    LayoutPath = "~/views/layouts/page.haml";

                RenderView();
            }
        }
        /// <summary>
        /// Accepts one id or a comma-separated list. "3,5" goes through GetIdsFromString and "7"
        /// becomes {7}. A string that starts with a comma has IndexOf 0, so it takes the single-id
        /// path and fails to parse.
        /// </summary>
        public override void Delete()
        {
            using (AlraNixDataContext dc = new AlraNixDataContext())
            {
                try
                {
                    if (string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "id")))
                        throw new ArgumentException("Идентификатор записи не передан");

                    int[] ids;

                    if (RequestHelper.QueryForm(Request, "id").IndexOf(',') > 0)
                        ids = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "id"));
                    else
                    {
                        ids = new int[] { 0 };
                        if (!int.TryParse(RequestHelper.QueryForm(Request, "id"), out ids[0]))
                            throw new ArgumentException("Неправильный идентификатор");
                    }

                    List<ScheduleDayException> deleted = new List<ScheduleDayException>();

                    foreach (int i in ids)
                    {
                        // Ids that match no row are skipped without error.
                        var entity = dc.ScheduleDayExceptions.FirstOrDefault(x => x.Id == i);

                        if (entity != null)
                        {
                            var schedule = dc.UserSchedules.FirstOrDefault(x => x.ScheduleId == entity.ScheduleId);
                            // A restricted schedule gets a soft delete: the row is stamped, marked
                            // unconfirmed and deleted, and the schedule is unconfirmed. In every
                            // other case the row is removed.
                            if (schedule != null && !schedule.IsCanChangeSchedule(dc, Identity.Id, Principal.IsInRole("editusers")))
                            {
                                entity.Changed = DateTime.Now;
                                entity.IsNotConfirm = true;
                                entity.IsDeleted = true;
                                schedule.ConfirmSchedule(false, Identity.Name, dc);
                            }
                            else
                            {
                                deleted.Add(entity);
                                dc.ScheduleDayExceptions.Remove(entity);
                            }
                        }
                    }

                    // EntityDeleted runs before the commit and receives only the rows that were
                    // actually removed.
                    EntityDeleted(dc, deleted);
                    // The soft-delete path produces updates, not deletes, so both counts are
                    // checked before submitting.
                    if (dc.GetChangeSet().Deletes.Count > 0 || dc.GetChangeSet().Updates.Count > 0)
                        dc.SubmitChanges();
                }
                catch (System.Data.Common.DbException ex)
                {
                    var exn = SqlExceptionHelper.WrapException(ex);
                    if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "json")))
                    {
                        RenderJson(new AJAXResult(exn));
                        return;
                    }
                    else
                    {
                        ViewData.Exceptions.Add(exn);
                    }
                }
                catch (Microsoft.EntityFrameworkCore.DbUpdateException ex)
                {
                    var exn = SqlExceptionHelper.WrapException(ex);
                    if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "json")))
                    {
                        RenderJson(new AJAXResult(exn));
                        return;
                    }
                    else
                    {
                        ViewData.Exceptions.Add(exn);
                    }
                }
                catch (Exception ex)
                {
                    if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "json")))
                    {
                        RenderJson(new AJAXResult(ex));
                        return;
                    }
                    else
                    {
                        ViewData.Exceptions.Add(ex);
                    }
                }

                if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "json")))
                {
                    // JSON success echoes the raw id parameter, such as "3,5", not the ids that
                    // were found.
                    AJAXResult ajxResult = new AJAXResult()
                    {
                        Id = RequestHelper.QueryForm(Request, "id")
                    };
                    RenderJson(ajxResult);
                    return;
                }
                else
                {
                    // Without json, the list view is rendered, including after errors collected
                    // above.
                    List();
                }
            }

        }

        /// <summary>
        /// Registers the time picker assets. For a new entity, it also fills ScheduleId, Schedule
        /// and Date from the request.
        /// </summary>
        protected override void EntityLoaded(AlraNixDataContext dc, ScheduleDayException entity)
        {
            RegisterScript(new string[] {
                    "jquery.timeselect.js",
                    "date.js",
                    "jquery.scrollto.js"
            });
            RegisterStylesheet(new string[] {
                "timeselect/jquery.timeselect.css"
            });
                // Unlike the checks in Save, int.Parse and DateTime.Parse throw here on a missing
                // or malformed scheduleid or date.
                if (entity.Id == 0)
                {
                    entity.ScheduleId = int.Parse(RequestHelper.QueryForm(Request, "scheduleid"));
                    entity.Schedule = dc.Schedules.SingleOrDefault(s => s.Id == entity.ScheduleId);
                    entity.Date = DateTime.Parse(RequestHelper.QueryForm(Request, "date"), System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat);

                }

                if (entity.Schedule != null)
                {
                    // The time zone comes from the request parameter, then the schedule's own
                    // zone, then the user's. With no parameter and a schedule zone of null,
                    // Identity.TimeZoneId is used.
                    var sTimeZone = RequestHelper.QueryForm(Request, "timezone")??(entity.Schedule.TimeZone ?? Identity.TimeZoneId);
                    ViewData["TimeZone"] = sTimeZone;

                    // The list of system time zones is offered only when no user schedule is
                    // linked to this schedule.
                    if (!entity.Schedule.UserSchedules.Any())
                        ViewData["timezones"] = System.TimeZoneInfo.GetSystemTimeZones();
                }
        }

        protected override void BeforeSubmit(AlraNixDataContext dc, ScheduleDayException entity)
        {
            // Unlike EntityLoaded, this skips the schedule's stored zone and falls back directly
            // to the user's.
            var sTimeZone = RequestHelper.QueryForm(Request, "timezone") ?? Identity.TimeZoneId;

            // First throws if the entity's ScheduleId matches no schedule, and that error surfaces
            // through Save's catch.
            dc.Schedules.First(x => x.Id == entity.ScheduleId).TimeZone = sTimeZone;

            // The uniqueness check ignores IsDeleted. A new exception is refused when any row with
            // that schedule and date exists, which can happen when Save found no row with
            // IsDeleted set.
            if (entity.Id== 0)
            {
                //Контроль на одно исключение на дату
                if (dc.ScheduleDayExceptions.Any(x => x.ScheduleId == entity.ScheduleId && x.Date == entity.Date))
                    throw new Exception(ResourceHelper.GeneralResource("Schedule.DayExceptionUniqueMessage"));
            }

        }

        /// <summary>
        /// Re-renders the view instead of redirecting, so the popup stays on the form after saving.
        /// </summary>
        public override void RedirectAfterSave(int entityId)
        {
            RenderView();
        }
    }
}

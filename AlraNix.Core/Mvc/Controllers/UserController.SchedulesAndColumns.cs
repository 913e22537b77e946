/*
 * Serves user-related actions for a table controller of users: it streams a user's photo or an
 * attached field file, checks whether a user may create a task, redirects after save, sets a
 * manager-detection rule on all users, and creates, copies or removes a user's schedule. Each
 * action opens its own data context and ends by writing to the response, rendering JSON, XML or a
 * view, or redirecting. Column setup first runs the base CreateColumns, may drop the IsAvailable
 * column in select mode, then appends one column per visible user field and groups those columns
 * under one page title in ViewData.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;

using AlraNix.Common;
using AlraNix.Common.Exceptions;
using AlraNix.Common.Helpers;
using AlraNix.Common.Table;
using AlraNix.Domain;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using AlraNix.Helpers;
using AlraNix.Resources;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.Controller;

using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.Net.Http.Headers;
using Microsoft.Extensions.DependencyInjection;

using LZMA;

namespace AlraNix.Mvc.Controllers
{
    using HttpRequest = Microsoft.AspNetCore.Http.HttpRequest;
    public partial class UserController : TableController<AlraNixDataContext, User>
    {

        #region ActionMethods

        public void Photo(string rawUserId)
        {
            // A null id converts to 0, and non-numeric text throws before any access check.
            var userId = Convert.ToInt32(rawUserId);

            // Callers may fetch their own photo; anyone else's photo needs one of these four
            // roles, otherwise the request gets 403.
            if (Identity.Id != userId && !Principal.IsInRole("viewusers") && !Principal.IsInRole("editusers") && !Principal.IsInRole("showusersall") && !Principal.IsInRole("editowncompanyusers"))
                throw new AlraNixWebException(403);

            // Any non-empty value picks the second default image; the value itself is not read.
            var useDefaultPhoto2 = !String.IsNullOrEmpty(Request.QueryForm("useDefaultPhoto2"));

            using (var dc = new AlraNixDataContext())
            {
                var user = dc.Users.FirstOrDefault(x => x.Id == userId && x.PhotoContentType != null);

                // The query already requires a content type, but an empty or missing byte array
                // also falls through to the default image.
                if (user != null && user.PhotoContentType != null && user.Photo != null && user.Photo.Length > 0)
                {
                    Response.ContentType = user.PhotoContentType;

                    Response.Body.WriteAsync(user.Photo, 0, user.Photo.Length);
                }
                else
                {
                    // The default images are read from wwwroot/img under the content root and
                    // always sent as JPEG.
                    var photo = System.IO.File.ReadAllBytes(Path.Combine(AppServicesHelper.HostingEnvironment.ContentRootPath, "wwwroot", "img", (useDefaultPhoto2 ? "default_user_photo2.jpg" : "default_user_photo.jpg")));
                    Response.ContentType = "image/jpeg";

                    Response.Body.WriteAsync(photo, 0, photo.Length);
                }
            }
        }

        public void ViewFile(string userId, string fieldid)
        {
            using (var dc = new AlraNixDataContext())
            {
                int intFieldId;
                // An unparsable field id leaves intFieldId at 0, so the lookup then looks for
                // field 0 and usually ends in 404.
                int.TryParse(fieldid, out intFieldId);

                var user = GetEntity(dc, userId);
                if (user == null)
                    throw new AlraNixWebException(404);

                // Only the first file for the field is served if several share the same FieldId.
                var userFile = user.UserFiles.FirstOrDefault(x => x.FieldId == intFieldId);
                if (userFile == null)
                {
                    throw new AlraNixWebException(404);
                }

                var mediaType = new MediaTypeHeaderValue("application/octet-stream");
                // The charset parameter of the header is taken from code page 1251; the body bytes
                // are not converted.
                mediaType.Encoding = System.Text.Encoding.GetEncoding(1251);
                Response.ContentType = mediaType.ToString();
                // The stored file name is placed inside quotes as it is, so the browser saves the
                // download under that name.
                Response.Headers.Add("Content-Disposition", "attachment;filename=\"" + userFile.Name + "\"");

                byte[] bytes;
                // Stored data is first passed through Extractor.ExtractBytes; if that throws, the
                // raw stored bytes are sent unchanged.
                try
                {
                    bytes = Extractor.ExtractBytes(userFile.Data.ToArray());
                }
                catch
                {
                    bytes = userFile.Data.ToArray();
                }
                Response.Body.WriteAsync(bytes).GetAwaiter().GetResult();
            }
        }

        public void GetCreateTaskAccess()
        {
            using (var dc = new AlraNixDataContext())
            {
                // An unknown or missing user id ends the action without writing any response body.
                var user = dc.Users.FirstOrDefault(u => u.Id == Convert.ToInt32(Request.QueryForm("userid")));
                if (user == null)
                    return;
                var serviceId = Convert.ToInt32(Request.QueryForm("serviceid"));
                var serviceName = dc.Services.FirstOrDefault(s => s.Id == serviceId).Name;
                // A missing tasktypeid means no task type, and the resource text Task.NoneType
                // stands in for its name.
                var taskTypeId = String.IsNullOrEmpty(Request.QueryForm("tasktypeid")) ? (int?)null : Convert.ToInt32(Request.QueryForm("tasktypeid"));
                var tasktypename = taskTypeId.HasValue ? dc.TaskTypes.FirstOrDefault(s => s.Id == taskTypeId).Name : ResourceHelper.GeneralResource("Task.NoneType");
                var messageCode = "";
                // IsCreateTaskAccess returns the verdict and fills messageCode by reference with
                // the reason, if any.
                var ok = user.IsCreateTaskAccess(dc, user.CompanyId, serviceId, taskTypeId, ref messageCode);

                // These two codes get an Admin suffix, so the resource key becomes, e.g.,
                // Task.BlockCreateNoneServiceAdmin.
                if (messageCode == "BlockCreateNoneService" || messageCode == "BlockCreateNoneType")
                    messageCode += "Admin";

                // The resource text is formatted with the service name as {0} and the task type
                // name as {1}; an empty code gives an empty message.
                var message = !String.IsNullOrEmpty(messageCode) ? String.Format(ResourceHelper.GeneralResource("Task." + messageCode), serviceName, tasktypename) : "";
                // The continue-anyway line is always appended, so even an allowed request with no
                // code returns a newline plus that text.
                message += $"\n{ResourceHelper.GeneralResource("Task.ContinueAnyway")}";
                RenderJson(new { ok, message });
            }
        }

        public override void LoadSavedStates()
        {
            // With islist=true the saved state is loaded under the list key instead of the current
            // action's key.
            if (Request.QueryForm("islist") == "true")
                ActionKey = "list";

            base.LoadSavedStates();
        }

        public override void RedirectAfterSave(int entityId)
        {
            // Only a save with no recorded exceptions clears the session error entries and goes to
            // the view page.
            if (ViewData.Exceptions.Count == 0)
            {
                Session.Remove("ErrorEntity");
                Session.Remove("ErrorText");

                // The view argument starts as "<id>?"; a password adds its RSA-encoded form plus
                // "&", and from=company adds popup flags, e.g.
                // "15?<encoded>&popup=true&closeaftersave=true".
                var url2 = entityId.ToString() + "?";
                if (!String.IsNullOrEmpty(Request.QueryForm("password")))
                {
                    url2 += FormatHelper.EncodeRsa(Request.QueryForm("password")) + "&";
                }

                if (!String.IsNullOrEmpty(Request.QueryForm("from")) && Request.QueryForm("from") == "company")
                {
                    url2 = url2 + "popup=true&closeaftersave=true";
                }

                RedirectToAction("view", new[] { url2 });
            }
            else
            {
                string url = "";
                // On failure only the from=company marker is passed on to the error action,
                // otherwise an empty string.
                if (!String.IsNullOrEmpty(Request.QueryForm("from")) && Request.QueryForm("from") == "company")
                {
                    url += "?from=company";
                }

                RedirectToAction("error", new[] { url });
            }
        }

        [AllowedRole("editusers")]
        public void SetDetectManagerRuleForAll(string rulestr)
        {
            int rule;

            // Only 0, 1 or 2 are applied; any other value skips the update but the caller still
            // receives success.
            if (int.TryParse(rulestr, out rule) && rule <= 2 && rule >= 0)
            {
                using (var dc = new AlraNixDataContext())
                {
                    // One SQL command sets the rule on every row of the User table at once,
                    // outside the entities tracked by the context.
                    dc.ExecuteCommand("UPDATE \"User\" SET \"DetectManagerRule\"={0}", rule);
                    dc.SubmitChanges();
                }
            }

            RenderXml("success");
        }

        public void GetCreateScheduleForm()
        {
            using (var dc = new AlraNixDataContext())
            {
                // Lists only schedules that are linked to at least one user, sorted by name and
                // keyed by schedule id for the form's copy-from choice.
                var schedulesDict = (from s in dc.Schedules.Where(s => s.UserSchedules.Any()).Select(s => s).ToList()
                                     orderby s.Name
                                     select s).ToDictionary(s => s.Id, s => s.Name);
                ViewData["schedules"] = schedulesDict;
            }

            TemplatePath = "~/views/user/createscheduleform.haml";
            // A layout of "none" renders the form template by itself for loading into an existing
            // page.
            LayoutPath = "none";
            RenderView();
        }

        public void CreateSchedule()
        {
            // An unparsable userid becomes 0, and First then throws when no such user exists.
            int.TryParse(Request.QueryForm("userid"), out var userid);

            using (var dc = new AlraNixDataContext())
            {
                var user = dc.Users.First(u => u.Id == userid);
                Schedule schedule;
                // When a source schedule is given, its periods with their days and its day
                // exceptions not tied to a period are copied child by child onto the new schedule.
                if (int.TryParse(Request.QueryForm("copyFromScheduleId"), out int copyFromScheduleId))
                {
                    var copyFromSchedule = dc.Schedules.First(s => s.Id == copyFromScheduleId);
                    schedule = copyFromSchedule.CopyObject();

                    foreach (var period in copyFromSchedule.SchedulePeriods)
                    {
                        var newPeriod = period.CopyObject();
                        foreach (var day in period.ScheduleDays)
                        {
                            newPeriod.ScheduleDays.Add(day.CopyObject());
                        }

                        schedule.SchedulePeriods.Add(newPeriod);
                    }

                    foreach (var sde in copyFromSchedule.ScheduleDayExceptions.Where(sde => sde.SchedulePeriod == null))
                    {
                        schedule.ScheduleDayExceptions.Add(sde.CopyObject());
                    }
                }
                else
                {
                    schedule = new Schedule();
                }

                // Both new and copied schedules take the user's time zone and the user's name for
                // the current language.
                schedule.TimeZone = user.GetTimeZone(dc).Id;
                schedule.NameXml = user.Name.SetCurrentLanguageText(schedule.NameXml);
                user.UserSchedules.Add(new UserSchedule
                {
                    Schedule = schedule
                });
                // A single SubmitChanges stores the schedule, its copied children and the new user
                // link together.
                dc.SubmitChanges();

                RedirectToAction("schedule", "UserSchedule", new[] { $"{userid}" });
            }
        }

        public void RemoveSchedule()
        {
            if (int.TryParse(Request.QueryForm("userid"), out var userid))
            {
                using (var dc = new AlraNixDataContext())
                {
                    // Deletes the schedules themselves, not only the links, for every schedule
                    // linked to this user.
                    dc.Schedules.RemoveRange(dc.UserSchedules.Where(us => us.UserId == userid).Select(us => us.Schedule));
                    dc.SubmitChanges();
                    // Without a numeric userid nothing is removed and no JSON is rendered.
                    RenderJson(new JsonMessage(true));
                }
            }
        }

        #endregion //ActionMethods

        #region AdditionalMethods

        public override void RegisterFormScripts()
        {
            // The base scripts are registered first, then the user and schedule assets that the
            // form needs.
            base.RegisterFormScripts();

            RegisterScript
            (
                "user/user.js"
            );

            RegisterStylesheet
            (
                "user/user.css"
            );

            RegisterScript
            (
                "schedule/schedule.js"
            );

            RegisterStylesheet
            (
                "schedule/schedule.css",
                "password.css"
            );
        }

        /// <summary>
        /// Fills ExecutorsIsAvailableDictionary with one entry per user id in the query:
        /// IsConfirmed when the user's schedule is available at the deadline, otherwise null.
        /// </summary>
        private void CalculateExecutorsIsAvailable(AlraNixDataContext dc, IQueryable<User> query, DateTime deadline)
        {
            var idsQuery = query.Select(q => q.Id);
            var ExecutorsIsAvailableQuery = dc.UserSchedules.Where(us => idsQuery.Any(iq => iq == us.UserId));
            // The schedules are loaded into memory before IsAvailableOn runs, since that check is
            // a method call on each Schedule; e.g. user 7 available but unconfirmed maps to false.
            ExecutorsIsAvailableDictionary = (from x in ExecutorsIsAvailableQuery.ToList().Select(us => new
            {
                us.UserId,
                us.IsConfirmed,
                us.Schedule
            }).ToList().Select(x => new
            {
                x.UserId,
                IsAvailable = x.Schedule.IsAvailableOn(deadline) ? (bool?)x.IsConfirmed : null
            })
                                              select new
                                              {
                                                  x.UserId,
                                                  x.IsAvailable
                                              }).ToDictionary(x => x.UserId, x => x.IsAvailable);
            // Users with no schedule link are added with null, e.g. user 8 without a schedule maps
            // to null.
            foreach (var userId in idsQuery.Where(x => !ExecutorsIsAvailableQuery.Any(ea => ea.UserId == x)))
            {
                ExecutorsIsAvailableDictionary.Add(userId, null);
            }
        }

        protected override void CreateColumns(AlraNixDataContext dc)
        {
            base.CreateColumns(dc);

            // A missing tb_mode counts as NONE, so the EXECUTORS check below fails.
            var mode = State["tb_mode"] != null ? State["tb_mode"].ToUpperInvariant() : "NONE";
            if (ActionKey == "select")
            {
                // In select mode the IsAvailable column stays only when the mode names executors
                // and at least one user schedule exists.
                if (!mode.Contains("EXECUTORS") || (mode.Contains("EXECUTORS") && !dc.UserSchedules.Any()))
                    Columns.RemoveAll(c => c.Id == "IsAvailable");
            }

            AddCustomColumns(dc, Columns, false);
        }

        private void AddCustomColumns(AlraNixDataContext dc, IList<Column> columns, bool excel)
        {
            var pages = new Dictionary<string, List<Column>>();

            // The columns are copied before the custom fields are added, so DefaultColumns holds
            // only the built-in set.
            var oldColumns = new List<Column>(Columns);
            ViewData["DefaultColumns"] = oldColumns;

            var addFieldsTitle = ResourceHelper.GeneralResource("Common.AdditionalFields");

            var curentUserRole = dc.Users.First(u => u.Id == Identity.Id).Role;
            var permissions = dc.UserFieldPermissions.Where(x => x.RoleId == curentUserRole.Id).ToList();
            // A field is shown when the role has no permission row for it or has some row that
            // does not deny it; custom HTML fields never become columns.
            foreach (var field in dc.UserFields.ToList().Where(x => (permissions.All(p => p.FieldId != x.Id) || permissions.Any(p => p.FieldId == x.Id && !p.Deny)) && x.FieldTypeId != (int)FieldType.CustomHtml))
            {
                // Column ids take the form field{Id}, e.g. field 12 gives field12, and numeric
                // fields get the numeric CSS class.
                var newColumn = new Column
                {
                    Id = $"field{field.Id}",
                    Title = field.Name,
                    ShortTitle = field.Name,
                    Width = 3,
                    CountTotal = false,
                    Format = "",
                    CssClass = field.FieldType == FieldType.Numeric ? "numeric" : "",
                    ExcelDataType = "",
                    ExcelWidth = 50
                };
                // Each new column is appended to the controller's Columns list as well as to the
                // page group.
                Columns.Add(newColumn);
                // All custom columns are grouped under the single Additional Fields title, so the
                // dictionary never holds more than one key.
                if (pages.ContainsKey(addFieldsTitle))
                {
                    pages[addFieldsTitle].Add(newColumn);
                }
                else
                {
                    pages.Add(addFieldsTitle, new List<Column> { newColumn });
                }
            }

            ViewData["CustomColumnsList"] = pages;
        }

        #endregion //AdditionalMethods
    }
}

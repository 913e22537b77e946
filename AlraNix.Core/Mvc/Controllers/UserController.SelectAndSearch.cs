/*
 * A partial user controller with display and action endpoints. They render a user's recent task
 * list with per-task edit flags, return a role's type as JSON, and load saved table filters
 * through raw SQL. They also show the user picker popup and the user card form, unblock users,
 * delete devices, answer autocomplete searches and open the user merge form. Each action opens its
 * own AlraNixDataContext and hands results to templates through ViewData. Each then ends in
 * RenderView, RenderJson, a direct Response write, List or ProcessTable. Failures are either
 * collected in ViewData.Exceptions or turned into an AJAXResult.
 */
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.Data;
using SqlException = System.Data.Common.DbException;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using AutoMapper;
using AlraNix.Common;
using AlraNix.Common.ActionResult;
using AlraNix.Common.Helpers;
using AlraNix.Common.Table;
using AlraNix.Domain;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.Services;
using AlraNix.Domain.Specifications;
using AlraNix.Domain.ViewModels;
using AlraNix.Helpers;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.Controller;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Settings = AlraNix.Common.Settings;


namespace AlraNix.Mvc.Controllers
{
    public partial class UserController : TableController<AlraNixDataContext, User>
    {
        #region отображение

        public void GetTaskList(string rawId)
        {
            // rawId must be a plain integer; anything else makes int.Parse throw before any query
            // runs.
            var userId = int.Parse(rawId);
            using var dataContext = new AlraNixDataContext();

            // The three controller properties get fresh instances on every call and are passed
            // straight into the TaskService constructor below.
            SettingsService = new SettingsService();
            TaskFileService = new TaskFileService();
            TaskAutoAssignService = new TaskAutoAssignService();

            // Tasks created by userId are narrowed by TaskService's filter for the viewer
            // (Identity), then the 31 most recently changed are kept; the result is still a
            // deferred query.
            var tasks = new TaskService(SettingsService, TaskFileService, TaskAutoAssignService, AppServicesHelper.Services.GetService<IMapper>())
            .FilterTasksByUser(dataContext, dataContext.Tasks.Where(t => t.CreatorId == userId), Identity, 0, false, null, 100)
            .OrderByDescending(t => t.Changed)
            .Take(31);
            // Maps task id to whether the viewer may edit that task's executors; tasks whose
            // service the viewer is not a member of get no entry at all.
            var fieldPermissions = new Dictionary<int, bool>();
            // ToList runs the query once here; grouping by service means the membership lookup
            // below happens once per service instead of once per task.
            foreach (var group in tasks.ToList().GroupBy(g => g.ServiceId))
            {
                var editPermision = false;
                // Membership is looked up for the viewer (Identity.Id), not for the user whose
                // tasks are listed, so the viewer's role in the service drives the flags.
                var serviceUser = dataContext
                .ServiceUserViews
                .FirstOrDefault(su => su.UserId == Identity.Id && su.ServiceId == group.Key);
                if (serviceUser != null)
                {
                    // Grouping by task type loads the main-field settings once per type and reuses
                    // them for every task of that type.
                    foreach (var type in group.GroupBy(g => g.TypeId))
                    {
                        // For each main field of the type, the projection carries the permission
                        // row for the viewer's role in this service, or null when the role has
                        // none.
                        var taskMainFieldsPermissionViewList = dataContext.TaskTypeMainFields
                        .Where(x => x.TaskTypeId == type.Key)
                        .Select(x => new TaskMainFieldsPermissionView
                        {
                            Field = (TaskMainFieldsEnum)x.MainField,
                            DefaultValue = x.DefaultValue,
                            Hint = x.Hint,
                            Name = x.Name,
                            FiedlRolePermision = x.TaskTypeMainFieldPermissions
                            .Select(s => new TaskTypeMainFieldPermissionView
                            {
                                CanCreate = s.CanCreate,
                                CanEdit = s.CanEdit,
                                IsRequired = s.IsRequired,
                                RoleId = s.RoleId
                            })
                            .FirstOrDefault(c => c.RoleId == serviceUser.RoleId)
                        })
                        .ToList();
                        foreach (var task in type)
                        {
                            var executor = taskMainFieldsPermissionViewList.First(x => x.Field == TaskMainFieldsEnum.Executors);
                            // The executor field decides edit rights: true when the role has no
                            // permission row for it, or when that row has CanEdit set to true;
                            // false when a row exists with CanEdit null or false. First()
                            // throws if the task type has no Executor main field.
                            editPermision = executor.FiedlRolePermision != null && !(executor.FiedlRolePermision.CanEdit ?? false) ? false : true;
                            fieldPermissions.Add(task.Id, editPermision);
                        }
                    }
                }
            }
            // Tasks is passed as the deferred query together with the context; the context is
            // disposed only when this method returns, so the view must read both during
            // RenderView.
            ViewData["Tasks"] = tasks;
            ViewData["dataContext"] = dataContext;
            ViewData["fieldPermissions"] = fieldPermissions;
            TemplatePath = "~/views/user/_usertasklist.haml";
            LayoutPath = "none";
            RenderView();
        }

        /// <summary>
        /// Renders the TypeId of the matching role, or the default value when no role has that id;
        /// a blank or non-numeric id renders nothing.
        /// </summary>
        public void GetRoleType(string rawRoleId)
        {
            int roleId;
            if (!string.IsNullOrWhiteSpace(rawRoleId) && int.TryParse(rawRoleId, out roleId))
            {
                using var dataContext = new AlraNixDataContext();
                RenderJson(dataContext.Roles.Where(r => r.Id == roleId).Select(r => r.TypeId).FirstOrDefault());
            }
        }
      
        /// <summary>
        /// Rebuilds SavedStates with the saved filters that apply to this page (Name) for the
        /// current user.
        /// </summary>
        protected override void InitSavedStates()
        {
            try
            {
                SavedStates.Clear();
                using (var dataContext = new AlraNixDataContext())
                {
                    // The raw ADO.NET command below needs an open connection, and the context does
                    // not open it for a command created this way.
                    if (dataContext.Database.GetDbConnection().State != ConnectionState.Open)
                    {
                        dataContext.Database.GetDbConnection().Open();
                    }
                    var command = dataContext.Database.GetDbConnection().CreateCommand();
                    // Only filters with no Action qualify: filters owned by the user, plus shared
                    // ones (no UserId) that are public or granted to the user or the user's role
                    // through FilterPermission; results are sorted by owner id descending, then by
                    // name.
                    command.CommandText = @"SELECT f.""Id"",f.""Name"",f.""UserId"",f.""IsDefault"",f.""NameXml"" FROM ""Filter"" as f WHERE f.""Page"" = @Page AND f.""Action"" is null AND ((f.""UserId"" IS NULL AND (f.""IsPublic""=true OR EXISTS(SELECT fp.""Id"" FROM ""FilterPermission"" as fp WHERE fp.""FilterId""=f.""Id"" AND (fp.""UserId"" = @UserId OR fp.""RoleId"" = @RoleId)))) OR f.""UserId"" = @UserId) ORDER BY f.""UserId"" DESC, f.""Name""";
                    command.Parameters.AddWithValue("@Page", Name);
                    // Without an Identity both ids become 0, so only public shared filters or
                    // grants to id 0 can match.
                    command.Parameters.AddWithValue("@UserId", Identity == null ? 0 : Identity.Id);
                    command.Parameters.AddWithValue("@RoleId", Identity == null ? 0 : Identity.RoleId);
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Owned filters use the Name column; shared ones use NameXml localized
                            // to the current language when it parses as XML, otherwise the fixed
                            // fallback text. A row with UserId null and valid NameXml therefore
                            // shows the translated name and Public = true.
                            this.SavedStates.Add(new SavedState
                            {
                                Id = reader.GetInt32(0),
                                Name = reader[2] != DBNull.Value ? reader.GetString(1)
                                : (reader[4] != DBNull.Value && (reader.GetString(4).ToXElement() != null) ?
                                XElement.Parse(reader.GetString(4)).GetCurrentLanguageText() : "name doesn't exist"),
                                UserId = reader[2] == DBNull.Value ? new int?() : reader.GetInt32(2),
                                Public = reader[2] == DBNull.Value,
                                Default = reader.GetBoolean(3)
                            });
                        }
                    }
                    // On a database error this assignment is skipped, so the view gets no
                    // SavedStates entry.
                    ViewData["SavedStates"] = SavedStates;
                }
            }
            catch (SqlException exception)
            {
                // Only DbException (aliased as SqlException) is caught here; other exceptions
                // propagate to the caller.
                ViewData.Exceptions.Add(exception);
            }
        }
        #endregion отображение

        #region действия
        public void Select()
        {
            // Each non-empty tb_ parameter is re-emitted as a query-string fragment, so tb_mode=2
            // and tb_serviceid=5 give "&tb_mode=2&tb_serviceid=5" in customRequestPart.
            string tb_mode = !string.IsNullOrEmpty(Request.QueryForm("tb_mode"))
    ? String.Format("&tb_mode={0}", Request.QueryForm("tb_mode"))
    : String.Empty;

            string tb_serviceid = !string.IsNullOrEmpty(Request.QueryForm("tb_serviceid"))
                ? String.Format("&tb_serviceid={0}", Request.QueryForm("tb_serviceid"))
                : String.Empty;

            string tb_deadline = !string.IsNullOrEmpty(Request.QueryForm("tb_deadline"))
                ? String.Format("&tb_deadline={0}", Request.QueryForm("tb_deadline"))
                : String.Empty;

            string tb_executorgroupid = !string.IsNullOrEmpty(Request.QueryForm("tb_executorgroupid"))
                ? String.Format("&tbexecutorgroupid={0}", Request.QueryForm("tb_executorgroupid"))
                : String.Empty;

            ViewData["customRequestPart"] = tb_mode
                                            + tb_serviceid
                                            + tb_deadline
                                            + tb_executorgroupid;

            ViewData["popup"] = true;

            this.RegisterScript("table.js", "jquery.multipleselect.js", "user/select.js", "jquery-ui.min.js", "columns.js", "jquery.autocomplete.js");
            this.RegisterStylesheet("user/select.css", "autocomplete/autocomplete.css");
            this.RegisterScript("kendo.web/kendo.web.min.js");
            this.RegisterScript("jquery.cookie.new.js");
            this.RegisterScript("resizablegrid/resizable-grid.js");
            this.RegisterStylesheet("kendo.web/kendo.common.min.css");
            this.RegisterStylesheet("kendo.web/kendo.default.min.css");
            this.RegisterStylesheet("resizablegridbase.css");
            ActionKey = this.Action;

            // Without nolayout the full picker opens inside the popup layout; with it only the
            // resizable table partial is rendered and LayoutPath is left as it was.
            if (string.IsNullOrEmpty(Request.QueryForm("nolayout")))
            {
                this.LayoutPath = "~/views/layouts/popup.haml";
                this.TemplatePath = "~/views/user/select.haml";
            }
            else
                this.TemplatePath = "~/views/user/_resizetable.haml";

            // Set before ProcessTable, which builds and renders the table using the template,
            // scripts and keys prepared above.
            FilterIndependentKeys = new List<string>() { "cbmode", "tb_mode", "tb_isnewserviceuser", "tb_serviceid" };
            ProcessTable();
        }

        /// <summary>
        /// Форма для карточки пользователя
        /// </summary>
        public void GetUserCardForm()
        {
            ViewData["userid"] = Request.QueryForm("userid");
            // The flag is true when the stored setting reads TRUE in any letter case.
            ViewData["strongPassword"] = Settings.GetFromDatabase("UseStrongPasswords").ToUpperInvariant() == "TRUE";
            
            TemplatePath = "~/views/user/_getusercard.haml";
            this.LayoutPath = "none";
            RenderView();
        }

        /// <summary>
        /// Разблокировать пользователя.
        /// </summary>
        [AllowedRoleAttribute("editusers")]
        public void Unblock()
        {
            using (var dataContext = new AlraNixDataContext())
            {
                int[] ids;
                // A comma after the first character means a list, so "3,7" gives [3,7] and "12"
                // gives [12]; ",5" goes to TryParse, fails, and throws ArgumentException.
                if (Request.QueryForm("id").IndexOf(',') > 0)
                {
                    ids = Request.QueryForm("id").GetIdsFromString();
                }
                else
                {
                    ids = new int[1];
                    if (!int.TryParse(Request.QueryForm("id"), out ids[0]))
                    {
                        throw new ArgumentException(ResourceHelper.GeneralResource("Task.InvalidIdentifier"));
                    }
                }

                // Each user is changed and saved separately, so one failure is recorded and the
                // remaining ids are still processed.
                foreach (var id in ids)
                {
                    // A missing id gives a null entity; the assignment then throws inside the try
                    // and the generic handler reports it using the id instead of the name.
                    var entity = dataContext.Users.SingleOrDefault(u => u.Id == id);
                    try
                    {
                        // сбросить счетчик неудачных попыток входа
                        entity.FailedAttempts = 0;
                        // Clearing BlockedTill together with the failed-attempt counter lifts the
                        // block immediately.
                        entity.BlockedTill = null;
                        dataContext.SubmitChanges();
                    }
                    catch (SqlException exception)
                    {
                        ViewData.Exceptions.Add(new Exception(
                            string.Format(
                                ResourceHelper.GeneralResource("User.UnblockError"),
                                entity.Name,
                                exception.WrapException().Message)));
                    }
                    catch (DbUpdateException exception)
                    {
                        ViewData.Exceptions.Add(new Exception(
                            string.Format(
                                ResourceHelper.GeneralResource("User.UnblockError"),
                                entity.Name,
                                exception.WrapException().Message)));
                    }
                    catch (Exception exception)
                    {
                        ViewData.Exceptions.Add(
                            new Exception(
                            string.Format(
                                ResourceHelper.GeneralResource("User.UnblockError"),
                                entity?.Name ?? id.ToString(),
                                exception.Message)));
                    }
                }

                // The JSON reply echoes the raw id string, or reports the first error when some
                // users failed.
                if (!string.IsNullOrEmpty(Request.QueryForm("json")))
                {
                    var ajaxResult = ViewData.Exceptions.Count > 0
                        ? new AJAXResult(ViewData.Exceptions.First())
                        : new AJAXResult
                        {
                            Id = Request.QueryForm("id"),
                        };

                    RenderJson(ajaxResult);
                }
                else
                {
                    // Without json the user table is rendered again through List.
                    List();
                }
            }
        }

        /// <summary>
        /// Удалить устройство.
        /// </summary>
        [AllowedRoleAttribute("editusers", "editmyaccount")]
        public void DeleteDevice()
        {
            int deviceId;
            // A missing or non-numeric id leaves deviceId at 0 instead of failing.
            int.TryParse(Request.QueryForm("id"), out deviceId);
            // Users who may edit only their own account are limited to their own devices; another
            // user's device then reads as not found, not as forbidden.
            var onlyOwnDevices = Principal.IsInRole("editmyaccount") && !Principal.IsInRole("editusers");

            using (var dataContext = new AlraNixDataContext())
            {
                var query = dataContext.UserDevices.Where(d => d.Id == deviceId);
                if (onlyOwnDevices)
                {
                    query = query.Where(d => d.UserId == Identity!.Id);
                }

                var deviceUnit = query.FirstOrDefault();
                try
                {
                    if (deviceUnit is null)
                    {
                        // A missing device is reported as a JSON failure with a message, not as an
                        // exception.
                        RenderJson(new AJAXResult
                        {
                            IsOK = false,
                            Description = ResourceHelper.GeneralResource("User.DeviceNotFound"),
                        });
                    }
                    else
                    {
                        dataContext.UserDevices.Remove(deviceUnit);
                        dataContext.SubmitChanges();
                        RenderJson(new AJAXResult());
                    }
                }
                catch (Exception error)
                {
                    RenderJson(new AJAXResult(error));
                }
            }
        }

        /// <summary>
        /// Возвращает список id и имён пользователей.
        /// Используется в autocomplete.
        /// </summary>
        public void SearchIdName()
        {
            // An empty or missing q writes nothing to the response.
            if (String.IsNullOrEmpty(Request.QueryForm("q")))
            {
                return;
            }
            var searchString = Request.QueryForm("q").Trim();
            var units = SearchUsers(Principal, searchString);

            var result = new StringBuilder();
            foreach (var unit in units)
            {
                // Each match becomes one "Name|Id" line, for example "Admin|1", which is the
                // format the autocomplete reads.
                result.AppendLine(string.Format(
                    "{0}|{1}",
                    unit.Name,
                    unit.Id));
            }

            // Wait blocks until the write finishes, because this action returns void.
            Response.WriteAsync(result.ToString()).Wait();
        }

        /// <summary>
        /// Поиск пользователей
        /// </summary>
        /// <param name="searchString">Строка поиска.</param>
        private User[] SearchUsers(IAlraNixPrincipal principal, string searchString)
        {
            var result = new User[0];
            using (var dataContext = new AlraNixDataContext())
            {
                // Candidates are first limited to the users the principal may see, so the search
                // never looks beyond that set.
                var units = dataContext
                    .Users
                    .Where(UserSpecification.VisibleFor(dataContext, principal).Predicate)
                    .AsQueryable();
                // A dynamic LINQ predicate is built over User's searchable fields; the lowercased,
                // trimmed search string is passed as its parameter.
                var searchPredicate = LINQHelper.GenerateSearchString(typeof(User));
                // At most 10 matches sorted by name are returned, and they are loaded into an
                // array before the context is disposed.
                result = units
                    .Where(searchPredicate, searchString?.ToLower().Trim())
                    .OrderBy(e => e.Name)
                    .Take(10)
                    .ToArray();
            }
            return result;
        }

        #region Объединить пользователей
        /// <summary>
        /// Форма объединения пользователей.
        /// </summary>
        [AllowedRoleAttribute("deleteusers")]
        public void MergeUsersForm()
        {
            try
            {
                // ids come from "ids", or from "id" when that is absent; "4,9" gives 4 and 9,
                // while a non-numeric part or two missing parameters throws and ends in the JSON
                // error. The sequence is lazy and is parsed again each time it is enumerated.
                var ids = (Request.QueryForm("ids") ?? Request.QueryForm("id")).Split(',').Select(s => Int32.Parse(s));
                ViewData["ids"] = ids;
                using (var dataContext = new AlraNixDataContext())
                {
                    // Ids that match no user are silently left out of the list shown in the form.
                    var users = dataContext
                        .Users
                        .Where(p => ids.Contains(p.Id))
                        .ToList();

                    ViewData["mergeUsers"] = users;
                    TemplatePath = "~/views/user/mergeusers.haml";
                    LayoutPath = "~/views/layouts/dialog.haml";
                    RenderView();
                }
            }
            catch (Exception error)
            {
                // Any failure here, including id parsing, is returned as a JSON AJAXResult instead
                // of the dialog.
                RenderJson(new AJAXResult(error));
            }
        }
        #endregion
        #endregion действие
    }
}

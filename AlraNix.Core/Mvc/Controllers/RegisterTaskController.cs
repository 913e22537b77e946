/*
 * Registers a task through a public form, either for an anonymous visitor who passes a captcha or
 * for an external caller whose token must match an MD5 hash of name, email and a stored key. Save
 * runs the base submit pipeline. BeforeSubmit fills the task from the form: description lines,
 * creator, categories, executors, type, status, priority, deadlines, executor group, observers and
 * a lifetime entry. AfterSubmit then sends the assignment notification and either redirects to
 * Success or re-renders the form with a warning. The three flag fields are OR-ed together across
 * these hooks during one request and feed the notification and deadline calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using AlraNix.Common;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Extensions;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.Notifications;
using AlraNix.Web.Infrastructure.Controller;
using Microsoft.AspNetCore.Http;
using Settings = AlraNix.Common.Settings;
using Task = AlraNix.Domain.Models.Task;

namespace AlraNix.Mvc.Controllers
{
    public class RegisterTaskController : TableController<AlraNixDataContext, Task>
    {
        /// <summary>
        /// Gains flags in BeforeSubmit, UploadFiles and SaveCategories, and is passed to
        /// NotificationSender in AfterSubmit.
        /// </summary>
        protected UpdatedColumns UpdatedColumns;
        /// <summary>
        /// Gains flags in BeforeSubmit, SaveCategories and AddDefaultServiceExecutor, and is handed
        /// to SetDeadlineAndReactionDuration. AfterSubmit passes the literal AssignToTask value
        /// instead of this field.
        /// </summary>
        protected NotificationEvent NotificationEvent;
        /// <summary>
        /// Gains the Status flag in BeforeSubmit for every submitted task.
        /// </summary>
        protected ChangesForLifetime ChangesForLifetime;

        /// <summary>
        /// Returns without calling the base, so the base view, delete and list behaviour never runs
        /// for this controller.
        /// </summary>
        public override void View(string entityid)
        {
            return;
        }
        public override void Delete()
        {
            return;
        }
        public override void List()
        {
            return;
        }

        /// <summary>
        /// The default action shows the empty create form.
        /// </summary>
        public void Default()
        {
            Create();
        }
        public override void Create()
        {
            // The layout must be set before base.Create renders, or the page would not use the
            // external layout.
            LayoutPath = "~/views/layouts/external.haml";
            base.Create();
        }

        public override void Save()
        {
            // Layout and form template are set before base.Save, so a submit that fails validation
            // re-renders the same themed form.
            LayoutPath = "~/views/layouts/external.haml";

            SetTemplate("form");
            string theme = Settings.GetFromDatabase("SystemTheme");
            // Uses the same existence test as SetTemplate. With theme "dark", it checks
            // BaseDirectory/themes/views/dark/registertask/form.haml, and only when that file
            // exists does it register the extra script and stylesheet.
            if (!string.IsNullOrEmpty(theme) && System.IO.File.Exists(string.Format("{0}/themes/views/{1}/registertask/form.haml", AppDomain.CurrentDomain.BaseDirectory, theme)))
            {
                RegisterScript("jquery.elastic.js");
                RegisterStylesheet("master.css");
            }

            base.Save();
        }

        /// <summary>
        /// When ViewData already holds "token", which the token branch of BeforeSubmit sets, the
        /// service list and the anonymous user id are not loaded again.
        /// </summary>
        protected override void EntityLoaded(AlraNixDataContext dc, Task entity)
        {
            RegisterScript("jquery.elastic.js");
            if (!ViewData.Contains("token"))
            {
                // Only public services are offered, ordered by their OrderNumber.
                ViewData["services"] = dc.Services.Where(s => s.IsPublic).OrderBy(s => s.OrderNumber).ToList();

                try
                {
                    // The stored id is used only if that user exists. A missing setting, a
                    // non-numeric value or a failing query all fall into the catch, so "userid"
                    // ends up as the integer id or the string "0".
                    int userId = Convert.ToInt32(Settings.DBSettings["AnonymousId"]);
                    if (dc.Users.Any(u => u.Id == userId))
                    {
                        ViewData["userid"] = userId;
                    }
                    else
                    {
                        ViewData["userid"] = "0";
                    }
                }
                catch
                {
                    ViewData["userid"] = "0";
                }
            }
        }

        /// <summary>
        /// The presence of a "token" form field picks the branch: without it, the captcha-protected
        /// anonymous form; with it, the hash-authenticated external request.
        /// </summary>
        protected override void BeforeSubmit(AlraNixDataContext dc, Task entity)
        {
            // This placeholder is replaced in both branches by a Single lookup, which throws when
            // serviceid matches no service or several.
            Service currentService = new Service();
            bool isService = false;
            if (string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "token")))
            {
                string serviceid = RequestHelper.QueryForm(Request, "serviceid");
                currentService = dc.Services.Single(s => s.Id.ToString() == serviceid);

                // The captcha is checked before anything is written to the task. On failure, every
                // typed value is copied to ViewData so the re-rendered form keeps the input, and
                // the exception stops the submit.
                if (!ValidateCaptchaText(Convert.ToString(RequestHelper.QueryForm(Request, "captcha"))))
                {
                    ViewData["description"] = entity.Description;
                    ViewData["fio"] = RequestHelper.QueryForm(Request, "fio") ?? "";
                    ViewData["company"] = RequestHelper.QueryForm(Request, "company") ?? "";
                    ViewData["city"] = RequestHelper.QueryForm(Request, "city") ?? "";
                    ViewData["position"] = RequestHelper.QueryForm(Request, "position") ?? "";
                    ViewData["phone"] = RequestHelper.QueryForm(Request, "phone") ?? "";
                    ViewData["email"] = RequestHelper.QueryForm(Request, "email") ?? "";
                    throw new ArgumentException(ResourceHelper.GeneralResource("Task.WrongPleaseTryAgain"));
                }

                // Each non-empty contact field is appended as its own "label: value" line. With
                // fio "Ann" and empty company, "text" becomes "text\n<Fio label>: Ann".
                if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "fio")))
                {
                    entity.Description += "\n" + ResourceHelper.GeneralResource("Task.Fio") + ": " + RequestHelper.QueryForm(Request, "fio");
                }
                if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "company")))
                {
                    entity.Description += "\n" + ResourceHelper.GeneralResource("Task.Company") + ": " + RequestHelper.QueryForm(Request, "company");
                }
                if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "city")))
                {
                    entity.Description += "\n" + ResourceHelper.GeneralResource("Task.City") + ": " + RequestHelper.QueryForm(Request, "city");
                }
                if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "position")))
                {
                    entity.Description += "\n" + ResourceHelper.GeneralResource("Task.Position") + ": " + RequestHelper.QueryForm(Request, "position");
                }
                if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "phone")))
                {
                    entity.Description += "\n" + ResourceHelper.GeneralResource("Task.Phone") + ": " + RequestHelper.QueryForm(Request, "phone");
                }
                if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "email")))
                {
                    entity.Description += "\n" + ResourceHelper.GeneralResource("Task.Email") + ": " + RequestHelper.QueryForm(Request, "email");
                }
                // A creatorid that does not parse leaves 0, which matches no user unless one has
                // id 0. Files and default executors are added only when the user is found.
                if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "creatorid")))
                {
                    var creatorId = 0;
                    int.TryParse(RequestHelper.QueryForm(Request, "creatorid"), out creatorId);
                    var user = dc.Users.SingleOrDefault(u => u.Id == creatorId);
                    if (user != null)
                    {
                        // The check needs a ServiceUserViews row with the Executor role for this
                        // user on the entity's current ServiceId.
                        isService = dc.ServiceUserViews.Any(su => su.UserId == user.Id && su.ServiceId == entity.ServiceId && su.RoleType == (int)Domain.Enums.RoleType.Executor);
                        UploadFiles(dc, entity, user);
                        AddDefaultServiceExecutor(dc, entity, user);
                    }
                }
            }
            else
            {
                // The token branch takes identity from name and email and proves it with the
                // token, not with a captcha.
                var name = RequestHelper.QueryForm(Request, "name");
                var email = RequestHelper.QueryForm(Request, "email");
                var token = RequestHelper.QueryForm(Request, "token");
                var backUrl = RequestHelper.QueryForm(Request, "backurl");
                var serviceid = RequestHelper.QueryForm(Request, "serviceid");

                // These values go into ViewData before validation, so the form can be shown again
                // with them if an exception follows.
                ViewData["name"] = name;
                ViewData["email"] = email;
                ViewData["token"] = token;
                ViewData["backurl"] = backUrl;

                currentService = dc.Services.Single(s => s.Id.ToString() == serviceid);
                var categories = currentService.GetCategories(dc);

                ViewData["serviceid"] = serviceid;
                ViewData["categories"] = categories;

                var tokenKey = Settings.GetFromDatabase("TokenKey");

                // An empty name, email, token or stored TokenKey rejects the request, so an unset
                // key never authenticates anyone.
                if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(email) || string.IsNullOrEmpty(token) || string.IsNullOrEmpty(tokenKey))
                {
                    throw new ArgumentException("Ошибка авторизации");
                }

                // The token must equal the 32-character lowercase hex MD5 of name+email+key. The
                // comparison is ordinal, so an uppercase hex token fails.
                string hash = MD5Encode(name + email + tokenKey);
                if (token != hash)
                {
                    throw new ArgumentException("Ошибка авторизации");
                }

                // An existing account is matched by email, taking the first match.
                var user = dc.Users.FirstOrDefault(u => u.Email == email);

                if (user == null)
                {
                    var companyid = RequestHelper.QueryForm(Request, "companyid");
                    // Convert.ToString turns a missing company or a null DefaultRoleId into an
                    // empty string, which the next check rejects.
                    var roleid = Convert.ToString(dc.Companies.Where(c => c.Id.ToString() == companyid).Select(c => c.DefaultRoleId).FirstOrDefault());
                    if (string.IsNullOrEmpty(companyid) || string.IsNullOrEmpty(roleid))
                    {
                        throw new ArgumentException("Ошибка авторизации");
                    }

                    // CreateUser saves in its own context, so the user row exists even if this
                    // task submit later fails. An id of 0 means no id came back.
                    user = CreateUser(name, email, companyid, roleid, serviceid);
                    if (user == null || user.Id == 0)
                    {
                        throw new ArgumentException("Ошибка авторизации");
                    }
                }

                // Name is non-empty after the check above, so this line is always appended. Index
                // and order number use fixed labels.
                if (!string.IsNullOrEmpty(name))
                {
                    entity.Description += "\n" + ResourceHelper.GeneralResource("Task.Fio") + ": " + name;
                }
                if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "index")))
                {
                    entity.Description += "\nИндекс: " + RequestHelper.QueryForm(Request, "index");
                }
                if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "requestnumber")))
                {
                    entity.Description += "\nНомер заказа: " + RequestHelper.QueryForm(Request, "requestnumber");
                }

                // Unlike the anonymous branch, this takes the first matching row and compares its
                // role. No row gives null, which is not equal, so the result is false.
                isService = dc.ServiceUserViews.FirstOrDefault(su => su.UserId == user.Id && su.ServiceId == entity.ServiceId)?.RoleType == (int)Domain.Enums.RoleType.Executor;

                // Creator and issuer are both the resolved user. The service id is parsed from the
                // same serviceid that the Single lookup already matched.
                entity.CreatorId = user.Id;
                entity.IssuerId = entity.CreatorId;
                entity.Name = RequestHelper.QueryForm(Request, "taskname");
                entity.ServiceId = Convert.ToInt32(serviceid);
                // Categories are saved first, so the no-category defaults in
                // AddDefaultServiceExecutor apply only when no cids were selected.
                SaveCategories(dc, entity, user);
                AddDefaultServiceExecutor(dc, entity, user);
            }

            // Тип задачи
            ServiceTaskType standartType = dc.ServiceTaskTypes.OrderBy(s => s.TaskTypeId).FirstOrDefault(s =>
                s.TaskType.IsStandart && s.ServiceId == entity.ServiceId) ?? dc.ServiceTaskTypes.OrderBy(s =>
                s.TaskTypeId).FirstOrDefault(s =>
                s.ServiceId == entity.ServiceId);
            // The type is the lowest-TaskTypeId standard type on the service, or else its lowest
            // type of any kind. A service with no types aborts the submit.
            var standartTypeId = standartType?.TaskTypeId;
            if (!standartTypeId.HasValue)
            {
                throw new ArgumentException("Ошибка, отсутствует тип заявки на сервисе");
            }

            entity.TypeId = standartTypeId.Value;

            entity.Service = currentService;

            // The initial status is the target of the workflow transition that has no FromStatus.
            // Without one, it is the first workflow status, and First throws if the workflow has
            // none.
            var workflow = entity.GetWorkflow(dc);

            entity.Status = workflow.WorkflowStatusMatrix
                                .Where(wss => wss.FromStatus == null)
                                .Select(wss => wss.ToStatus)
                                .FirstOrDefault()
                            ?? workflow.WorkflowStatuses
                                .Select(ws => ws.Status)
                                .First();

            // The priority falls back to the one with the lowest SortOrder, and First throws if no
            // priorities exist.
            entity.PriorityId = currentService.DefaultPriorityId != null ?
                currentService.DefaultPriorityId.Value : dc.Priorities.OrderBy(p => p.SortOrder).First().Id;

            // Deadline and reaction date come from the service level for the chosen priority, and
            // Created is stamped before the duration fields are computed.
            ServiceLevel level = entity.GetServiceLevel(dc);
            entity.Deadline = entity.GetDeadlineByPriority(level);
            entity.ReactionDate = entity.GetReactionDateByPriority(level);
            entity.Created = DateTime.Now;
            entity.SetDeadlineAndReactionDuration(dc, level, NotificationEvent, false, isService);
            // This keeps any issuer already set, and fills an empty one with the creator.
            entity.IssuerId = entity.IssuerId ?? entity.CreatorId;

            // The default group is the group of the first service rule without a category. Failing
            // that, it is the first service executor group that lists the creator's company.
            ExecutorGroup defGr = currentService.ServiceExecutorRules
                .Where(x => x.CategoryId == null && x.ExecutorGroupId != null)
                .Select(x => x.ExecutorGroup).FirstOrDefault();

            if (defGr == null)
            {
                var searchGroup = currentService.ServiceExecutorGroups
                    .SelectMany(x => x.ExecutorGroup.ExecutorGroupCompanies)
                    .FirstOrDefault(x => x.CompanyId == entity.Creator.CompanyId);
                if (searchGroup != null)
                    defGr = searchGroup.ExecutorGroup;
            }

            // A group already chosen by SaveCategories or AddDefaultServiceExecutor is kept. Only
            // an empty slot is filled and flagged.
            if (entity.ExecutorGroup == null && defGr != null)
            {
                entity.ExecutorGroupId = defGr.Id;
                entity.ExecutorGroup = defGr;
                NotificationEvent |= NotificationEvent.ExecutorGroupChanged;
            }

            // Observer user ids are added only when not already participants. Observers {5,7} with
            // participant 7 add only 5.
            var observers = Task.AddDefaultServiceObservers(dc, entity);
            if (observers.Any())
            {
                entity.TaskParticipants.AddRange(observers.Where(o => entity.TaskParticipants.All(p =>
                    p.UserId != o)).Select(o => new TaskParticipant { UserId = o }));
            }

            // Priority and expenses are always reported as changed. Deadline is reported only when
            // one was computed.
            UpdatedColumns |= UpdatedColumns.PriorityChanged | UpdatedColumns.TaskExpensesChanged;
            if (entity.Deadline != null)
            {
                UpdatedColumns |= UpdatedColumns.DeadlineChanged;
            }
            NotificationEvent |= NotificationEvent.AssignToTask | NotificationEvent.NewComments;
            ChangesForLifetime |= Domain.Notifications.ChangesForLifetime.Status;

            // The creator is re-read by id, so a user made by CreateUser in another context is
            // found here. The lifetime entry is added only if the row exists.
            User creator = dc.Users.FirstOrDefault(x => x.Id == entity.CreatorId);
            if (creator != null)
            {
                AddLifetime(dc, entity, creator);
            }
        }

        /// <summary>
        /// Any exception from sending notifications is caught and ignored, so the redirect or
        /// warning still follows a saved task.
        /// </summary>
        protected override void AfterSubmit(AlraNixDataContext dc, Task entity)
        {
            try
            {
                NotificationSender.ProcessNotification(dc, entity, "", NotificationEvent.AssignToTask, UpdatedColumns);
            }
            catch
            {

            }

            // Anonymous submits redirect to the success page. Token submits stay on the form with
            // a warning, and the current ViewData is stored in the session as "OldViewData".
            if (string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "token")))
            {
                this.RedirectToAction("success");
            }
            else
            {
                AddWarning("Заявка успешно зарегистрирована");
                Session.SetObject("OldViewData", ViewData);
            }
        }
        /// <summary>
        /// Success uses fixed layout and template paths, without the theme lookup that SetTemplate
        /// does.
        /// </summary>
        public void Success()
        {
            LayoutPath = "~/views/layouts/external.haml";
            TemplatePath = "~/views/registertask/success.haml";

            RenderView();
        }

        /// <summary>
        /// Everything runs only when at least one file was posted. A MaxFileSizeRegisterTask value
        /// that does not parse leaves the limit at 0.
        /// </summary>
        private void UploadFiles(AlraNixDataContext dc, Task task, User user)
        {
            if (Request.Form.Files.Count > 0)
            {
                int maxFileSize;
                int.TryParse(Settings.GetFromDatabase("MaxFileSizeRegisterTask"), out maxFileSize);

                // All files from one submit share a single batch number.
                var batchNumber = TaskHelper.GetNextBatchNumber(dc, task);
                for (int i = 0; i < Request.Form.Files.Count; i++)
                {
                    IFormFile postedFile = Request.Form.Files[i];
                    byte[] data = RequestHelper.GetPostedFileContent(postedFile, maxFileSize);
                    // Files whose content comes back empty are skipped. FileListChanged is still
                    // set whenever any file was posted.
                    if (data.Length > 0)
                    {
                        var taskFile = new TaskFile
                        {
                            Data = data,
                            Created = DateTime.Now,
                            CreatorId = user.Id,
                            Name = Path.GetFileName(postedFile.FileName),
                            Batch = batchNumber
                        };
                        task.AddTaskFile(taskFile);
                    }
                }
                UpdatedColumns |= UpdatedColumns.FileListChanged;
                CacheFiles(task);
            }
        }
        /// <summary>
        /// Rebuilds the comma-separated name list from all task files: "a.pdf" and "b.png" give
        /// "a.pdf, b.png".
        /// </summary>
        private static void CacheFiles(Task task)
        {
            StringBuilder names = new StringBuilder();
            foreach (var file in task.TaskFiles)
            {
                if (names.Length > 0)
                {
                    names.Append(", ");
                }

                names.Append(file.Name);
            }
            task.Files = names.ToString();
        }
        /// <summary>
        /// Warnings accumulate in one List&lt;Exception&gt; under "warnings" in ViewData. The
        /// layout and form template are set so the form is what renders.
        /// </summary>
        public void AddWarning(string warning)
        {
            LayoutPath = "~/views/layouts/external.haml";

            SetTemplate("form");
            List<Exception> warnings = ViewData.Contains("warnings") ? ViewData["warnings"] as List<Exception> : new List<Exception>();
            warnings.Add(new Exception(warning));
            ViewData["warnings"] = warnings;
        }
        /// <summary>
        /// The user is saved in a separate context and committed at once, with the email doubling
        /// as login. Convert.ToInt32 throws on any non-numeric id.
        /// </summary>
        private User CreateUser(string name, string email, string companyid, string roleid, string serviceid)
        {
            using (var dc = new AlraNixDataContext())
            {
                var user = new User
                {
                    Name = name,
                    Login = email,
                    Email = email,
                    Password = "",
                    CompanyId = Convert.ToInt32(companyid),
                    RoleId = Convert.ToInt32(roleid),
                    DefaultServiceId = Convert.ToInt32(serviceid),
                };
                dc.Users.Add(user);
                dc.SubmitChanges();
                return user;
            }
        }
        private void SaveCategories(AlraNixDataContext dc, Task task, User user)
        {
            // Category ids come from the comma-style "cids" field through GetIdsFromString.
            var cids = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "cids"));

            // Executor and group defaults are derived from the selected categories only while the
            // task has no categories yet.
            if (!task.TaskCategories.Any())
            {
                if (!task.TaskExecutors.Any())
                {
                    // Executors are the distinct user ids from service rules whose category is
                    // among cids.
                    var userIds = dc.ServiceExecutorRules.Where(ser =>
                        ser.ServiceId == task.ServiceId &&
                        cids.Contains((int)ser.CategoryId) && ser.ExecutorId != null)
                        .Select(ser => (int)ser.ExecutorId)
                        .Distinct().ToArray();

                    // The result of UpdateEntitySet decides whether the executor change is
                    // flagged.
                    if (task.TaskExecutors.UpdateEntitySet("UserId", userIds, dc))
                    {
                        NotificationEvent |= NotificationEvent.ExecutorsChanged;
                    }
                }

                if (task.ExecutorGroupId == null)
                {
                    // The group is taken from the first rule that matches the service, one of the
                    // cids and has a group, and only when the task has none.
                    var defGr = dc.ServiceExecutorRules.FirstOrDefault(x =>
                      x.ServiceId == task.ServiceId &&
                      cids.Contains((int)x.CategoryId) &&
                      x.ExecutorGroupId != null);
                    if (defGr != null)
                    {
                        task.ExecutorGroup = defGr.ExecutorGroup;
                        task.ExecutorGroupId = defGr.ExecutorGroupId;
                        NotificationEvent |= NotificationEvent.ExecutorGroupChanged;
                    }
                }
            }

            // Updating the category set marks both the categories column and a general task
            // change, when the update reports a change.
            if (task.TaskCategories.UpdateEntitySet("CategoryId", cids, dc))
            {
                UpdatedColumns |= UpdatedColumns.CategoriesChanged;
                NotificationEvent |= NotificationEvent.TaskChanged;
            }

            // Cached strings are refreshed after the sets change, so they reflect the final
            // categories and executors.
            CacheCategories(dc, task, user);
            CacheExecutors(dc, task, user);
        }
        /// <summary>
        /// Stores the selected category names, sorted by name and comma-joined, and stamps Changed
        /// and EditorId.
        /// </summary>
        private void CacheCategories(AlraNixDataContext dc, Task task, User user)
        {
            string categories = String.Join(", ", (dc.Categories
                .Where(c => task.TaskCategories.Select(tc => tc.CategoryId).ToArray().Contains(c.Id)).AsEnumerable()
                .OrderBy(c => c.Name)
                .Select(c => c.Name)).ToArray());

            task.Categories = categories;
            task.Changed = DateTime.Now;
            task.EditorId = user.Id;
        }

        /// <summary>
        /// Stores executor names sorted by name and comma-joined, and stamps Changed and EditorId.
        /// </summary>
        private void CacheExecutors(AlraNixDataContext dc, Task task, User user)
        {
            string executors = String.Join(", ", (dc.Users
                .Where(u => task.TaskExecutors.Select(tp => tp.UserId).ToArray().Contains(u.Id))
                .OrderBy(u => u.Name)
                .Select(u => u.Name)).ToArray());

            // A string of 500 or more characters keeps its first 495 and gains "...", so 600
            // characters become 498.
            if (executors.Length >= 500)
            {
                executors = executors.Substring(0, 495);
                executors += "...";
            }

            task.Executors = executors;
            task.Changed = DateTime.Now;
            task.EditorId = user.Id;
        }

        /// <summary>
        /// Theme existence is always tested on form.haml, whatever name is requested. Theme "dark"
        /// with that file gives ~/themes/views/dark/registertask/{name}.haml; otherwise
        /// ~/views/registertask/{name}.haml.
        /// </summary>
        private void SetTemplate(string name)
        {
            string theme = Settings.GetFromDatabase("SystemTheme");
            bool isThemeExists = !string.IsNullOrEmpty(theme) && File.Exists(string.Format("{0}/themes/views/{1}/registertask/form.haml", AppDomain.CurrentDomain.BaseDirectory, theme));
            TemplatePath = $"~/{(isThemeExists ? "themes/views/" + theme : "views")}/registertask/{name}.haml";
        }

        /// <summary>
        /// Null or empty input gives "". Otherwise the UTF-8 bytes are hashed and the 16 digest
        /// bytes are written as two-digit lowercase hex, making 32 characters.
        /// </summary>
        public static string MD5Encode(string source)
        {
            if (source == null || source.Length == 0)
            {
                return "";
            }

            Encoding enc = new UTF8Encoding();
            System.Security.Cryptography.MD5CryptoServiceProvider md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
            byte[] hashBytes = md5.ComputeHash(enc.GetBytes(source));
            string hash = "";
            for (int i = 0; i < 16; i++)
                hash += string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:x02}", hashBytes[i]);
            return hash;
        }

        protected void AddDefaultServiceExecutor(AlraNixDataContext dc, Task task, User user)
        {
            // Only new tasks receive default executors. An existing task is left unchanged.
            if (!NewEntity)
            {
                return;
            }

            // Applies only when no category was chosen, using service rules that have no category.
            if (!task.TaskCategories.Any()) //если не выбрана категория
            {
                if (!task.TaskExecutors.Any())
                {
                    // Executors are the distinct ids from rules without a category, set only when
                    // the task has none yet.
                    var userIds = dc.ServiceExecutorRules.Where(se =>
                            se.ServiceId == task.ServiceId &&
                            se.CategoryId == null && se.ExecutorId != null)
                        .Select(ser => (int)ser.ExecutorId)
                        .Distinct()
                        .ToArray();

                    if (task.TaskExecutors.UpdateEntitySet("UserId", userIds, dc))
                    {
                        NotificationEvent |= NotificationEvent.ExecutorsChanged;
                    }
                }
                // The group is taken from the first no-category rule with a group, only if the
                // task has no group.
                if (task.ExecutorGroupId == null)
                {
                    var defGr = dc.ServiceExecutorRules.FirstOrDefault(x =>
                      x.ServiceId == task.ServiceId &&
                      x.CategoryId == null && x.ExecutorGroupId != null);
                    if (defGr != null)
                    {
                        task.ExecutorGroup = defGr.ExecutorGroup;
                        task.ExecutorGroupId = defGr.ExecutorGroupId;
                        NotificationEvent |= NotificationEvent.ExecutorGroupChanged;
                    }
                }

                // The executor cache is refreshed even when nothing changed, which also updates
                // Changed and EditorId.
                CacheExecutors(dc, task, user);
            }
        }

        /// <summary>
        /// Appends one lifetime entry dated task.Now, with the editor and the task's current
        /// status.
        /// </summary>
        protected void AddLifetime(AlraNixDataContext dc, Task task, User user)
        {
            var lifetime = new TaskLifetime
            {
                Date = task.Now,
                EditorId = user.Id
            };

            // Single throws unless exactly one status has the task's StatusId.
            var status = dc.Status.Single(s => s.Id == task.StatusId);
            lifetime.StatusId = task.StatusId;
            lifetime.Status = status;
            task.TaskLifetimes.Add(lifetime);
        }

        /// <summary>
        /// The saved captcha text is removed before comparing, so each captcha can be checked once
        /// and a repeated submit fails.
        /// </summary>
        private bool ValidateCaptchaText(string captchaText)
        {
            string savedCaptchaText = Session.GetString("CaptchaValidationText_");
            Session.Remove("CaptchaValidationText_");
            // An empty saved value always fails. Otherwise the comparison ignores case, so "AbC"
            // matches "abc".
            return !string.IsNullOrEmpty(savedCaptchaText) && savedCaptchaText.Equals(captchaText, StringComparison.OrdinalIgnoreCase);
        }
    }
}

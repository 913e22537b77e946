/*
 * Moves one site's installation through version upgrades. Update reads the stored version, and
 * GetUpdateStage picks the next stage from an XML stage list. The browser is then redirected to
 * the matching Update_x_y action, or back to View when no stage is left. Each stage ends by
 * writing the new version through SystemFields.UpdateVersion and calling Update again, so stages
 * chain until the stored version catches up. The 4.20 stage first shows a mapping form, then
 * migrates notification rules to task roles, creates executor rules from a column it then drops,
 * and mails a report. Filter, role-acronym and asset maintenance routines can also be called on
 * their own.
 */
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Xml.Linq;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.Controller;
using MailBee;
using MailBee.Mime;
using MailBee.Security;
using MailBee.SmtpMail;
using System.Text;
using System.Text.RegularExpressions;

namespace AlraNix.Mvc.Controllers
{
    /// <summary>
    /// Класс для обновления системы в рамках одного сайта
    /// </summary>
    [AllowedRole("editworkflows")]
    public class UpdateSystemController : ReadOnlyEntityController<SystemFields, AlraNixDataContext>
    {
        /// <summary>
        /// Assigned to MailBee's Global.LicenseKey just before the report mail in
        /// CreateAutoAssignments is built; if the assignment throws, that method ends with a
        /// SecurityException after its database work has already been submitted.
        /// </summary>
        private const string MailBeeLicenseKey = "YOUR-MAILBEE-LICENSE-KEY";

        /// <summary>
        /// Просмотр и обновление полей
        /// </summary>
        public void View()
        {
            // This context only reads values for the page and is disposed before RenderView, so
            // everything put into ViewData must already be loaded.
            using (var dataContext = new AlraNixDataContext())
            {
                ViewData["currentversion"] = SystemFields.GetCurrentVersion(dataContext);
                ViewData["lastversion"] = SystemFields.GetLastRevision();

                // Only non-system extensions are shown; ToArray runs the query while the context
                // is still open.
                ViewData["extensions"] = dataContext.Extensions.Where(e => e.System == false).ToArray();
                ViewData["systemupdated"] = SystemFields.IsLastVersion(dataContext);
            }

            LayoutPath = "~/views/layouts/page.haml";
            TemplatePath = "~/views/updatesystem/index.haml";
            RenderView();
        }

        /// <summary>
        /// Обновление системы
        /// </summary>
        public void Update()
        {
            // The version is read in its own short-lived context, so a confirm step that has just
            // stored a new version is seen here.
            string currentVersion;
            using (var dataContext = new AlraNixDataContext())
            {
                currentVersion = SystemFields.GetCurrentVersion(dataContext);
            }
            string version;
            String subrevision = "0";
            // Splits "major.minor": "4.20" gives version "4" and subrevision "20", while "4" keeps
            // subrevision "0". Only the first two dot-separated parts are used.
            if (currentVersion.IndexOf('.') > 0)
            {
                version = currentVersion.Split('.')[0];
                subrevision = currentVersion.Split('.')[1];
            }
            else
            {
                version = currentVersion;
            }
            string stage = GetUpdateStage(version, subrevision);
            // An empty stage means the XML lists nothing newer, so the user goes back to View; a
            // stage such as "4_22" redirects to Update_4_22, so every stage named in the XML needs
            // an action of that exact name.
            RedirectToAction(stage != string.Empty ? string.Format("Update_{0}", stage) : "View");
        }
        
        /// <summary>
        /// Метод возвращает Stage со стадией обновления системы по версии текущей версии системы
        /// </summary>
        /// <param name="curentVersion"></param>
        /// <returns></returns>
        private string GetUpdateStage(string curentVersion, string curentSubversion)
        {
            // A non-numeric major part makes Convert.ToInt32 throw, while an unparsable minor part
            // falls back to 0.
            var version = Convert.ToInt32(curentVersion);
            int subversion;
            if (!Int32.TryParse(curentSubversion, out subversion))
                subversion = 0;

            // The stage list is reloaded from the site's xml folder on every call; a document
            // without a root yields no stage.
            var stages = XDocument.Load(MapPath("~/xml/updatestages.xml")).Root;

            //Пробегаемся по версиям больше текущей, у которых номер подверсии больше текущей
            if (stages != null)
            {
                // Stage elements without a version attribute are skipped, a missing subversion
                // counts as 0, and stages below the current major version are dropped; a
                // non-numeric attribute value throws.
                var stagesTuples = stages.Elements("stage").Where(e => e.Attribute("version") != null && (Convert.ToInt32(e.Attribute("version").Value) >= version)).Select(e => new { version = Convert.ToInt32(e.Attribute("version").Value), subversion = (e.Attribute("subversion") != null ? Convert.ToInt32(e.Attribute("subversion").Value) : 0) }).ToList();
                if (stagesTuples.Any())
                {
                    // Within the same major version, the smallest subversion above the current one
                    // wins. Example: current 4.20 and stages (4,20), (4,22), (4,30) give "4_22".
                    if (stagesTuples.Any(s => s.version == version && (s.subversion > subversion)))
                        return stagesTuples.Where(s => s.version == version && (s.subversion > subversion)).OrderBy(s => s.subversion).Select(s => string.Format("{0}_{1}", s.version, s.subversion)).First();
                    
                    // Otherwise the lowest higher major version wins, then its lowest subversion;
                    // subversion 0 drops the suffix, so (5,0) gives "5" and (5,10) gives "5_10".
                    // Nothing higher gives an empty string.
                    return stagesTuples.Where(s => s.version > version).OrderBy(s => s.version).ThenBy(s => s.subversion).Select(s => s.subversion > 0 ? string.Format("{0}_{1}", s.version, s.subversion) : string.Format("{0}", s.version)).FirstOrDefault() ?? string.Empty;                    
                }
            }
            return string.Empty;
        }

        #region Обновление версии 4.20

        /// <summary>
        /// Обновление системы
        /// </summary>
        public void Update_4_20()
        {
            // Registers the page's own stylesheet and script together with the jQuery UI theme and
            // the multiple-select plugin the form uses.
            RegisterStylesheet("updatesystem/update_4_20.css", "flick/jquery-ui.custom.min.css");
            RegisterScript("updatesystem/update_4_20.js", "jquery.multipleselect.js");

            using (var dataContext = new AlraNixDataContext())
            {
                // Lists workflows that have at least one notification rule whose role is one of
                // the workflow's own roles; these are the rules the form lets the user map to task
                // roles.
                ViewData["Workflows"] = dataContext.Workflows.Where(w => w.NotificationRules.Any(nr => w.WorkflowRoles.Any(wr => wr.RoleId == nr.RoleId))).ToList();

                var services = dataContext.Services.Where(s => s.NotificationRules.Any()).ToList();

                var serviceList = new List<Service>();
                // For each service with rules, only the first rule in its NotificationRules list
                // decides. If that rule is per-user, or its role is not among the service's
                // workflow roles, the service is skipped; otherwise it is listed once. Both
                // branches stop after that first rule.
                foreach (var service in services)
                {
                    foreach (var nr in service.NotificationRules.ToList())
                    {
                        if (nr.UserId != null || !service.GetWorkflowRoles(dataContext).Any(wr => wr.RoleId == nr.RoleId))
                            break;

                        serviceList.Add(service);
                        break;
                    }
                }

                ViewData["Services"] = serviceList;

                LayoutPath = "~/views/layouts/page.haml";
                TemplatePath = "~/views/updatesystem/update_4_20.haml";
                // Rendering happens before the context is disposed.
                RenderView();
            }
        }

        #region Списки рассылки согласно ролям пользователям
        /// <summary>
        /// Обновление правил обработки согласно ролям пользователя
        /// </summary>
        /// <param name="dc">DataContext для БД</param>
        private void Confirm_Update_4_20_UserRoles(AlraNixDataContext dc)
        {
            // Takes only per-user service rules, meaning ServiceId and UserId are both set; the
            // list is loaded before DeleteAllOnSubmit so the loop below still has them.
            var notificationRules = dc.NotificationRules.Where(nr => nr.ServiceId != null && nr.UserId != null).ToList();
            dc.NotificationRules.DeleteAllOnSubmit(notificationRules);

            foreach (var userRule in notificationRules)
            {
                var user = dc.Users.FirstOrDefault(u => u.Id == userRule.UserId);
                // The user's own role TypeId is the fallback, used when the user has no
                // ServiceUserViews row for that service.
                var roleId = dc.Roles.SingleOrDefault(r => r.Id == user.RoleId).TypeId;
                var serviceUser = dc.ServiceUserViews.SingleOrDefault(p => p.ServiceId == userRule.ServiceId && p.UserId == userRule.UserId);
                // A service-level role takes precedence over the user's global role; TypeId 2 maps
                // to Executor and any other type maps to Author.
                var userRoleType = (serviceUser == null ? roleId : serviceUser.Role.TypeId) == 2 ? (int)Task.UserRoleOnTask.Executor : (int)Task.UserRoleOnTask.Author;// если нет в ServiceUserRoles, значит он есть, как редактор, так как удалять из базы мы юзеров не можем

                userRule.RoleId = userRoleType;
                // The same entity, already marked for deletion, is queued for insert again with
                // the converted RoleId; nothing reaches the database before SubmitChanges.
                dc.NotificationRules.InsertOnSubmit(userRule);
            }

            dc.SubmitChanges();
        }
        #endregion

        #region Списки ролям
        /// <summary>
        /// Обновление правил обработки согласно ролям
        /// </summary>
        /// <param name="dc">DataContext для БД</param>
        private void Confirm_Update_4_20_ServiceRoles(AlraNixDataContext dc)
        {
            // Both lists are loaded before the delete below, because the new rules are copied from
            // these in-memory objects. Workflow rules are taken whatever their UserId; service
            // rules only when they are role-based.
            var workflowRules = dc.NotificationRules.Where(nr => nr.WorkflowId != null).ToList();
            var serviceRules = dc.NotificationRules.Where(nr => nr.ServiceId != null && nr.UserId == null).ToList();
            // Queues deletion of every rule without a user, workflow and service rules alike;
            // per-user rules converted in Confirm_Update_4_20_UserRoles are kept.
            dc.NotificationRules.DeleteAllOnSubmit(dc.NotificationRules.Where(nr => nr.UserId == null));
            
            #region Workflow
            // For each workflow id and each UserRoleOnTask value, a form field named
            // WorkflowRule_{workflowId}_{roleValue} may carry the id of an old rule. Example:
            // WorkflowRule_7_1 = "42" inserts a copy of rule 42 with RoleId 1. Empty or
            // non-numeric values, and ids not found in the loaded list, are ignored. One old rule
            // can be copied to several roles.
            foreach (int? item in workflowRules.Select(r => r.WorkflowId).Distinct())
            {

                foreach (var value in Enum.GetValues(typeof(Domain.Models.Task.UserRoleOnTask)))
                {
                    var key = string.Format("WorkflowRule_{0}_{1}", item, (int)value);
                    if (Request.QueryForm(key) != string.Empty)
                    {
                        int nrId;
                        if (int.TryParse(Request.QueryForm(key), out nrId))
                        {
                            var nr = workflowRules.FirstOrDefault(nr2 => nr2.Id == nrId);

                            if (nr != null)
                            {
                                // CopyObject makes the new rule, and each template is copied one
                                // by one onto it, so the copy does not take over the templates of
                                // the rule being deleted.
                                var rule = nr.CopyObject();
                                foreach (var t in nr.NotificationRuleTemplates)
                                {
                                    rule.NotificationRuleTemplates.Add(t.CopyObject());
                                }

                                rule.RoleId = (int)value;

                                dc.NotificationRules.InsertOnSubmit(rule);
                            }
                        }
                    }
                }
            }
            #endregion

            #region Service
            // The same mapping for service rules, using ServiceRule_{serviceId}_{roleValue} keys
            // and looking ids up in the service-rule list.
            foreach (int? item in serviceRules.Select(r => r.ServiceId).Distinct())
            {
                foreach (var value in Enum.GetValues(typeof(Domain.Models.Task.UserRoleOnTask)))
                {
                    var key = string.Format("ServiceRule_{0}_{1}", item, (int)value);
                    if (Request.QueryForm(key) != string.Empty)
                    {
                        int nrId;
                        if (int.TryParse(Request.QueryForm(key), out nrId))
                        {
                            var nr = serviceRules.FirstOrDefault(nr2 => nr2.Id == nrId);

                            if (nr != null)
                            {
                                var rule = nr.CopyObject();
                                foreach (var t in nr.NotificationRuleTemplates)
                                {
                                    rule.NotificationRuleTemplates.Add(t.CopyObject());
                                }

                                rule.RoleId = (int)value;

                                dc.NotificationRules.InsertOnSubmit(rule);
                            }
                        }
                    }
                }
            }
            #endregion

            dc.SubmitChanges();
        }

        #endregion
        #region Автоматические исполнители по умолчанию

        /// <summary>
        /// One entry of the mailed report: a service, and the names of the authors who got
        /// automatic executor rules there.
        /// </summary>
        private class ServiceUser
        {
            public int ServiceId;
            public string ServiceName;
            public List<string> UserNames = new List<string>();
        }

        /// <summary>
        /// Turns notification rules whose TaskScope is "all" into executor rules for the matching
        /// authors, drops TaskScope, then mails a list of what it created. It runs first in
        /// Confirm_Update_4_20, while rules still carry their original RoleId.
        /// </summary>
        private void CreateAutoAssignments(AlraNixDataContext dc)
        {
            //Нужно проверить, есть ли в базе данных нужный столбец
            if (dc.ExecuteQuery<string>("IF EXISTS (SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'NotificationRule' AND  COLUMN_NAME = 'TaskScope') SELECT 'TRUE'").FirstOrDefault() != "TRUE") return;
            
            List<ServiceUser> serviceUsers = new List<ServiceUser>();//список площадок с пользователями, который позже будет использоваться для формирования письма
            
            //Проходимся по всем площадкам, которые не имеют правил автоназначения исполнителей
            foreach (var service in dc.Services.Where(s => s.ServiceExecutorRules.Any() != true).ToList())
            {
                //Выбираем всех авторов площадки
                var serviceUserList = dc.ServiceUserViews
                    .Where(su => su.IsArchive != true && su.IsDeleted != true && su.ServiceId == service.Id && su.RoleType == (int)Role.Types.Author)
                    .ToList();

                //Проходимся по ролям WorkflowRole
                foreach (var roleId in service.GetWorkflowRoles(dc).Where(wr => wr.Role.TypeId == (int) Role.Types.Author).Select(r => r.RoleId).ToList())
                {
                    // The workflow is needed only for the fallback lookup by workflow id when the
                    // service has no rule for this role.
                    var workflow = service.GetWorkflow(dc);

                    //Выбираем правило, согласно которому должны рассылаться уведомления
                    var nr = dc.NotificationRules
                        .FirstOrDefault(
                            r =>
                                r.ServiceId == service.Id &&
                                r.RoleId == roleId);

                    //Если не определилось, то пробуем по-другому определить
                    if (nr == null)
                        nr =
                            dc.NotificationRules
                                .FirstOrDefault(r => r.WorkflowId == workflow.Id && r.RoleId == roleId);

                    // Roles without a matching rule at either the service or the workflow level
                    // are skipped.
                    if (nr == null) continue;
                    
                    //Определим область действия правила (только для авторов)
                    var scope = dc.ExecuteQuery<string>("select TaskScope from [dbo].[NotificationRule] where Id = {0}", nr.Id).ToList();

                    //Если правило не для всех заявок или нет пользователей с этой ролью, то переходим к следующей роли
                    if (scope.Any() != true || scope.First() != "all" || !serviceUserList.Any(su => su.RoleId == roleId)) continue;

                    // An entry is added for each qualifying role, so one service can get several
                    // entries.
                    serviceUsers.Add(new ServiceUser()
                    {
                        ServiceId = service.Id,
                        ServiceName = service.NameXml.GetCurrentLanguageText(),
                        UserNames = new List<string>()
                    });

                    //Иначе для всех пользователей этой площадки создадим правила автоназначения исполнителей
                    foreach (var serviceUser in serviceUserList
                        .Where(su => su.RoleId == roleId)
                        .Select(serviceUser => new
                        {
                            user = serviceUser.User,
                            serviceExecutorRule = new ServiceExecutorRule()
                            {
                                ExecutorId = serviceUser.UserId,
                                ServiceId = service.Id
                            }
                        }))
                    {
                        // Names always go into the first entry for this service, so when several
                        // roles qualify, the later entries for the same service stay empty in the
                        // report.
                        serviceUsers.First(su => su.ServiceId == service.Id).UserNames.Add(serviceUser.user.Name);
                        
                        // Each author holding this role becomes an executor for the service; the
                        // inserts wait for SubmitChanges below.
                        dc.ServiceExecutorRules.InsertOnSubmit(serviceUser.serviceExecutorRule);
                    }
                }
            }

            //Удаляем столбец TaskScope
            dc.ExecuteQuery<string>("ALTER TABLE [dbo].[NotificationRule] DROP COLUMN TaskScope");
            
            // The queued executor rules are written only here, after the column drop has already
            // run.
            dc.SubmitChanges();
                
            #region Send Report
            //Отправка отчёта о созданных правилах
            var email = dc.Smtps.FirstOrDefault();
            // Only the first SMTP record is used; with none, or one marked not to use SMTP, the
            // report is skipped after the data has been saved.
            if (email == null) return;
            if (email.NotUseSMPT) return;

            try
            {
                Global.LicenseKey = MailBeeLicenseKey;
            }
            catch (Exception ex)
            {
                throw new SecurityException("Неправильный код компонента mailBee.");
            }

            var smtp = new MailBee.SmtpMail.Smtp();
            SmtpServer smtpSrv = new SmtpServer(email.Server);
            Global.AutodetectPortAndSslMode = false;
            int authorizationMode = email.AuthorizationMode;
            // The port defaults to 25. Account and password are set only when an account name
            // exists, with a null password sent as empty. AuthorizationMode 0 turns authentication
            // off, and any other value uses automatic method selection.
            smtpSrv.Port = email.Port ?? 25;
            smtpSrv.AccountName = (!String.IsNullOrEmpty(email.Account)) ? email.Account : null;
            smtpSrv.Password = (!String.IsNullOrEmpty(email.Account)) ? (email.Password ?? "") : null;
            smtpSrv.AuthMethods = (authorizationMode != 0) ? AuthenticationMethods.Auto : AuthenticationMethods.None;

            // Envelope addresses (smtp.From, smtp.To) and the message header addresses are set
            // separately.
            smtp.From.AsString = email.EmailFrom;
            smtp.To.Add("information@vendor.example");
            smtp.Message.From = new EmailAddress(email.EmailFrom);
            smtp.Message.To = new EmailAddressCollection("information@vendor.example");
            // Host plus path base identifies this installation in both the subject and the link in
            // the body.
            string url = Request.Host.Host + Request.PathBase;
            smtp.Subject = "Обновление правил уведомления. " + url;
            var body = new StringBuilder();

            body.Append("<style>ul{list-style: none;}</style><ul>");
            body.Append("<h2>Созданные правила автоназначения исполнителей на площадке <a href='"+url+"'>"+url+"</a></h2>");
            // One list item per report entry, with a nested list of user names; service and user
            // names are inserted into the HTML as they are.
            foreach (var serviceUser in serviceUsers)
            {
                body.Append("<li>");
                body.Append("<h3>"+serviceUser.ServiceName+"</h3>: <br/>");
                body.Append("<ul>");
                foreach (string userName in serviceUser.UserNames)
                {
                    body.Append("<li>" + userName + "</li>");
                }
                body.Append("</ul>");

                body.Append("</li>");
            }
            body.Append("</ul>");

            smtp.BodyHtmlText = body.ToString();

            smtp.SmtpServers.Add(smtpSrv);
            // Index 0 is the only server, added on the line above.
            smtp.SmtpServers[0].SmtpOptions = ExtendedSmtpOptions.ClassicSmtpMode;
            // The stored authorization mode chooses the SSL setup: 1 is manual TLS 1.2, 2 is manual
            // TLS 1.0, 3 is SSL on connect with protocol auto-selected, and 4 is SSL on connect
            // with TLS 1.2. Mode 0 and any other value keep the defaults, with no SSL.
            switch (authorizationMode)
            {
                case 1:
                    smtp.SmtpServers[0].SslMode = SslStartupMode.Manual;
                    smtp.SmtpServers[0].SslProtocol = SecurityProtocol.Tls12;
                    break;
                case 2:
                    smtp.SmtpServers[0].SslMode = SslStartupMode.Manual;
                    smtp.SmtpServers[0].SslProtocol = SecurityProtocol.Tls1;
                    break;
                case 3:
                    smtp.SmtpServers[0].SslMode = SslStartupMode.OnConnect;
                    smtp.SmtpServers[0].SslProtocol = SecurityProtocol.Auto;
                    break;
                case 4:
                    smtp.SmtpServers[0].SslMode = SslStartupMode.OnConnect;
                    smtp.SmtpServers[0].SslProtocol = SecurityProtocol.Tls12;
                    break;
            }

            try
            {
                // If the first connect throws, a half-open connection is closed, and the server is
                // retried with STARTTLS and automatic protocol selection; an exception from the
                // retry propagates.
                smtp.Connect();
            }
            catch (Exception ex)
            {
                if (smtp.IsConnected)
                {
                    smtp.Disconnect();
                }
                smtp.SmtpServers[0].SslMode = SslStartupMode.UseStartTls;
                smtp.SmtpServers[0].SslProtocol = SecurityProtocol.Auto;
                if (!smtp.IsConnected)
                {
                    smtp.Connect();
                }
            }

            // Hello comes first, Login only when authentication is on, and Send goes last.
            smtp.Hello();
            if (authorizationMode != 0)
            {
                smtp.Login();
            }
            smtp.Send();
            #endregion
        }
        #endregion

        /// <summary>
        /// Подтверждение об обновлении
        /// </summary>
        public void Confirm_Update_4_20()
        {
            // All steps share one context, and their order matters: CreateAutoAssignments matches
            // rules by their original RoleId before the role conversions rewrite RoleId and delete
            // role rules. Common_ReInitRoleAchronyms(dc) does not submit; its pending changes are
            // saved by the next SubmitChanges on this context, inside
            // Common_ConvertDatesToInvariantFormat.
            using (var dc = new AlraNixDataContext())
            {
                CreateAutoAssignments(dc);
                
                Confirm_Update_4_20_UserRoles(dc);
                Confirm_Update_4_20_ServiceRoles(dc);
                Common_ReInitRoleAchronyms(dc);
                Common_ConvertDatesToInvariantFormat(dc);

                SystemFields.UpdateVersion(dc, "4.20");
            }

            // Update runs after the context is disposed and reads 4.20 in a fresh context, which
            // moves on to the next stage.
            Update();
        }

        /// <summary>
        /// Подтверждение об обновлении
        /// </summary>
        public void GetNotificationRule(string id)
        {
            // A non-numeric id, an unknown rule or an unknown role ends the action with nothing
            // rendered.
            int nid;
            if (!int.TryParse(id, out nid))
                return;

            using (var dc = new AlraNixDataContext())
            {
                var rule = dc.NotificationRules.FirstOrDefault(nr => nr.Id == nid);
                if (rule == null) return;
                ViewData["entity"] = rule;

                var service = dc.Services.SingleOrDefault(s => s.Id == rule.ServiceId);
                List<Workflow> workflows = new List<Workflow>();
                if (service != null)
                {
                    workflows = service.GetListWorkflow(dc);
                }

                //Статусы которые есть в статусной модели процесса, которые надо взять
                //отсортированы по ID статуса, но при добавлении статуса в процесс порядок 
                //сбивается иза этого отсртировал по SortOrder
                var workflowstatuses = (service != null ? dc.WorkflowStatus.Where(ws => workflows.Select(m => m.Id).Contains(ws.WorkflowId)).Select(ws => ws.Status).ToList().Distinct().OrderBy(s => s.SortOrder).ToList()
                    : dc.WorkflowStatus.Where(ws => ws.WorkflowId == rule.WorkflowId).Select(ws => ws.Status).OrderBy(s => s.SortOrder).ToList());
                // For a service rule, statuses come from all the service's workflows and are
                // deduplicated after loading; for a workflow rule, they come only from that
                // workflow.
                ViewData["workflowstatuses"] = workflowstatuses;

                Role role = dc.Roles.FirstOrDefault(r => r.Id == rule.RoleId);
                if (role == null) return;

                //вытаскиваем правила для статусов, которые есть в шаблонах уведомления
                //те статусы, которых нет - это базовый
                ViewData["entityname"] = role.Name;
                string statustempaltes = String.Empty;
                // Templates without an Event are the per-status templates.
                var templatestatuses = rule.NotificationRuleTemplates.Where(rt => rt.Event == null).ToList();
                if (templatestatuses.Count > 0 && workflowstatuses.Count > 0)
                {
                    foreach (var status in workflowstatuses)
                    {
                        // Each status, in SortOrder, that has a status template gets one
                        // comma-separated entry: "statusid:{id}" followed by "|templateid:{t}"
                        // and/or "|smstemplateid:{s}". Example: status 5 with template 12 and SMS
                        // template 3 gives "statusid:5|templateid:12|smstemplateid:3".
                        if (!templatestatuses.All(bs => bs.NotificationStatusId != status.Id))
                        {
                            if (statustempaltes.Length > 0) statustempaltes += ",";
                            string tmpnaid = String.Empty;
                            if (templatestatuses.Any(bs => bs.NotificationStatusId == status.Id && bs.TemplateId != null)) tmpnaid = "|templateid:" + templatestatuses.Single(bs => bs.NotificationStatusId == status.Id && bs.TemplateId != null).TemplateId;
                            if (templatestatuses.Any(bs => bs.NotificationStatusId == status.Id && bs.SMSTemplateId != null)) tmpnaid += "|smstemplateid:" + templatestatuses.Single(bs => bs.NotificationStatusId == status.Id && bs.SMSTemplateId != null).SMSTemplateId;
                            statustempaltes += String.Format("statusid:{0}{1}", status.Id, tmpnaid);

                        }
                    }
                }

                //шаблоны уведомлений MessageTemplate
                ViewData["templates"] = dc.NotificationTemplates.Where(nt => nt.TypeId == (int)NotificationTemplate.NotificationType.NotificationMessage).OrderBy(nt => nt.SortOrder).ToList();
                ViewData["smstemplates"] = dc.NotificationTemplates.Where(nt => nt.TypeId == (int)NotificationTemplate.NotificationType.SmsMessage).OrderBy(nt => nt.SortOrder).ToList();
                ViewData["statustemplates"] = statustempaltes;
                RenderView("~/views/updatesystem/update_4_20_notification.haml", "none");
            }
        }
        #endregion
        #region Обновление версии 4.22
        /// <summary>
        /// Обновление системы
        /// </summary>
        public void Update_4_22()
        {
            // Version 4.22 has no form: it cleans executor rules and confirms at once.
            RemoveArchiveServiceExecutorRule();
            Confirm_Update_4_22();
        }

        private void RemoveArchiveServiceExecutorRule()
        {
            using (var dc = new AlraNixDataContext())
            {
                // Deletes executor rules whose executor is marked archived or deleted in that same
                // service, according to ServiceUserViews.
                dc.ServiceExecutorRules.DeleteAllOnSubmit
                (
                    dc.ServiceExecutorRules.Where
                    (ser => dc.ServiceUserViews.Any
                        (
                            su => 
                            (
                                su.IsArchive == true || su.IsDeleted == true
                            ) 
                            && su.ServiceId == ser.ServiceId 
                            && su.UserId == ser.ExecutorId
                        )
                    )
                );
                dc.SubmitChanges();
            }
        }

        /// <summary>
        /// Подтверждение об обновлении
        /// </summary>
        public void Confirm_Update_4_22()
        {
            using (var dc = new AlraNixDataContext())
            {
                SystemFields.UpdateVersion(dc, "4.22");
            }

            // Update reads the stored 4.22 and moves to the next stage.
            Update();
        }
        #endregion
        #region Обновление версии 4.30
        /// <summary>
        /// Обновление системы
        /// </summary>
        public void Update_4_30()
        {
            using (var dc = new AlraNixDataContext())
            {
                // Version 4.30 rewrites saved filter columns, then confirms using the same
                // context.
                RecalculateColumnsInFinters(dc);
                Confirm_Update_4_30(dc);
            }
        }

        /// <summary>
        /// Подтверждение об обновлении
        /// </summary>
        public void Confirm_Update_4_30(AlraNixDataContext dc)
        {
            // The version written is the Common.Revision resource value rather than a fixed
            // number, and Update then looks for stages above it.
            string ver = ResourceHelper.GeneralResource("Common.Revision");
            SystemFields.UpdateVersion(dc, ver);

            Update();
        }
        #endregion

        /// <summary>
        ///Пересчёт свойств с неправильным форматом
        /// </summary>
        public void FixAssetNames()
        {
            List<int> changedAssets = new List<int>();

            using (var dc = new AlraNixDataContext())
            {
                foreach (var assetTypeField in dc.AssetTypeFields)
                {
                    // SortOrder is expected as "a|b". An empty first part, as in "" or "|5",
                    // becomes "0|0"; "3" or "3|" becomes "3|0"; values with both parts stay
                    // unchanged. Each fix is submitted at once.
                    var assetArray = assetTypeField.SortOrder.Split('|');
                    if (assetArray.Length < 1 || String.IsNullOrEmpty(assetArray[0]))
                    {
                        assetTypeField.SortOrder = "0|0";
                        dc.SubmitChanges();
                        changedAssets.Add(assetTypeField.Id);
                    }
                    else if (assetArray.Length < 2 || String.IsNullOrEmpty(assetArray[1]))
                    {
                        assetTypeField.SortOrder = assetArray[0] + "|0";
                        dc.SubmitChanges();
                        changedAssets.Add(assetTypeField.Id);
                    }
                }
            }

            //Получаем список всех ID активов в системе
            List<int> assetIds;
            using (var dc = new AlraNixDataContext())
            {
                // Ids are loaded first, and each asset is then loaded and saved in its own
                // context, so each context tracks a single asset.
                assetIds = dc.Assets.Select(s => s.Id).ToList();
            }
            
            //Проходимся по каждой строке и пересчитываем её в БД
            foreach (var assetId in assetIds)
            {
                using (var dc = new AlraNixDataContext())
                {
                    var asset = dc.Assets.FirstOrDefault(s => s.Id == assetId);
                    if (asset != null)
                    {
                        // The name is replaced by GenerateName's result for every asset, whether
                        // or not one of its fields was fixed above.
                        asset.Name = asset.GenerateName();
                        dc.SubmitChanges();
                    }
                }
            }
            
            // string1 holds the ids of the fixed asset type fields, and string2 holds the number
            // of asset ids read, as text.
            RenderJson(new {string1 = changedAssets, string2 = assetIds.Count.ToString()});
        }
        
        /// <summary>
        /// Метод вызывается гридом настроек при обновлении системы. Для правильной работы системы каждой роли должна соответствовать аббревиатура
        /// </summary>
        public bool Common_ReInitRoleAchronyms()
        {
            using (var dc = new AlraNixDataContext())
            {
                var result = Common_ReInitRoleAchronyms(dc);
                // Submits only when there are pending changes, and does so even when the result is
                // false, keeping whatever was changed before the failure.
                if (dc.GetChangeSet().Updates.Count > 0 || dc.GetChangeSet().Inserts.Count > 0 || dc.GetChangeSet().Deletes.Count > 0)
                {
                    dc.SubmitChanges();
                }
                return result;
            }
        }
        /// <summary>
        /// Метод, который проходится по ролям и, если есть Название правила для текущего языка, а Аббревиатуры нет, то она берётся из Названия
        /// Если Название отсутствует, то язык не задействован и аббревиатуры по умолчанию будут сгенерированы 
        /// </summary>
        /// <returns>bool - успешно или нет</returns>
        public bool Common_ReInitRoleAchronyms(AlraNixDataContext dc)
        {
            var result = true;
            try
            {
                foreach (var role in dc.Roles)
                {
                    // Goes over each language element with a non-empty name. The acronym is filled
                    // only when missing or empty, from the first three letters in upper case:
                    // "Author" gives "AUT", "QA" gives "QA".
                    foreach (var xName in role.NameXml.Elements().Where(e => !string.IsNullOrEmpty(e.Value)).Select(l => l.Name))
                    {
                        if (role.AcronymXml.Element(xName) == null || string.IsNullOrEmpty(role.AcronymXml.Element(xName).Value))
                        {
                            string roleName = role.NameXml.Element(xName).Value;
                            string acronym = roleName.Length > 3 ? roleName.Substring(0, 3).ToUpper() : roleName.ToUpper();
                            
                            if (role.AcronymXml.Element(xName) != null)
                            {
                                role.AcronymXml.Element(xName).Value = acronym;
                            }
                            else
                            {
                                role.AcronymXml.Add(new XElement(xName, acronym));
                            }
                        }
                    }
                }
            }
            catch
            {
                // Any exception makes the result false; nothing is submitted here, since the
                // changes stay in the caller's context.
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Метод, который конвертирует даты из русского формата (сохранённые) в нейтральный (yyyy-MM-dd) и обратно
        /// </summary>
        public void Common_ConvertDatesToInvariantFormat()
        {
            using (var dc = new AlraNixDataContext())
            {
                // Blocks until the success or failure text has been written to the response.
                Response.WriteAsync(Common_ConvertDatesToInvariantFormat(dc) ? "All saved filters has been recalculated successfully." : "Failed to recalculate saved filters.").Wait();
            }
        }

        /// <summary>
        /// Метод, который конвертирует даты из русского формата (сохранённые) в нейтральный (yyyy-MM-dd) и обратно
        /// </summary>
        /// <returns>bool - успешно или нет</returns>
        public bool Common_ConvertDatesToInvariantFormat(AlraNixDataContext dc)
        {
            var result = true;
            try
            {
                foreach (var filter in dc.Filter)
                {
                    // Matches dates like "31.12.2020" or "31.12.2020 10:15" anywhere in the
                    // serialized filter, and ReplaceDate rewrites each match.
                    filter.SerializeFilter = Regex.Replace(filter.SerializeFilter, @"\d\d\.\d\d\.\d\d\d\d(\s\d\d\:\d\d)?", ReplaceDate);
                }
                // Submitting here also saves any other pending changes on a shared context.
                if (dc.GetChangeSet().Updates.Count > 0 || dc.GetChangeSet().Inserts.Count > 0 || dc.GetChangeSet().Deletes.Count > 0)
                {
                    dc.SubmitChanges();
                }
            }
            catch
            {
                // Any exception makes the result false; when it happens before SubmitChanges, the
                // rewritten filters are not saved.
                result = false;
            }
            return result;
        }

        private string ReplaceDate(Match match)
        {
            try
            {
                var dateTime = FormatHelper.ToDateTime(match.Value);
                // An unparsable date, or one that converts to DateTime.MinValue, keeps its
                // original text.
                if (dateTime != DateTime.MinValue)
                {
                    return FormatHelper.ToDateStringInvariant(dateTime);
                }
            }
            catch {}

            return match.Value;
        }
        
        /// <summary>
        /// Обновление системы: перегенерируем колонки в фильтрах
        /// </summary>
        public void RecalculateColumnsInFinters()
        {
            try
            {
                using (var dc = new AlraNixDataContext())
                {
                    RecalculateColumnsInFinters(dc);
                }
                Response.WriteAsync("Columns has been recalculated successfully.").Wait();
            }
            catch (Exception ex) { Response.WriteAsync(string.Format("Error: {0}", ex.Message)).Wait(); }
        }
        
        /// <summary>
        /// Метод, кторый пересчитывает колонки в фильтре. Он вызывается при обновлении версии, а также может быть вызван отдельно, если в колонках фильтра не отображается опция
        /// </summary>
        /// <param name="dc"></param>
        protected void RecalculateColumnsInFinters(AlraNixDataContext dc)
        {
            foreach (var filter in dc.Filter)
            {
                List<string> sArray = new List<string>();
                // The serialized filter is split on '&'; blank segments and exact duplicate
                // segments are dropped, and the order of the rest is kept.
                foreach (var rule in filter.SerializeFilter.Split('&').Where(x => !string.IsNullOrEmpty(x.Trim())).Distinct())
                {
                    if (rule.Contains("tb_columns="))
                    {
                        // Only the text between the first and second '=' is used as the column
                        // list.
                        var val = rule.Split('=')[1];
                        List<string> cols = new List<string>();
                        foreach (var col in val.Split(',').Select(col => col.Trim()))
                        {
                            // A column ending in "options" is split into a leading "options" entry
                            // plus the rest of its name: "tb_columns=name,statusoptions,date"
                            // becomes "options,name,status,date".
                            if (col.EndsWith("options") && !col.StartsWith("options"))
                            {
                                cols.Insert(0, "options");
                                cols.Add(col.Replace("options", ""));
                            }
                            else
                            {
                                cols.Add(col);
                            }
                        }
                        // Distinct removes the repeated "options" entries when several columns
                        // were split.
                        sArray.Add(string.Format("tb_columns={0}", string.Join(",", cols.Distinct())));
                    }
                    else if (rule.Contains("tb_widthcolumns="))
                    {
                        var columns = rule.Replace("tb_widthcolumns=", "");
                        Dictionary<string, string> wcs = new Dictionary<string, string>();
                        foreach (var col in columns.Split(',').Select(w => w.Trim()))
                        {
                            var colSplit = col.Split('=');
                            var colName = colSplit[0];
                            // Width keys get the same cleanup, without adding an "options" entry:
                            // "statusoptions=50" becomes "status=50". A column listed twice keeps
                            // its last width.
                            if (colName.EndsWith("options") && !colName.StartsWith("options"))
                            {
                                colName = colName.Replace("options", "");
                            }
                            
                            // A column without '=' keeps an empty width.
                            var colWidth = colSplit.Count() > 1 ? colSplit[1] : "";
                            
                            if (!wcs.ContainsKey(colName))
                            {
                                wcs.Add(colName, colWidth);
                            }
                            else
                            {
                                wcs[colName] = colWidth;
                            }
                        }
                        sArray.Add(string.Format("tb_widthcolumns={0}", string.Join(",", wcs.Select(t => string.Format("{0}={1}", t.Key, t.Value)).Distinct())));
                    }
                    else
                    {
                        sArray.Add(rule);
                    }
                }
                // Segments are joined back with '&'; SubmitChanges below saves every filter at
                // once.
                filter.SerializeFilter = string.Join("&", sArray);
            }
            dc.SubmitChanges();
        }

        /// <summary>
        /// Обновление системы: пересчитываем названия фильтров из NameXml
        /// </summary>
        public void UpdateFilterNamesFromXml()
        {
            try
            {
                using (var dc = new AlraNixDataContext())
                {
                    foreach (var filter in dc.Filter.ToList())
                    {
                        if (filter.NameXml != null)
                        {
                            // The name is rebuilt from NameXml for the current language; only
                            // filters with no NameXml and an empty Name get the fixed placeholder
                            // text.
                            filter.Name = filter.NameXml.GetCurrentLanguageText();
                        }
                        else if (String.IsNullOrEmpty(filter.Name))
                        {
                            filter.Name = "Name doesn't exist";
                        }
                    }
                    dc.SubmitChanges();
                }
                Response.WriteAsync("Filter names has been recalculated successfully.").Wait();
            }
            catch (Exception ex) { Response.WriteAsync(string.Format("Error: {0}", ex.Message)).Wait(); }
        }

    }
}

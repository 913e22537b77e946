/*
 * Manages the escalation rules attached to a service and renders them as partial views with no
 * layout. List loads every rule of a service, builds its member groups and passes them to the list
 * template with notification templates and escalation type names. EditableForm fills the
 * single-rule editor, where rule id 0 stands for a new rule. DeleteEscalationRules, SaveRoles and
 * SaveEscalationRuleName check access first: callers without the "editservices" role must own the
 * service, or they get a 403. Those actions then write through one data context and end by calling
 * List, which renders the updated list. ReloadUser and ReloadRole return id-to-name JSON maps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlraNix.Web.Infrastructure.Controller;
using AlraNix.Domain.Models;
using static AlraNix.Domain.Models.Task;
using AlraNix.Domain.Notifications;
using AlraNix.Common.Helpers;
using System.Collections.Specialized;
using AlraNix.Domain.Models.Base;
using AlraNix.Common.Exceptions;
using AlraNix.Security;

namespace AlraNix.Mvc.Controllers
{
    /// <summary>
    /// Controller for escalation rule actions; every save or delete action repeats the same
    /// owner-or-editservices access check before it touches any data.
    /// </summary>
    [SecurityAttribute]
    public class ServiceEscalationRuleController : ControllerBase
    {
        /// <summary>
        /// Member groups per rule id, filled by PrepareServiceEscalationRuleData while List runs
        /// and passed to the list view. It is keyed by rule id, so adding the same rule twice on
        /// one instance would throw.
        /// </summary>
        private Dictionary<int, List<ServiceEscalationRuleMemberGroup>> allMembersGroups = new Dictionary<int, List<ServiceEscalationRuleMemberGroup>>();
        /// <summary>
        /// Escalation type id to localized title, with keys 1, 2 and 3; the views receive it as a
        /// NameValueCollection.
        /// </summary>
        private Dictionary<int, string> escalationTypes = new Dictionary<int, string>();

        /// <summary>
        /// Type ids handed to both views as "typeonefields"; this controller does not read them
        /// itself.
        /// </summary>
        private int[] typeOnefields = new int[] { 2, 4 };
        /// <summary>
        /// Type ids that only notify: when a saved rule has one of these types,
        /// SaveEscalationRuleName forces its ActionId to 0 and DropExecutor to false.
        /// </summary>
        private int[] onlyNotify = new int[] { 3, 4 };
        
        /// <summary>
        /// Creates the three dictionary entries here. Later calls to LoadEscalationType only
        /// overwrite their titles, so they can use the indexer without failing on duplicate keys.
        /// </summary>
        public ServiceEscalationRuleController()
        {
            escalationTypes.Add(1, ResourceHelper.GeneralResource("Service.EscalationType1Title"));
            escalationTypes.Add(2, ResourceHelper.GeneralResource("Service.EscalationType2Title"));
            escalationTypes.Add(3, ResourceHelper.GeneralResource("Service.EscalationType3Title"));

            LoadEscalationType();
        }

        /// <summary>
        /// Reads the three type titles from the general resources again; List and EditableForm call
        /// it first, so the titles come from the lookup made during the current request.
        /// </summary>
        private void LoadEscalationType()
        {
            escalationTypes[1] = ResourceHelper.GeneralResource("Service.EscalationType1Title");
            escalationTypes[2] = ResourceHelper.GeneralResource("Service.EscalationType2Title");
            escalationTypes[3] = ResourceHelper.GeneralResource("Service.EscalationType3Title");
        }

        /// <summary>
        /// Stores the rule's member groups in allMembersGroups under its id; the context is
        /// disposed straight away because the groups are built from an already materialized list.
        /// </summary>
        private void PrepareServiceEscalationRuleData(int ruleId, int serviceId)
        {
            using (AlraNixDataContext dc = new AlraNixDataContext())
            {
                List<ServiceEscalationRuleMemberGroup> membersGroups = GetEscalationRuleMembersGroups(dc, ruleId);
                allMembersGroups.Add(ruleId, membersGroups);
            }
        }

        /// <summary>
        /// Loads the rule's recipient rows that have a user, role or role-on-task id, maps each to
        /// a member, and splits them into three fixed groups in this order: users, roles, roles on
        /// task. Rows that hold only a functional role are left out. The Id takes the first
        /// non-null of UserId, RoleId and RoleOnTaskId, so RoleOnTaskId.Value is read only when
        /// both others are null; the Where clause guarantees it then has a value. IsExecutor
        /// defaults to false when null.
        /// </summary>
        public List<ServiceEscalationRuleMemberGroup> GetEscalationRuleMembersGroups (AlraNixDataContext dc, int ruleid)
        {
            List<ServiceEscalationRuleMember> members = dc.ServiceEscalationRuleUsers
                .Where(m => m.EscalationRuleId == ruleid && (m.UserId.HasValue || m.RoleId.HasValue || m.RoleOnTaskId.HasValue))
                .OrderByDescending(m => m.UserId)
                .ThenByDescending(m => m.RoleId)
                .Select(m => new ServiceEscalationRuleMember() { MemberName = m.GetMemberName(), MemberType = m.GetMemberType(), Id = (m.UserId ?? m.RoleId ?? m.RoleOnTaskId.Value), IsExecutor = m.IsExecutor??false })
                .ToList();

            // Each group holds a lazy filter over the in-memory list, sorted by member name, so
            // the descending sort above has no effect on the order shown. Name is a resource key,
            // and AddPermissionAction is a script call that carries the rule id, e.g. "return
            // chooseUser(12);" for rule 12.
            return new List<ServiceEscalationRuleMemberGroup>() 
            { 
                new ServiceEscalationRuleMemberGroup() 
                {
                    Members = members.Where(m => m.MemberType.Equals(typeof(User))).OrderBy(m => m.MemberName), Name = "User.Users", ImagePath = "img/sutype_user.png", AddPermissionAction = string.Format("return chooseUser({0});", ruleid) 
                },
                new ServiceEscalationRuleMemberGroup() 
                {
                    Members = members.Where(m => m.MemberType.Equals(typeof(Role))).OrderBy(m => m.MemberName), Name = "Role.Roles", ImagePath = "img/sutype_role.png", AddPermissionAction = string.Format("return chooseRole({0});", ruleid) 
                },
                new ServiceEscalationRuleMemberGroup() 
                {
                    Members = members.Where(m => m.MemberType.Equals(typeof(UserRoleOnTask))).OrderBy(m => m.MemberName), Name = "Service.RoleOnTask", ImagePath = "img/sutype_role.png", AddPermissionAction = string.Format("return chooseRoleOnTask({0});", ruleid) 
                }
            };
        }

        /// <summary>
        /// Renders all escalation rules of one service. An unparsable id or an unknown service
        /// returns without rendering anything. The other actions call this after their changes, so
        /// it is also how they send back their response.
        /// </summary>
        public void List(string serviceid)
        {
            int serviceId;
            LoadEscalationType();

            if (!int.TryParse(serviceid, out serviceId))
                return;

            using (AlraNixDataContext dc = new AlraNixDataContext())
            {
                Service service = dc.Services.SingleOrDefault(s => s.Id == serviceId);

                if (service == null)
                    return;

                // Rules are materialized here so their ids can be reused below, both for member
                // groups and for the functional-role query.
                var serviceEscalationRules = dc.ServiceEscalationRules.Where(ser => ser.ServiceId == service.Id).ToList();
                
                foreach (var rule in serviceEscalationRules)
                {
                    PrepareServiceEscalationRuleData(rule.Id, serviceId);
                }

                ViewData["serviceescalationrules"] = serviceEscalationRules;
                ViewData["serviceescalationruledictionary"] = dc.ServiceEscalationRules.Where(r => r.ServiceId == serviceId).ToList();
                ViewData["membersgroups"] = allMembersGroups;
                // Functional-role recipients of every listed rule. These are kept apart because
                // GetEscalationRuleMembersGroups leaves such rows out.
                ViewData["AllRulesFunctionalRoles"] = dc.ServiceEscalationRuleUsers
                    .Where(x => serviceEscalationRules.Select(r => r.Id).Contains(x.EscalationRuleId) && x.FunctionalRoleId.HasValue)
                    .ToList();
                ViewData["EscalationFuncRole"] = ServiceEscalationRuleUser.GetEscalationFunctionalRoles();
                // Email and SMS templates become id-to-name collections for the template
                // drop-downs.
                ViewData["emailtemplate"] = GetNameValueCollection(dc.NotificationTemplates.Where(nt => nt.TypeId == (int)NotificationType.Email).ToArray());
                ViewData["smstemplate"] = GetNameValueCollection(dc.NotificationTemplates.Where(nt => nt.TypeId == (int)NotificationType.Sms).ToArray());
                ViewData["typeonefields"] = typeOnefields;
                ViewData["onlynotify"] = onlyNotify;
                ViewData["escalationtypes"] = GetNameValueCollection(escalationTypes);

                LayoutPath = "none";
                TemplatePath = "~/views/service/serviceescalationrule.haml";

                RenderView();
            }
        }

        /// <summary>
        /// Deletes the selected rules of a service, then renders the list again. If serviceid does
        /// not parse, it returns with no output. With no ids it skips the delete and only renders.
        /// </summary>
        public void DeleteEscalationRules()
        {
            int serviceid;
            if (!int.TryParse(RequestHelper.QueryForm(Request, "serviceid"), out serviceid))
                return;

            int[] ids = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "ids[]"));

            if (ids.Length != 0)
            {
                using (AlraNixDataContext dc = new AlraNixDataContext())
                {
                    // Access check: without the "editservices" role, the current user must be
                    // listed as an owner of this service, otherwise a 403 is thrown before any
                    // change.
                    if (!Principal.IsInRole("editservices"))
                    {
                        bool hasAccess = dc.ServiceOwners.Any(x => x.ServiceId == serviceid && x.UserId == Identity.Id);
                        if (!hasAccess)
                            throw new AlraNixWebException(403);
                    }
                    // Matches on both the service and the ids, so ids of rules that belong to
                    // other services are ignored.
                    dc.ServiceEscalationRules.RemoveRange(dc.ServiceEscalationRules.Where(r => r.ServiceId == serviceid && ids.Contains(r.Id)));

                    // Submits only when some deletion is pending, so a request whose ids match
                    // nothing does not write.
                    if (dc.GetChangeSet().Deletes.Count() > 0)
                        dc.SubmitChanges();
                }
            }
            List(RequestHelper.QueryForm(Request, "serviceid"));
        }

        /// <summary>
        /// Syncs the workflow roles of one task type with the posted list. Example: if the stored
        /// ids are {5, 7} and the posted ids are {7, 9}, then 5 is removed, 9 is added and 7 stays.
        /// </summary>
        public void SaveRoles()
        {
            int serviceid;
            if (!int.TryParse(RequestHelper.QueryForm(Request, "serviceid"), out serviceid))
                return;


            int servicetasktypeid;
            if (!int.TryParse(RequestHelper.QueryForm(Request, "servicetasktypeid"), out servicetasktypeid))
                return;


            int[] workflowroleids = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "workflowroleids"));

            using (AlraNixDataContext dc = new AlraNixDataContext())
            {
                if (!Principal.IsInRole("editservices"))
                {
                    bool hasAccess = dc.ServiceOwners.Any(x => x.ServiceId == serviceid && x.UserId == Identity.Id);
                    if (!hasAccess)
                        throw new AlraNixWebException(403);
                }
                // The task type must belong to the posted service. If it does not, the action
                // returns without changes and without rendering.
                if (!dc.ServiceTaskTypes.Any(stt => stt.Id == servicetasktypeid && stt.ServiceId == serviceid))
                    return;
                // An empty list clears every workflow role of the task type.
                if (workflowroleids.Length == 0)
                    dc.ServiceTaskTypeWorkflowRoles.RemoveRange(dc.ServiceTaskTypeWorkflowRoles.Where(sttwr => sttwr.ServiceTaskTypeId == servicetasktypeid));
                else
                {
                    // Removes only the stored roles that are missing from the posted ids.
                    dc.ServiceTaskTypeWorkflowRoles.RemoveRange(dc.ServiceTaskTypeWorkflowRoles.Where(
                        sttwr => sttwr.ServiceTaskTypeId == servicetasktypeid && !workflowroleids.Contains(sttwr.WorkflowRoleId)
                        ));

                    foreach (var id in workflowroleids)
                    {
                        // Adds an id only when no row for it exists yet, so ids that are already
                        // stored are not inserted twice.
                        if (!dc.ServiceTaskTypeWorkflowRoles.Where(r => r.ServiceTaskTypeId == servicetasktypeid && r.WorkflowRoleId == id).Any())
                            dc.ServiceTaskTypeWorkflowRoles.Add(new ServiceTaskTypeWorkflowRole()
                            {
                                ServiceTaskTypeId = servicetasktypeid,
                                WorkflowRoleId = id
                            }
                                );
                    }
                }
                if (dc.GetChangeSet().Deletes.Count() > 0 || dc.GetChangeSet().Inserts.Count() > 0)
                    dc.SubmitChanges();
            }
            List(RequestHelper.QueryForm(Request, "serviceid"));
        }

        /// <summary>
        /// Returns a JSON object mapping user id strings to names; ids with no matching user are
        /// just absent.
        /// </summary>
        public void ReloadUser()
        {
            int[] ids = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "uids"));
            Dictionary<string, string> users = new Dictionary<string, string>();

            using (AlraNixDataContext dc = new AlraNixDataContext())
            {
                foreach (User u in dc.Users.Where(u => ids.Contains<int>(u.Id)))
                {
                    users.Add(u.Id.ToString(), u.Name);
                }
            }
            RenderJson(users);
        }

        /// <summary>
        /// Same as ReloadUser but for roles, read from the "rids" field.
        /// </summary>
        public void ReloadRole()
        {
            int[] ids = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "rids"));
            Dictionary<string, string> roles = new Dictionary<string, string>();
            using (AlraNixDataContext dc = new AlraNixDataContext())
            {
                foreach (Role r in dc.Roles.Where(r => ids.Contains<int>(r.Id)))
                {
                    roles.Add(r.Id.ToString(), r.Name);
                }
            }
            RenderJson(roles);
        }

        /// <summary>
        /// Renders the editor for one rule. An unparsable id returns with no output. Id 0 marks a
        /// new rule: no rule is found, so the selected role lists below stay unset and the member
        /// groups come back empty unless rows with rule id 0 exist.
        /// </summary>
        public void EditableForm(string ruleid)
        {
            int id;
            LoadEscalationType();

            if (!int.TryParse(ruleid, out id))
                return;


            if (id == 0)
            {
                ViewData["newescalationrule"] = true;
            }
            else
            {
                ViewData["newescalationrule"] = false;
            }

            using (AlraNixDataContext dc = new AlraNixDataContext())
            {
                ServiceEscalationRule escalationrule = dc.ServiceEscalationRules.FirstOrDefault(ser => ser.Id == id);
                ViewData["escalationrule"] = escalationrule;
                List<ServiceEscalationRuleMemberGroup> membersgroups = GetEscalationRuleMembersGroups(dc, id);

                ViewData["membersgroups"] = membersgroups;
                ViewData["priorities"] = dc.Priorities.OrderBy(x => x.SortOrder).ToList();
                ViewData["functionalRolesDictionaryNames"] = ServiceEscalationRuleUser.GetEscalationFunctionalRoles();
                // Chosen user and role ids are passed as strings for the form's hidden lists.
                ViewData["uids"] = dc.ServiceEscalationRuleUsers.Where(seru => seru.EscalationRuleId == id && seru.UserId != null).Select(seru => seru.UserId.ToString()).ToArray();
                ViewData["rids"] = dc.ServiceEscalationRuleUsers.Where(seru => seru.EscalationRuleId == id && seru.RoleId != null).Select(seru => seru.RoleId.ToString()).ToArray();
                ViewData["emailtemplate"] = GetNameValueCollection(dc.NotificationTemplates.Where(nt => nt.TypeId == (int)NotificationType.Email).ToArray());
                ViewData["smstemplate"] = GetNameValueCollection(dc.NotificationTemplates.Where(nt => nt.TypeId == (int)NotificationType.Sms).ToArray());

                // Existing rules also pass their chosen roles-on-task and functional roles so the
                // editor can mark them as selected.
                if (escalationrule != null)
                {
                    ViewData["SelectedRolesOnTask"] = escalationrule.ServiceEscalationRuleUsers.Where(ser => ser.RoleOnTaskId.HasValue).Select(ser => ser.RoleOnTaskId.Value).ToList();
                    ViewData["SelectedFunctionalRolesOnTask"] = escalationrule.ServiceEscalationRuleUsers.Where(ser => ser.FunctionalRoleId.HasValue).Select(ser => ser.FunctionalRoleId.Value).ToList();
                }
                ViewData["typeonefields"] = typeOnefields;
                ViewData["onlynotify"] = onlyNotify;
                ViewData["escalationtypes"] = GetNameValueCollection(escalationTypes);

                TemplatePath = "~/views/service/serviceescalationeditableform.haml";
                LayoutPath = "none";

                RenderView();
            }
        }

        /// <summary>
        /// Converts templates into an id-string to name collection for drop-downs.
        /// </summary>
        private NameValueCollection GetNameValueCollection(NotificationTemplate[] nt)
        {
            NameValueCollection nvc = new NameValueCollection();

            foreach (var n in nt)
            {
                nvc.Add(n.Id.ToString(), n.Name);
            }
            return nvc;
        }

        /// <summary>
        /// Converts the escalation type dictionary into the same key/value form the templates use.
        /// </summary>
        private NameValueCollection GetNameValueCollection(Dictionary<int, string> dic)
        {
            NameValueCollection nvc = new NameValueCollection();

            foreach (var n in dic)
            {
                nvc.Add(n.Key.ToString(), n.Value);
            }
            return nvc;
        }

        /// <summary>
        /// Creates the rule (escalationruleid 0) or updates it, then saves its timing, templates
        /// and recipients, and renders the list. A missing or tag-only name, or an id, service or
        /// event that does not parse, ends the request with no output.
        /// </summary>
        public void SaveEscalationRuleName()
        {
            int id;
            string name = FormatHelper.RemoveTags(RequestHelper.QueryForm(Request, "escalationrulename"));

            if (!int.TryParse(RequestHelper.QueryForm(Request, "escalationruleid"), out id)
                || string.IsNullOrEmpty(name))
            {
                return;
            }

            int serviceid;
            if (!int.TryParse(RequestHelper.QueryForm(Request, "serviceid"), out serviceid))
                return;

            int eventid;
            if (!int.TryParse(RequestHelper.QueryForm(Request, "escalationruleeventid"), out eventid))
                return;

            int priorityid;
            // A missing or unparsable priority leaves 0, which is stored below as no priority.
            int.TryParse(RequestHelper.QueryForm(Request, "priorityid"), out priorityid);

            using (AlraNixDataContext dc = new AlraNixDataContext())
            {
                if (!Principal.IsInRole("editservices"))
                {
                    bool hasAccess = dc.ServiceOwners.Any(x => x.ServiceId == serviceid && x.UserId == Identity.Id);
                    if (!hasAccess)
                        throw new AlraNixWebException(403);
                }
                ServiceEscalationRule escalationRule;

                if (id == 0)
                {
                    escalationRule = new ServiceEscalationRule() { Name = name, ServiceId = serviceid, Created = DateTime.Now };
                    dc.ServiceEscalationRules.Add(escalationRule);
                }
                else
                {
                    // An existing rule is looked up within the posted service only. If it is not
                    // found, the action returns without saving or rendering.
                    escalationRule = dc.ServiceEscalationRules.FirstOrDefault(ser => ser.Id == id && ser.ServiceId == serviceid);
                    if (escalationRule == null)
                        return;
                    else
                    {
                        escalationRule.Name = name;
                        escalationRule.ServiceId = serviceid;
                    }
                }
                
                // Convert.ToBoolean gives false for a missing field, but throws FormatException
                // for text other than true or false.
                escalationRule.FromBegining = Convert.ToBoolean(RequestHelper.QueryForm(Request, "frombegining"));
                escalationRule.Enable = true;
                escalationRule.EventId = eventid;
                escalationRule.PriorityId = priorityid == 0 ? (int?)null : priorityid;
                // Missing or non-numeric type and action ids become 0.
                escalationRule.TypeId = GetNumber(RequestHelper.QueryForm(Request, "escalationtypeid")).GetValueOrDefault();
                escalationRule.ActionId = GetNumber(RequestHelper.QueryForm(Request, "escalationactionid")).GetValueOrDefault();

                if (onlyNotify.Contains(escalationRule.TypeId))
                    escalationRule.ActionId = 0;

                // Any non-empty value other than the exact text "false" turns drop-executor on.
                escalationRule.DropExecutor = !string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "escalationdropexecutor")) &&
                                              RequestHelper.QueryForm(Request, "escalationdropexecutor") != "false";

                // Notify-only types and action 2 never drop the executor, whatever the form sent.
                if (onlyNotify.Contains(escalationRule.TypeId) || escalationRule.ActionId == 2)
                    escalationRule.DropExecutor = false;

                // The overdue time is stored in minutes and is set only when at least one of the
                // three fields has text; a field that fails to parse counts as 0. Example: 1 day,
                // 2 hours, 30 minutes gives 1440 + 120 + 30 = 1590.
                if (!string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "escalationdays")) ||
                   !string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "escalationhours")) ||
                   !string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "escalationminutes")))
                {
                    int days, hours, minutes;
                    int.TryParse(RequestHelper.QueryForm(Request, "escalationdays"), out days);
                    int.TryParse(RequestHelper.QueryForm(Request, "escalationhours"), out hours);
                    int.TryParse(RequestHelper.QueryForm(Request, "escalationminutes"), out minutes);
                    escalationRule.OverdueOnTime = days * 24 * 60 + hours * 60 + minutes;
                }
                else
                    escalationRule.OverdueOnTime = null;

                // The relative overdue value is parsed as a float and is null when blank or
                // invalid; float.TryParse follows the current culture's decimal separator.
                escalationRule.OverdueInTime = GetFloatNumber(RequestHelper.QueryForm(Request, "escalationtime"));
                // Templates and recipients are only staged on the context here; they are written
                // by the single SubmitChanges below.
                SaveTemplateforEscalationRule(dc, escalationRule);
                SaveRecepientOfEscalationRule(dc, escalationRule);

                var changes = dc.GetChangeSet();
                // Writes only when the change set holds something, so one submit covers the rule,
                // its templates and its recipients together.
                if (changes.Updates.Count > 0 || changes.Inserts.Count > 0 || changes.Deletes.Count > 0)
                    dc.SubmitChanges();

                this.List(RequestHelper.QueryForm(Request, "serviceid"));
            }
        }

        /// <summary>
        /// Returns null for empty or non-integer text, letting callers choose their own default.
        /// </summary>
        private int? GetNumber(string str)
        {
            if (string.IsNullOrEmpty(str))
                return null;

            int result;

            if (!int.TryParse(str, out result))
                return null;

            return result;
        }

        /// <summary>
        /// Float counterpart of GetNumber with the same null rules.
        /// </summary>
        private float? GetFloatNumber(string str)
        {
            if (string.IsNullOrEmpty(str))
                return null;

            float result;

            if (!float.TryParse(str, out result))
                return null;

            return result;
        }

        /// <summary>
        /// Each template id is null when its field is missing or not an integer; the same out
        /// variable is reused for both.
        /// </summary>
        private void SaveTemplateforEscalationRule(AlraNixDataContext dc, ServiceEscalationRule rule)
        {
            int templateId;
            rule.MailTemplateId = int.TryParse(RequestHelper.QueryForm(Request, "emailtemplateid"), out templateId) ? (int?)templateId : null;
            rule.SMSTemplateId = int.TryParse(RequestHelper.QueryForm(Request, "smstemplateid"), out templateId) ? (int?)templateId : null;
        }

        /// <summary>
        /// Replaces the rule's recipients: rows stored under the rule's current id are removed,
        /// then new rows are built from the posted id lists and attached through the rule's
        /// collection, so they are linked to it when changes are submitted.
        /// </summary>
        private void SaveRecepientOfEscalationRule(AlraNixDataContext dc, ServiceEscalationRule rule)
        {
            dc.ServiceEscalationRuleUsers.RemoveRange(dc.ServiceEscalationRuleUsers.Where(u => u.EscalationRuleId == rule.Id));
            int[] uids = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "escalationuids"));
            int[] rids = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "escalationrids"));
            int[] trids = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "escalationtrids"));
            int[] frids = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "escalationfrids"));
            int[] userExecutors = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "escalationmemberuserexecutors"));
            int[] roleExecutors = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "escalationmemberroleexecutors"));


            // Users are executors only when their id also appears in the user executor list.
            foreach (int uid in uids)
            {
                var escalationRuleUser = new ServiceEscalationRuleUser();
                escalationRuleUser.UserId = uid;
                if (userExecutors.Contains(uid))
                    escalationRuleUser.IsExecutor = true;
                else
                    escalationRuleUser.IsExecutor = false;

                rule.ServiceEscalationRuleUsers.Add(escalationRuleUser);
            }

            // Functional roles are always added and are never executors.
            foreach (int frid in frids)
            {
                var escalationRuleFunctionalRole = new ServiceEscalationRuleUser();
                escalationRuleFunctionalRole.FunctionalRoleId = frid;
                escalationRuleFunctionalRole.IsExecutor = false;
                rule.ServiceEscalationRuleUsers.Add(escalationRuleFunctionalRole);
            }

            // When the action id is 1, only users and functional roles are kept; posted roles and
            // roles on task are dropped.
            if (rule.ActionId != 1)
            {
                foreach (int rid in rids)
                {
                    var escalationRuleRole = new ServiceEscalationRuleUser();
                    escalationRuleRole.RoleId = rid;
                    // Roles are executors only when their id also appears in the role executor
                    // list.
                    if (roleExecutors.Contains(rid))
                        escalationRuleRole.IsExecutor = true;
                    else
                        escalationRuleRole.IsExecutor = false;

                    rule.ServiceEscalationRuleUsers.Add(escalationRuleRole);
                }

                // Roles on task are never executors.
                foreach (int trid in trids)
                {
                    var escalationRuleRole = new ServiceEscalationRuleUser();
                    escalationRuleRole.RoleOnTaskId = trid;
                    escalationRuleRole.IsExecutor = false;
                    rule.ServiceEscalationRuleUsers.Add(escalationRuleRole);
                }
            }
        }
    }
}

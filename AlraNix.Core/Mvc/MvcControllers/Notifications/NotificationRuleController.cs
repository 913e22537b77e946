/*
 * Serves and saves notification rule settings. GET Edit finds or builds a rule, either for the
 * signed-in user and service when opened from the task list, or by id otherwise. EntityLoaded then
 * fills unsaved rules from a parent rule and puts statuses, templates and the Whatsapp flag into
 * ViewData. POST Edit finds or creates the rule, copies the event flags and syncs its templates,
 * and Delete removes a rule. All actions share one data context, and each saves with a single
 * SubmitChanges.
 */
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Security;
using AlraNix.Mvc.Infrastructure.Attributes;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
using System.Linq;

namespace AlraNix.Mvc.MvcControllers.Notifications;

[PermissionAuthorize]
[AllowedRole("editsettings", "editservices", "editnotifications")]
public class NotificationRuleController : Controller
{
    /// <summary>
    /// One context per controller instance, so entities read in an action are tracked and written
    /// by that action's SubmitChanges.
    /// </summary>
    private readonly AlraNixDataContext _dc = new();

    [HttpGet]
    public ActionResult Edit(int? id, int? workflowId, int? roleId, int? serviceId, int? userId, bool? fromTaskList)
    {
        NotificationRule model;
        if (fromTaskList == true)
        {
            // On the task-list path any incoming userId is replaced by the signed-in identity.
            userId = ((IAlraNixIdentity)User.Identity).Id;
            // First throws if the user row is missing; an Executor role type gives role id 2, any
            // other gives 1.
            var submitter = _dc.Users.First(u => u.Id == userId).Role.TypeId == (int)Domain.Enums.RoleType.Executor ? 2 : 1;

            // The rule is keyed by user and service here, and id is ignored.
            var rule = _dc.NotificationRules.FirstOrDefault(e => e.UserId == userId && e.ServiceId == serviceId);
            if (rule == null)
            {
                rule = new NotificationRule();
                rule.RoleId = submitter;
                rule.ServiceId = serviceId;
                rule.UserId = userId;
            }

            model = rule;
        }
        else
        {
            var rule = _dc.NotificationRules.FirstOrDefault(e => e.Id == id);
            if (rule == null)
            {
                rule = new NotificationRule();
                // A missing roleId becomes 0.
                rule.RoleId = roleId.GetValueOrDefault();
                rule.WorkflowId = workflowId;
                rule.ServiceId = serviceId;
                rule.UserId = userId;
            }

            model = rule;
        }

        // The flag chooses how a parent rule is looked up for a rule not yet saved.
        EntityLoaded(model, fromTaskList.GetValueOrDefault());

        return View(model);
    }

    [HttpPost]
    public JsonResult Edit([FromBody] NotificationRule submitModel)
    {
        // A submitted Id that matches no row leads to a fresh rule built from the submitted keys.
        var rule = _dc.NotificationRules.FirstOrDefault(e => e.Id == submitModel.Id);
        if (rule == null)
        {
            rule = new NotificationRule();
            rule.NotificationRepetitions = new HashSet<NotificationRepetition>();
            rule.RoleId = submitModel.RoleId;
            rule.WorkflowId = submitModel.WorkflowId;
            rule.ServiceId = submitModel.ServiceId;
            rule.UserId = submitModel.UserId;
        }

        var model = rule;

        // Only a new rule needs adding; a loaded one is already tracked.
        if (model.Id == 0)
            _dc.NotificationRules.Add(model);
        // StatusChanged is only ever set to true here, never cleared.
        if (submitModel.NotificationRuleTemplates.Any(e => e.NotificationStatusId != null))
            model.StatusChanged = true;

        model.TaskChanged = submitModel.TaskChanged;
        model.TaskEvaluated = submitModel.TaskEvaluated;
        model.TaskCoordinated = submitModel.TaskCoordinated;
        model.DeadlineReached = submitModel.DeadlineReached;
        model.ReactionReached = submitModel.ReactionReached;
        model.NewComments = submitModel.NewComments;
        model.ParticipantsChanged = submitModel.ParticipantsChanged;
        model.AssignToTask = submitModel.AssignToTask;
        model.CoordinatorsChanged = submitModel.CoordinatorsChanged;
        model.ExecutorsChanged = submitModel.ExecutorsChanged;
        model.ExecutorGroupChanged = submitModel.ExecutorGroupChanged;

        // Templates the form no longer sends are removed; the ones it sends again are found below and updated.
        _dc.NotificationRuleTemplates.RemoveRange(model.NotificationRuleTemplates.Where(t => !submitModel.NotificationRuleTemplates.Any(s => s.Event == t.Event && s.NotificationStatusId == t.NotificationStatusId)).ToList());
        foreach (var notificationRuleTemplate in submitModel.NotificationRuleTemplates)
        {
            // Each sent template is matched on rule, event and status, the same pair used by the
            // removal above.
            var ruleTemplate = _dc.NotificationRuleTemplates.FirstOrDefault(e =>
                e.RuleId == notificationRuleTemplate.RuleId && e.Event == notificationRuleTemplate.Event &&
                e.NotificationStatusId == notificationRuleTemplate.NotificationStatusId);
            if (ruleTemplate == null)
            {
                ruleTemplate = new NotificationRuleTemplate();
                ruleTemplate.Event = notificationRuleTemplate.Event;
                ruleTemplate.NotificationStatusId = notificationRuleTemplate.NotificationStatusId;
                ruleTemplate.RuleId = submitModel.Id;
            }

            var template = ruleTemplate;

            // Only new templates are attached to the rule; matched ones are tracked and just get
            // their ids updated.
            if (template.Id == 0)
                model.NotificationRuleTemplates.Add(template);
            template.TemplateId = notificationRuleTemplate.TemplateId;
            template.PushTemplateId = notificationRuleTemplate.PushTemplateId;
            template.SMSTemplateId = notificationRuleTemplate.SMSTemplateId;
            template.TelegramTemplateId = notificationRuleTemplate.TelegramTemplateId;
            template.WhatsappTemplateId = notificationRuleTemplate.WhatsappTemplateId;
        }

        // The rule, removed templates and new or changed templates are all committed together.
        _dc.SubmitChanges();

        return Json(new JsonResult(null));
    }

    public JsonResult Delete(int id)
    {
        // First throws when no rule has this id.
        _dc.NotificationRules.Remove(_dc.NotificationRules.First(e => e.Id == id));
        _dc.SubmitChanges();
        return Json(new JsonResult(null));
    }

    /// <summary>
    /// Runs before the edit view is rendered. For an unsaved rule it resolves the workflow, falling
    /// back to the service's workflow, and applies parent-rule values. It then gives the view the
    /// rule's own workflow id, a status list, ordered templates and a Whatsapp flag.
    /// </summary>
    private void EntityLoaded(NotificationRule rule, bool fromTaskList)
    {
        if (rule == null)
            return;

        var workflowId = rule.WorkflowId.GetValueOrDefault();

        // A null ServiceId is looked up as 0.
        var service = _dc.Services.SingleOrDefault(s => s.Id == rule.ServiceId.GetValueOrDefault());

        if (rule.Id == 0)
        {
            var workflow = _dc.Workflows.SingleOrDefault(s => s.Id == workflowId);

            if (workflow == null && service != null)
            {
                workflow = service.GetWorkflow(_dc);
            }

            if (fromTaskList)
                rule.GetParentRuleFromTaskList(_dc, service, workflow);
            else
                rule.SetParentRule(_dc, service, workflow);
        }

        if (service != null)
        {
            // When a service is set, the rule's workflow id is cleared and statuses come from the
            // service's workflow; the original id is kept for the view.
            ViewData["currentworkflowid"] = workflowId;
            rule.WorkflowId = null;
            workflowId = service.GetWorkflow(_dc).Id;
        }

        // For role ids 3 and 4 the view is told when the service has no executor groups.
        if (rule.RoleId == 4 || rule.RoleId == 3)
        {
            if (service != null)
                if (!service.ServiceExecutorGroups.Any())
                    ViewData["NoExecutorGroups"] = true;
        }

        List<Status> workflowStatus;
        // When the setting is not service-only, statuses from every workflow of the service are
        // merged, repeats dropped, then sorted.
        if (service != null && !Service.IsServiceSettingOnly(_dc.Settings.SingleOrDefault(m => m.Key == "WorkflowDefinitionRule")))
        {
            var workflows = service.GetListWorkflow(_dc);
            workflowStatus = _dc.WorkflowStatus.Where(ws => workflows.Select(m => m.Id).Contains(ws.WorkflowId)).Select(ws => ws.Status)
                .ToList().Distinct().ToList().OrderBy(s => s.SortOrder).ToList();
        }
        else
        {
            workflowStatus = _dc.WorkflowStatus.Where(ws => ws.WorkflowId == workflowId).Select(ws => ws.Status)
                .OrderBy(s => s.SortOrder).ToList();
        }

        ViewData["workflowstatuses"] = workflowStatus;

        ViewData["templates"] = _dc.NotificationTemplates.OrderBy(nt=>nt.SortOrder).ToList();
        // The key is matched without regard to case; a missing setting yields false.
        ViewData["showWhatsapp"] = _dc.SystemFields.SingleOrDefault(m => m.Key.ToLower() == "whatsappapi")?.Value.ToBool() ?? false;
    }
}

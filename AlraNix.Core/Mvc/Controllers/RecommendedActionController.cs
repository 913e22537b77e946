/*
 * Manages a workflow's recommended actions, one set per workflow status, through the
 * TableController base, which calls the overrides here. The protected WorkflowId field is the
 * shared state: List and Create parse it from the request before handing over to the base, and
 * CustomFilter, and EntityLoaded for new records, read it afterwards, so it must be set before
 * those base calls. Saving goes through BeforeSubmit, which rejects a role already recommended on
 * the same status and stores the submitted role list. Delete and RedirectAfterSave render a view
 * instead of redirecting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.Models.Base;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.Controller;

namespace AlraNix.Mvc.Controllers;

[AllowedRole("editworkflows")]
public class RecommendedActionController : TableController<AlraNixDataContext, WorkflowStatusRecommendedAction>
{
    /// <summary>
    /// Holds the parsed workflow id; a failed int.TryParse leaves it at 0, so CustomFilter then
    /// matches only statuses whose workflow id is 0.
    /// </summary>
    protected int WorkflowId;

    protected override void BeforeSubmit(AlraNixDataContext dc, WorkflowStatusRecommendedAction raction)
    {
        // Each submitted role id is checked against the TaskRoleTypes lists of the status's other
        // recommended actions; the Id comparison skips the record being edited. Example:
        // submitting "3,5" while a sibling action holds "5,7" matches 5 and throws.
        if (RequestHelper.QueryForm(Request, "taskroletypesids").Split(',')
            .Any(r => dc.WorkflowStatus.Single(s => s.Id == raction.WorkflowStatusId).WorkflowStatusRecommendedActions
                .Any(ra => ra.Id != raction.Id && dc.SDF_SplitString(ra.TaskRoleTypes, ',').Select(s => s.part).ToList()
                    .Contains(r.ToString(CultureInfo.InvariantCulture)))))
            throw new Exception(ResourceHelper.GeneralResource("RecommendedAction.RoleHasRecommendation"));

        // Stored as the raw comma-separated form value, the same format the duplicate check above
        // splits.
        raction.TaskRoleTypes = RequestHelper.QueryForm(Request, "taskroletypesids");
        raction.RecommendedActionXml = LINQHelper.SetCurrentLanguageText(raction.RecommendedAction, raction.RecommendedActionXml);
    }

    public override void List()
    {
        List(RequestHelper.QueryForm(Request, "tb_workflowid"));
    }

    // The list's own links (Search, sort headers, Columns and Filter's Apply) carry the workflow
    // in the path, list/{workflow}; the service page's link carries it as tb_workflowid.
    public void List(string id)
    {
        LayoutPath = "none";
        TemplatePath = "~/views/workflow/recommendedactions.haml";

        // Without a valid workflow id the list renders nothing.
        if (string.IsNullOrEmpty(id) || !int.TryParse(id, out WorkflowId))
            return;

        using (var dc = new AlraNixDataContext())
        {
            var workflow = dc.Workflows.SingleOrDefault(w => w.Id == WorkflowId);
            if (workflow == null)
                return;
            ViewData["recommendedactions"] = dc.WorkflowStatusRecommendedActions
                .Where(a => a.WorkflowStatus.WorkflowId == workflow.Id).ToList();
        }
        ViewData["WorkflowId"] = WorkflowId;

        // Runs only after WorkflowId is set, so the base listing's CustomFilter limits rows to
        // this workflow.
        base.List();
    }

    protected override IQueryable ConvertQueryToResult(AlraNixDataContext dc,
        IQueryable<WorkflowStatusRecommendedAction> query)
    {
        return query.Select(q => new
        {
            q.Id,
            q.WorkflowStatusId,
            StatusName = q.WorkflowStatus.Status.Name,
            q.TaskRoleTypes,
            q.RecommendedAction,
            q.SortOrder,
        });
    }

    protected override void EntityLoaded(AlraNixDataContext dc, WorkflowStatusRecommendedAction entity)
    {
        LayoutPath = "~/views/layouts/popup.haml";

        RegisterScript("jquery.multipleselect.js");

        // An existing record takes its statuses from its own workflow; a new one relies on
        // WorkflowId from Create.
        if (entity.Id > 0)
        {
            ViewData["workflowstatuses"] = entity.WorkflowStatus.Workflow.WorkflowStatuses
                .OrderBy(wfs => wfs.Status.SortOrder).ToList();
        }
        else
        {
            ViewData["workflowstatuses"] = dc.WorkflowStatus.Where(wfs => wfs.WorkflowId == WorkflowId)
                .OrderBy(wfs => wfs.Status.SortOrder).ToList();
        }
    }

    protected override void CustomInit(AlraNixDataContext dc)
    {
        // The Columns and Filter pages end on the workflow's list (their links carry workflowid).
        ViewData["listurl"] = "recommendedaction.ivp/list/" + RequestHelper.QueryForm(Request, "workflowid");
    }

    protected override IQueryable<WorkflowStatusRecommendedAction> CustomFilter(AlraNixDataContext dc,
        IQueryable<WorkflowStatusRecommendedAction> query)
    {
        // Uses WorkflowId as set by List or Create earlier in the same request.
        return query.Where(q => q.WorkflowStatus.WorkflowId == WorkflowId);
    }

    public override void Delete()
    {
        var ids = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(Request, "id"));
        if (ids.Length != 0)
        {
            using (var dc = new AlraNixDataContext())
            {
                dc.WorkflowStatusRecommendedActions.RemoveRange(dc.WorkflowStatusRecommendedActions.Where(c=> ids.Contains(c.Id)));
                // SubmitChanges runs only when the removal matched at least one row.
                if (dc.GetChangeSet().Deletes.Any())
                    dc.SubmitChanges();
            }
        }

        // Re-renders the workflow's list after deleting instead of redirecting.
        List(RequestHelper.QueryForm(Request, "workflowid"));
    }

    public override void Create()
    {
        // Without a parsable workflowid nothing is created; setting WorkflowId here lets
        // EntityLoaded list this workflow's statuses for the new record.
        if (string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "workflowid")) ||
            !int.TryParse(RequestHelper.QueryForm(Request, "workflowid"), out WorkflowId))
            return;
        base.Create();
    }

    public override void RedirectAfterSave(int entityId)
    {
        // Renders the current view after a save instead of redirecting; entityId is not used.
        RenderView();
    }
}

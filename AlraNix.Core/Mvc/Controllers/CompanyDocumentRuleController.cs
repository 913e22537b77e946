/*
 * Manages a company's document rules: a list whose cells link to each rule, an edit form,
 * submitting the posted form, bulk delete, and a partial view for one more detail row. The
 * CompanyId field is set from the route id, the query or the rule's document. CustomFilter and
 * CustomInit read it, and 0 means no company. RowAdded fills the Document, Services, TaskTypes,
 * Count and Period cells through GetLinksToEntity. BeforeSubmit rebuilds a view model from the
 * posted keys, applies services and per-task-type limits to the entity, and runs the uniqueness
 * and count checks before the base submit.
 */
using AlraNix.Common.Helpers;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.Controller;

namespace AlraNix.Mvc.Controllers;

public class CompanyDocumentRuleController : TableController<AlraNixDataContext, CompanyDocumentRule>
{
    /// <summary>
    /// 0 means no company: CustomFilter then returns all rules, and CustomInit stops after setting
    /// the read-only flag.
    /// </summary>
    protected int CompanyId = 0;
    /// <summary>
    /// Prefix for resource keys, for example "CompanyDocumentRule.All".
    /// </summary>
    protected string EntityKey = "CompanyDocumentRule";

    public void List(string id)
    {
        LayoutPath = "none";
        TemplatePath = "~/views/companydocumentrule/list.haml";

        if (!String.IsNullOrEmpty(id))
        {
            // A non-numeric id sets CompanyId to 0, because TryParse writes 0 on failure.
            int.TryParse(id, out CompanyId);
        }
        ViewData["CompanyId"] = CompanyId;

        RegisterScript(new[] { "list.js" });

        // Any non-empty "popup" value turns on the popup mode.
        if (!string.IsNullOrEmpty(Request.QueryForm("popup")))
        {
            ViewData["popup"] = true;
        }

        base.List();
    }

    public override void Excel()
    {
        // The export takes the company from the "companyId" query value. When it is missing the
        // value is 0, so all rules are exported.
        int.TryParse(Request.QueryForm("companyId"), out CompanyId);
        base.Excel();
    }

    protected override void RowAdded(AlraNixDataContext dc, object rawEntity, ref DataRow dr)
    {
        CompanyDocumentRule entity = (CompanyDocumentRule)rawEntity;
        // GetPeriods builds the localized period labels again for every row.
        SetRelations(dc, entity, dr, GetPeriods());
    }

    private void SetRelations(AlraNixDataContext dc, CompanyDocumentRule entity, DataRow dr, Dictionary<int, string> periods)
    {
        DataTable dt = dr.Table;
        // Only the relation columns that exist in the row's table are filled. The others are
        // skipped.
        string[] relations = new string[] { "Document", "Services", "TaskTypes", "Count", "Period" };
        // {0} is the rule id and {1} is the cell text, so every cell opens the rule's view page.
        string link = "<a class='openlink' href='companydocumentrule.ivp/view/{0}'>{1}</a>";
        foreach (var relation in relations.Where(relation => dt.Columns.Contains(relation)))
        {
            dr[relation] = GetLinksToEntity(dc, entity, relation, link, periods);
        }
    }

    private object GetLinksToEntity(AlraNixDataContext dc, CompanyDocumentRule entity, string relation, string link, Dictionary<int, string> periods)
    {
        string allString = ResourceHelper.GeneralResource($"{EntityKey}.All");
        string allTypesString = ResourceHelper.GeneralResource($"{EntityKey}.AllTypes");
        string isNoneTaskType = ResourceHelper.GeneralResource($"{EntityKey}.TaskTypeNone");
        string unlimitedString = ResourceHelper.GeneralResource($"{EntityKey}.Unlimited");
        string result = "";
        switch (relation)
        {
            // Names are HTML-encoded because the text is placed inside anchor markup.
            case "Document": result = $"{WebUtility.HtmlEncode(entity.CompanyDocument.NameFromUser)}"; break;
            case "Services":
                // Aggregate starts from an empty string and puts ", " before each name, so
                // services A and B give ", A, B". Substring(2) then removes the leading separator
                // to leave "A, B". With no services the cell shows the "All" text.
                result = entity.CompanyDocumentRuleServices.Select(m => WebUtility.HtmlEncode(m.Service.Name))
                    .Aggregate(result, (current, name) => current + ", " + name);
                result = string.IsNullOrEmpty(result) ? allString : result.Substring(2, result.Length - 2);
                break;
            case "TaskTypes":
                // Each task type entry goes on its own line. It shows the type name, or the
                // TaskTypeNone text when IsNoneTaskType is set, or the AllTypes text when the
                // entry has neither.
                result = entity.CompanyDocumentRuleTaskTypes.Select(m => m.TaskType != null ? WebUtility.HtmlEncode(m.TaskType.Name)
                                                                         : (m.IsNoneTaskType ? isNoneTaskType : allTypesString)).
                    Aggregate(result, (current, name) => current + name + "<br/>");
                if (string.IsNullOrEmpty(result))
                {
                    result = allString;
                }
                break;
            case "Count":
                // Writes one line per task type in the same order as the TaskTypes and Period
                // cells, so the lines match up. A limited entry shows "used / limit": 3 counted
                // tasks with a Count of 5 gives "3 / 5". An entry without a Count shows the
                // unlimited text.
                foreach (CompanyDocumentRuleTaskType ttype in entity.CompanyDocumentRuleTaskTypes)
                {
                    if (ttype.Count.HasValue)
                    {
                        IEnumerable<int> serviceId = entity.GetCurrentServiceAndRelationsIds(dc);
                        // Passes 0 as the task type for an entry that has neither a type nor the
                        // none flag. Otherwise it passes TaskTypeId, which is null for the
                        // none-type entry.
                        int tasksCount = CompanyDocumentRule.GetTasksCount(dc, serviceId,
                            (!ttype.TaskTypeId.HasValue && !ttype.IsNoneTaskType) ? 0 : ttype.TaskTypeId,
                            ttype.PeriodTypeId,
                            entity.CompanyDocument.CompanyId
                        );
                        result += tasksCount.ToString();
                        result += " / ";
                        result += ttype.Count.ToString();
                        result += "<br/>";
                    }
                    else
                    {
                        result += unlimitedString + "<br/>";
                    }
                }


                break;
            case "Period":
                // Only limited entries get a period label. Unlimited entries get an empty line,
                // which keeps the alignment. When the period id is not a key, FirstOrDefault
                // returns the default pair, whose Value is null.
                result = entity.CompanyDocumentRuleTaskTypes.Select(m => m.Count.HasValue ? periods.FirstOrDefault(v => v.Key == m.PeriodTypeId).Value : "").
                    Aggregate(result, (current, name) => current + name + "<br/>");
                break;

            default: break;
        }

        // Even an empty result is wrapped in the link.
        result = string.Format(link, entity.Id, result);
        return result;
    }

    protected override void CustomInit(AlraNixDataContext dc)
    {
        // The Columns and Filter pages end on the company's list (their links carry companyId).
        ViewData["listurl"] = "companydocumentrule.ivp/list/" + Request.QueryForm("companyId");
        // First throws if the current user's id is not found. The form is read-only when the role
        // lacks "editusers".
        Role role = dc.Users.First(u => u.Id == Identity.Id).Role;
        ViewData["Readonlyform"] = !role.HasPermissionCache("editusers");

        Company company = dc.Companies.FirstOrDefault(c => c.Id == CompanyId);
        // With no matching company, the block flag, the inactive rule ids and the active document
        // ids are not set.
        if (company == null)
            return;

        // The flag is set in ViewData only when it is true. Otherwise the key is absent.
        if (company.IsBlockTaskCreate.HasValue)
        {
            if (company.IsBlockTaskCreate.Value)
            {
                ViewData["IsCurrentBlockTaskCreate"] = company.IsBlockTaskCreate;
            }
        }

        IEnumerable<int> notActiveRuleIds = company.GetNotActiveRuleIds();
        // The ids are joined with commas, for example "3,7".
        ViewData["NotActiveRuleIds"] = string.Join(",", notActiveRuleIds);

        IEnumerable<CompanyDocument> activeCompanyDocuments = company.GetActiveCompanyDocuments();
        // The key is left unset when the company has no active documents.
        if (activeCompanyDocuments.Any())
        {
            ViewData["ActiveDocumentsIds"] = string.Join(",", activeCompanyDocuments.Select(cd => cd.Id));
        }
    }

    protected override IQueryable<CompanyDocumentRule> CustomFilter(AlraNixDataContext dc, IQueryable<CompanyDocumentRule> query)
    {
        if (CompanyId == 0)
            return query;
        // Rules with no document are also excluded.
        return query.Where(x => x.CompanyDocument != null && x.CompanyDocument.CompanyId == CompanyId);
    }

    protected override IQueryable<CompanyDocumentRule> Search(IQueryable<CompanyDocumentRule> query, Microsoft.EntityFrameworkCore.DbContext dc)
    {
        // A rule holds no text of its own, so the search matches its document's name.
        if (string.IsNullOrEmpty(State["tb_search"]))
            return query;
        // The term is lowercased and trimmed, then matched against the lowercased document name.
        string search = State["tb_search"].ToLower().Trim();
        return query.Where(x => x.CompanyDocument.NameFromUser.ToLower().Contains(search));
    }

    protected override void EntityLoaded(AlraNixDataContext dc, CompanyDocumentRule entity)
    {
        LayoutPath = "none";
        TemplatePath = "~/views/companydocumentrule/_form.haml";

        // A new rule starts with one empty task-type entry, so the form shows one detail row.
        if (entity.Id == 0)
        {
            entity.CompanyDocumentRuleTaskTypes.Add(new CompanyDocumentRuleTaskType());
        }

        // A "companyId" in the query takes precedence over the document's company. Convert.ToInt32
        // throws when the value is not numeric.
        if (!string.IsNullOrEmpty(Request.QueryForm("companyId")))
            CompanyId = Convert.ToInt32(Request.QueryForm("companyId"));
        else if (entity.CompanyDocument != null)
            CompanyId = entity.CompanyDocument.CompanyId;

        var entityViewModel = new CompanyDocumentRuleViewModel(dc, entity, CompanyId, GetPeriods());
        ViewData["entityViewModel"] = entityViewModel;

        Role role = dc.Users.First(u => u.Id == Identity.Id).Role;
        ViewData["Readonlyform"] = !role.HasPermissionCache("editusers");

        base.EntityLoaded(dc, entity);
    }

    protected override void BeforeSubmit(AlraNixDataContext dc, CompanyDocumentRule entity)
    {
        // A rule must have a document. This throws a localized message before anything from the
        // request is read.
        if (entity.CompanyDocumentId == 0)
        {
            throw new Exception(ResourceHelper.GeneralResource(EntityKey + ".ValidationDocumentError"));
        }

        var vm = new CompanyDocumentRuleViewModel();
        // Fills the view model from the request, then parses ServiceIds and the all-types details
        // explicitly. Missing values become 0 or false through "?? default".
        Request.InitializeFromRequest(vm);
        vm.ServiceIds = Request.QueryForm("ServiceIds").GetIdsFromString();
        vm.AllTaskTypeDetails = new CompanyDocumentRuleDetails
        {
            Count = Request.QueryFormIgnoreCase("AllTaskTypeDetails.Count")?.ToInteger() ?? default,
            IsUnlimited = Request.QueryFormIgnoreCase("AllTaskTypeDetails.IsUnlimited")?.ToBoolean() ?? default,
            PeriodTypeId = Request.QueryFormIgnoreCase("AllTaskTypeDetails.PeriodTypeId")?.ToInteger() ?? default
        };

        entity.SetServices(vm.IsAllService, vm.ServiceIds);

        vm.Details = new List<CompanyDocumentRuleDetails>();
        // The bound is the number of keys that start with "details[", counting every field key.
        // For example, two rows with four fields give 8, so indices 0 to 7 are tried. Only indices
        // that have posted keys add a detail, and the closing bracket in the key keeps
        // "details[1]" from matching "details[10]".
        for (int i = 0; i < Request.AllKeys().Where(s => s.ToLower().StartsWith("details[")).Count(); i++)
        {
            string key = $"details[{i}]";
            if (Request.AllKeys().Where(s => s.ToLower().StartsWith(key)).Any())
            {
                vm.Details.Add(
                    new CompanyDocumentRuleDetails
                    {
                        Count = Request.QueryFormIgnoreCase($"{key}.Count")?.ToInteger() ?? default,
                        IsUnlimited = Request.QueryFormIgnoreCase($"{key}.IsUnlimited")?.ToBoolean() ?? default,
                        PeriodTypeId = Request.QueryFormIgnoreCase($"{key}.PeriodTypeId")?.ToInteger() ?? default,
                        TaskTypeId = Request.QueryFormIgnoreCase($"{key}.TaskTypeId")?.ToInteger() ?? default
                    });
            }
        }

        // The rules are applied before the checks, so the checks see the newly posted task types.
        entity.SetRules(vm.IsAllTaskType, vm.AllTaskTypeDetails, vm.Details);

        // The error message depends on whether all services were chosen.
        entity.CheckServiceUnique(dc, vm.IsAllService ? ResourceHelper.GeneralResource(EntityKey + ".ValidationAllServiceError") : ResourceHelper.GeneralResource(EntityKey + ".ValidationServiceError"));
        // Task-type uniqueness is checked only when specific task types are chosen.
        if (!vm.IsAllTaskType)
        {
            entity.CheckTaskTypeUnique(ResourceHelper.GeneralResource(EntityKey + ".ValidationTaskTypeError"));
        }
        // Only limited entries, those with a Count, go to the count check.
        entity.CheckCount(entity.CompanyDocumentRuleTaskTypes.Where(m => m.Count.HasValue), ResourceHelper.GeneralResource(EntityKey + ".ValidationCountError"));

        base.BeforeSubmit(dc, entity);
    }

    public override void Delete()
    {
        using (var dc = new AlraNixDataContext())
        {
            try
            {
                // "??" binds tighter than "?:". So the "ids" key is used when it is present;
                // otherwise "ids[]" is used, and failing that "id".
                string serealizedIds = Request.Form.Keys.Contains("ids") ? Request.QueryForm("ids") : Request.QueryForm("ids[]") ?? Request.QueryForm("id");
                if (!string.IsNullOrEmpty(serealizedIds))
                {
                    int[] ids = serealizedIds.GetIdsFromString();
                    dc.CompanyDocumentRules.RemoveRange(dc.CompanyDocumentRules.Where(m => ids.Contains(m.Id)));

                    // Changes are submitted only when something was marked for deletion.
                    if (dc.GetChangeSet().Deletes.Count > 0)
                    {
                        dc.SubmitChanges();
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is shown in ViewData, and the list is still rendered.
                ViewData.Exceptions.Add(ex);
            }
        }
        // The list is reloaded for the company given in the request.
        List(Request.QueryForm("companyId"));
    }

    public void AddDetails()
    {
        // Position defaults to 0, and the new row gets the next index, so position 2 gives 3.
        int position = string.IsNullOrEmpty(Request.QueryForm("position"))
                        ? 0
                        : Convert.ToInt32(Request.QueryForm("position"));

        ViewData["elementPosition"] = position + 1;

        using (var dc = new AlraNixDataContext())
        {
            ViewData["entityViewModel"] = new CompanyDocumentRuleViewModel(dc,
                GetPeriods());
        }

        ViewData["currentDetails"] = new CompanyDocumentRuleDetails();

        LayoutPath = "none";
        TemplatePath = "~/views/companydocumentrule/_adddetails.haml";
        RenderView();
    }

    private Dictionary<int, string> GetPeriods()
    {
        // Maps each period type's int value to its localized label, for example the key
        // "CompanyDocumentRule.MonthNumber". The form view model and the Period cells both use it.
        var ret = new Dictionary<int, string>
        {
            { (int)RulePeriodType.QuarterlyNumber, ResourceHelper.GeneralResource(EntityKey + "." + RulePeriodType.QuarterlyNumber.ToString()) },
            { (int)RulePeriodType.MonthNumber, ResourceHelper.GeneralResource(EntityKey + "." + RulePeriodType.MonthNumber.ToString()) },
            { (int)RulePeriodType.Whole, ResourceHelper.GeneralResource(EntityKey + "." + RulePeriodType.Whole.ToString()) }
        };
        return ret;
    }
}

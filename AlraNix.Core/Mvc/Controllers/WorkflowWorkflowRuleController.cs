/*
 * Shows workflow rules in an editable table, optionally narrowed to one workflow. List parses the
 * workflow id into _workflowId, sets the template and configurator paths, then hands off to the
 * base List; the overrides below are the base table controller's hooks. The static _currentSetting
 * is shared by every instance, is reloaded by CustomInit, and its comma-separated value decides
 * which columns stay visible and which relations each row gets.
 */
using System;
using System.Data;
using System.Linq;
using System.Linq.Dynamic.Core;
using AlraNix.Common.Table;
using AlraNix.Domain.Models;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.Controller;
using Microsoft.EntityFrameworkCore;

namespace AlraNix.Mvc.Controllers
{
    [AllowedRole("editworkflows")]
    public class WorkflowWorkflowRuleController : TableController<AlraNixDataContext, WorkflowRule>
    {
        private int _workflowId;
        private static Settings _currentSetting = new Settings();

        public void List(string id)
        {
            // A non-numeric id renders nothing; an id of 0 passes but applies no workflow filter
            // in CustomFilter.
            if (!Int32.TryParse(id, out _workflowId))
                return;

            LayoutPath = "none";
            TemplatePath = "~/views/workflow/_workflowrulelist.haml";
            ConfiguratorPath = "~/xml/workflowrule.xml";

            List();
        }

        protected override IQueryable<WorkflowRule> CustomFilter(AlraNixDataContext dc, IQueryable<WorkflowRule> query)
        {
            if (_workflowId != 0)
                query = query.Where(wr => wr.WorkflowId == _workflowId);

            return query;
        }

        protected override void CustomInit(AlraNixDataContext dc)
        {
            // Null when the setting row is missing, which is why later uses check for null.
            _currentSetting = dc.Settings.SingleOrDefault(m => m.Key == "WorkflowDefinitionRule");

            // Joins the ids of default rules with a trailing pipe each, so ids 3 and 7 give
            // "3|7|".
            ViewData["IdsDefault"] = dc.WorkflowRules.Where(temp => temp.IsDefault).Select(t => t.Id).AsEnumerable().Aggregate("", (current, etId) => current + (etId + "|"));

            RegisterStylesheet("workflowrule/workflowrule.css");

            base.CustomInit(dc);
        }

        protected override void ColumnsInitialized()
        {
            if (_currentSetting != null && _currentSetting.Value != null)
            {
                // Case-insensitive substring match, so "type" in the setting keeps a "tasktype"
                // column; columns without a CssClass are never hidden.
                foreach (Column column in Columns.Where(column => column.CssClass != null && !_currentSetting.Value.ToLower().Contains(column.CssClass.ToLower())))
                {
                    column.Visible = false;
                }
            }
            base.ColumnsInitialized();
        }

        protected override IQueryable<WorkflowRule> Order(AlraNixDataContext dc, IQueryable<WorkflowRule> query)
        {
            // An explicit sort from the table state wins over the default ordering.
            if (!string.IsNullOrEmpty(State["tb_orderby"]))
                return base.Order(dc, query);
            else
                return GetSortQuery(query);
        }

        protected override void RowAdded(AlraNixDataContext dc, object rawEntity, ref DataRow dr)
        {
            var entity = (WorkflowRule)rawEntity;
            entity.SetRelations(dc, dr, new[] { "WorkflowName" }, false);
            // Without a setting, a one-element array holding null is passed.
            entity.SetRelations(dc, dr, _currentSetting != null && _currentSetting.Value != null ? _currentSetting.Value.Split(',') : new string[1], true);
        }

        private static IQueryable<WorkflowRule> GetSortQuery(IQueryable<WorkflowRule> query)
        {
            // Highest weight first, with ties going to rules with more linked services, then task
            // types, asset types and categories.
            return query.OrderByDescending(m => m.Weight)
                .ThenByDescending(m => m.WorkflowRuleServices.Count)
                .ThenByDescending(m => m.WorkflowRuleTaskTypes.Count)
                .ThenByDescending(m => m.WorkflowRuleAssetTypes.Count)
                .ThenByDescending(m => m.WorkflowRuleCategories.Count).AsQueryable();
        }
    }
}

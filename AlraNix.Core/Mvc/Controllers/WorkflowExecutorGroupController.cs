/*
 * Serves the executor-group table as a popup picker. List and ConcurrenceList register the same
 * scripts, then choose layout, template and configurator paths depending on whether the "nolayout"
 * request value is empty, before calling base.List. Filtering offers Id and Name conditions.
 * Search narrows rows by a case-insensitive substring taken from the "tb_search" state. FormatRow
 * adds clickable cells that call addGroups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using AlraNix.Common.Filter;
using System.Collections.Specialized;
using AlraNix.Domain.Models;
using System.Linq.Expressions;
using AlraNix.Common.Helpers;
using System.Data;
using AlraNix.Web.Infrastructure.Controller;
using AlraNix.Mvc.ViewHelpers;



namespace AlraNix.Mvc.Controllers
{
    /// <summary>
    /// Контроллер объектов таблицы групп исполнителей
    /// </summary>
    public class WorkflowExecutorGroupController : TableController<AlraNixDataContext, ExecutorGroup>
    {
        /// <summary>
        /// Список объектов контроллера
        /// </summary>
        public override void List()
        {
            this.RegisterScript(new[] { "workflow/selectroles.js", "jquery.color.js" });

            // An absent or empty "nolayout" value gives the full popup page with a white
            // background. Otherwise only the shared table template is set, and the layout and
            // configurator paths keep their current values.
            if (string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "nolayout")))
            {
                LayoutPath = "~/views/layouts/popup.haml";
                TemplatePath = "~/views/workflow/workflowexecutorgroups.haml";
                ConfiguratorPath = "~/xml/workflowexecutorgroups.xml";
                this.ViewData["whitebg"] = true;
            }
            else
            {
                TemplatePath = "~/views/_table/table.haml";
            }

            base.List();
        }

        /// <summary>
        /// Works like List but uses a different template; the scripts, layout and configurator are
        /// the same.
        /// </summary>
        public void ConcurrenceList()
        {
            this.RegisterScript(new[] { "workflow/selectroles.js", "jquery.color.js" });

            if (string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "nolayout")))
            {
                LayoutPath = "~/views/layouts/popup.haml";
                TemplatePath = "~/views/workflow/workflowexecutorgroups_concurrence.haml";
                ConfiguratorPath = "~/xml/workflowexecutorgroups.xml";
                this.ViewData["whitebg"] = true;
            }
            else
            {
                TemplatePath = "~/views/_table/table.haml";
            }

            base.List();
        }

        /// <summary>
        /// Создает условия фильтрации
        /// </summary>
        protected override void CreateFilterConditions(AlraNixDataContext dc, bool render)
        {
            // serviceId stays 0 unless "tb_serviceid" is present, "tb_isnewserviceuser" is not
            // "true", and the value parses as an integer.
            int serviceId = 0;

            if (this.State["tb_serviceid"] != null)
            {
                if (string.IsNullOrEmpty(this.State["tb_isnewserviceuser"]) || this.State["tb_isnewserviceuser"] != "true")
                    int.TryParse(this.State["tb_serviceid"], out serviceId);
            }

            // A new filter replaces the old one on every call, so conditions do not pile up across
            // requests.
            Filter = new Filter<ExecutorGroup>();
            Filter.Conditions.Add(new NumericFilterCondition<ExecutorGroup>("Id", "Id"));
            Filter.Conditions.Add(new StringFilterCondition<ExecutorGroup>("Name", ResourceHelper.GeneralResource("User.Name")));
        }

        /// <summary>
        /// Обработка запроса на поиск объектов контроллера
        /// </summary>
        /// <param name="query">Запрос</param>
        /// <param name="dc">Контекст данных EF</param>
        /// <returns>Запрос с учетом обработки поиска объектов контроллера</returns>
        protected override IQueryable<ExecutorGroup> Search(IQueryable<ExecutorGroup> query, DbContext dc)
        {
            if (!string.IsNullOrEmpty(this.State["tb_search"]))
            {
                // Both sides are lowercased, so "Adm" matches a name or description such as
                // "Admins". An empty or missing search returns the query unfiltered.
                var search = this.State["tb_search"].ToLower();
                return query.Where(u => u.Name.ToLower().Contains(search) || u.Description.ToLower().Contains(search));
            }

            return query;
        }

        /// <summary>
        /// Обработка строки перед выводом ее на экран
        /// </summary>
        /// <param name="entity">Строка</param>
        /// <returns>Строка с учетом обработки для вывода на экран</returns>
        protected override NameValueCollection FormatRow(object entity)
        {
            // Wraps the base row output, passing an onclick template whose {0} placeholder feeds
            // into addGroups.
            return TableRowFormatHelper.AddLinksToCell(base.FormatRow(entity), VisibleColumns, ViewData, "",
                "onclick=\"return addGroups({0});\"");
        }
    }
}

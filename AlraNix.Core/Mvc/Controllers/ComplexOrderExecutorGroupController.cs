/*
 * Serves executor-group lookups for complex-order dialogs: SelectList renders a popup selection
 * table and SearchJson returns autocomplete suggestions. Both read their rows from GenerateQuery,
 * which keeps the non-archived groups linked to the service named by the request's serviceId.
 * Excel, Save, View, Create and Delete are overridden with empty bodies, so those actions do
 * nothing here.
 */
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.Specifications;
using AlraNix.Web.Infrastructure.Controller;
using Microsoft.AspNetCore.Mvc;
using System.Linq;
using System.Linq.Dynamic.Core;

namespace AlraNix.Mvc.Controllers
{
	public class ComplexOrderExecutorGroupController : TableController<AlraNixDataContext, AlraNix.Domain.Models.ExecutorGroup>
	{
		public override void Excel() { }
		public override void Save() { }
		public override void View(string entityid) { }
		public override void Create() { }
		public override void Delete() { }

		public ComplexOrderExecutorGroupController()
		{
			ConfiguratorPath = "~/xml/complexorderdialogs/executorgroup.xml";
		}

		protected override IQueryable<AlraNix.Domain.Models.ExecutorGroup> GenerateQuery(AlraNixDataContext dc)
		{
			int serviceId = 0;
			// If serviceId is missing or not an integer, TryParse leaves 0, so the query filters
			// on ServiceId == 0.
			int.TryParse(RequestHelper.QueryForm(Request, "serviceId"), out serviceId);
			// The IsArchive filter runs after the projection to ExecutorGroup, so it applies to
			// the group itself rather than to the link row.
			return dc.ServiceExecutorGroups.Where(seg => seg.ServiceId == serviceId).Select(seg => seg.ExecutorGroup).Where(se => !se.IsArchive);
		}

		public void SelectList()
		{
			ViewData["popup"] = true;
			RegisterScript("table.js", "common.js", "complexorder/selectlist.js", "jquery-ui.min.js", "columns.js");
			ActionKey = Action;

			// Without nolayout the full popup layout and this controller's template are used; with
			// it, only the shared table-select fragment is rendered.
			if (string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "nolayout")))
			{
				LayoutPath = "~/views/layouts/popup.haml";
				TemplatePath = "~/views/complexorderexecutorgroup/selectlist.haml";
			}
			else
			{
				TemplatePath = "~/views/_table/tableselect.haml";
			}
			ProcessTable();
		}

		public void SearchJson()
		{
			string q = RequestHelper.QueryForm(Request, "q");
			bool isEmptyQ = string.IsNullOrEmpty(q);

			using (var dc = new AlraNixDataContext())
			{
				var query = GenerateQuery(dc);
				if (!isEmptyQ)
				{
					// The search predicate is added only for a non-empty q; an empty q returns the
					// first groups unfiltered.
					query = query.Where(Domain.Specifications.ExecutorGroupSpecification.Search(q).Predicate);
				}

				// Returns at most 10 groups sorted by name; value is the display text and data.id
				// is the id as a string.
				var query1 = query.OrderBy(p => p.Name).Take(10).Select(s => new { value = s.Name, data = new { id = s.Id.ToString() } }).ToList();

				RenderJson(new { items = query1 });
			}
		}
	}
}

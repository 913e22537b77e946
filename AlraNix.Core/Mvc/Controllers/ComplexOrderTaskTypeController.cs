/*
 * Serves task-type lookups for complex-order dialogs, with a popup selection table (SelectList)
 * and a JSON autocomplete (SearchJson). GenerateQuery reads serviceId from the request and keeps
 * the service-task-type links matching ServiceTaskTypesByUser for the current identity, then
 * projects them to their TaskType. SearchJson narrows that query with a dynamic string predicate.
 * Excel, Save, View, Create and Delete have empty bodies and do nothing.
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
	public class ComplexOrderTaskTypeController : TableController<AlraNixDataContext, AlraNix.Domain.Models.TaskType>
	{
		public override void Excel() { }
		public override void Save() { }
		public override void View(string entityid) { }
		public override void Create() { }
		public override void Delete() { }

		public ComplexOrderTaskTypeController()
		{
			ConfiguratorPath = "~/xml/complexorderdialogs/tasktype.xml";
		}

		protected override IQueryable<AlraNix.Domain.Models.TaskType> GenerateQuery(AlraNixDataContext dc)
		{
			int serviceId = 0;
			// A missing or non-numeric serviceId leaves 0, which is passed on to the
			// specification.
			int.TryParse(RequestHelper.QueryForm(Request, "serviceId"), out serviceId);
			return dc.ServiceTaskTypes.Where(ServiceTaskTypeSpecifications.ServiceTaskTypesByUser(dc, Identity.Id, serviceId, true).Predicate).Select(s => s.TaskType);
		}

		public void SelectList()
		{
			ViewData["popup"] = true;
			RegisterScript("table.js", "common.js", "complexorder/selectlist.js", "jquery-ui.min.js", "columns.js");
			ActionKey = Action;

			// No nolayout value means a full popup page with this controller's template; any value
			// renders only the shared table fragment.
			if (string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "nolayout")))
			{
				LayoutPath = "~/views/layouts/popup.haml";
				TemplatePath = "~/views/complexordertasktype/selectlist.haml";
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
				string whereCondition;
				if (!isEmptyQ)
				{
					whereCondition = LINQHelper.GenerateSearchString(typeof(TaskType), null);
					// The two appended clauses compare the lowercased XML-mapped fields against
					// @0, the lowercased q, so their match ignores case.
					whereCondition += "||Convert.ToString(NameXmlMapped).ToLower().Contains(@0)||Convert.ToString(DescriptionXmlMapped).ToLower().Contains(@0)";

					query = query.Where(whereCondition, q.ToLower());
				}

				// At most 10 task types ordered by SortOrder; value and FullName both hold Name,
				// and id is sent as a string.
				var query1 = query.OrderBy(p => p.SortOrder).Take(10).Select(s => new { value = s.Name, data = new { id = s.Id.ToString(), FullName = s.Name } }).ToList();

				RenderJson(new { items = query1 });
			}
		}
	}

}

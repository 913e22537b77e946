/*
 * Serves service lookups for complex-order dialogs through a popup selection table (SelectList)
 * and a JSON autocomplete (SearchJson). GenerateQuery keeps services that the current identity may
 * view and whose Services collection is empty. ConvertQueryToResult projects table rows to
 * ServiceDetails, and SearchJson applies a dynamic string predicate for text search. Excel, Save,
 * View, Create and Delete have empty bodies and do nothing.
 */
using System.Linq;
using AlraNix.Domain.Models;
using AlraNix.Domain.Specifications;
using AlraNix.Common.Helpers;
using Microsoft.AspNetCore.Mvc;
using System.Linq.Dynamic.Core;
using AlraNix.Web.Infrastructure.Controller;

namespace AlraNix.Mvc.Controllers
{
	public class ComplexOrderServiceController : TableController<AlraNixDataContext, AlraNix.Domain.Models.Service>
	{
		public override void Excel() { }
		public override void Save() { }
		public override void View(string entityid) { }
		public override void Create() { }
		public override void Delete() { }

		protected override IQueryable ConvertQueryToResult(AlraNixDataContext dc, IQueryable<AlraNix.Domain.Models.Service> query)
		{
			// The entity Id is copied into both Id and ServiceId of the projected row.
			return query.Select(s => new AlraNix.Domain.ViewModels.ServiceDetails { Id = s.Id, ServiceId = s.Id, Name = s.Name });
		}

		public ComplexOrderServiceController()
		{
			ConfiguratorPath = "~/xml/complexorderdialogs/service.xml";
		}

		protected override IQueryable<AlraNix.Domain.Models.Service> GenerateQuery(AlraNixDataContext dc)
		{
			// The second Where drops every service that has entries in its Services collection.
			return dc.Services.Where(AlraNix.Domain.Specifications.ServiceSpecification.AvailableForView(dc, Identity.Id).Predicate).Where(p => !p.Services.Any());
		}

		public void SelectList()
		{
			ViewData["popup"] = true;
			RegisterScript("table.js", "common.js", "complexorder/selectlist.js", "jquery-ui.min.js", "columns.js");
			ActionKey = Action;

			// Without nolayout a full popup page is built; with it, only the shared table fragment
			// is rendered.
			if (string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "nolayout")))
			{
				LayoutPath = "~/views/layouts/popup.haml";
				TemplatePath = "~/views/complexorderservice/selectlist.haml";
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
					// The generated search string is extended with clauses on the two XML-mapped
					// fields; @0 is bound to the lowercased q, and those fields are lowercased
					// too, so their match ignores case.
					whereCondition = LINQHelper.GenerateSearchString(typeof(Service), null);
					whereCondition += "||Convert.ToString(NameXmlMapped).ToLower().Contains(@0)||Convert.ToString(DescriptionXmlMapped).ToLower().Contains(@0)";

					query = query.Where(whereCondition, q.ToLower());
				}

				// Up to 10 services ordered by OrderNumber; each suggestion shows FullName and
				// also carries the id, FullName and Path in data.
				var query1 = query.OrderBy(p => p.OrderNumber).Take(10).Select(s => new { value = s.FullName, data = new { id = s.Id.ToString(), FullName = s.FullName, Path = s.Path } }).ToList();

				RenderJson(new { items = query1 });
			}
		}
	}
}

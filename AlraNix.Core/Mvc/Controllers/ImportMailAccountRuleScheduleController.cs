/*
 * Offers schedules that no user owns, both as a popup table and as a text lookup. GenerateQuery
 * applies that restriction, so SelectList and Search see the same set.
 */
using AlraNix.Common.Exceptions;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Web.Infrastructure.Controller;
using Microsoft.AspNetCore.Http;
using System;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text;

namespace AlraNix.Mvc.Controllers
{
	public class ImportMailAccountRuleScheduleController : TableController<AlraNixDataContext, Schedule>
	{
		protected override IQueryable<Schedule> GenerateQuery(AlraNixDataContext dc)
		{
			// Any schedule with a UserSchedules entry is excluded.
			return from p in base.GenerateQuery(dc)
				where !p.UserSchedules.Any()
				select p;
		}

		public void SelectList()
		{
			base.ViewData["popup"] = true;
			base.RegisterScript(new string[]
			{
				"table.js",
				"jquery.autocomplete.js",
				"jquery.multipleselect.js",
				"importmailaccountruleschedule/select.js",
				"jquery-ui.min.js",
				"columns.js"
			});
			base.RegisterStylesheet(new string[]
			{
				"autocomplete/autocomplete.css"
			});
			base.ActionKey = base.Action;
			// Without nolayout, the popup layout and the selection page render; with it, only the
			// bare table template renders.
			if (string.IsNullOrEmpty(RequestHelper.QueryForm(base.Request, "nolayout")))
			{
				base.LayoutPath = "~/views/layouts/popup.haml";
				base.TemplatePath = "~/views/importmailaccountruleschedule/select.haml";
			}
			else
			{
				base.TemplatePath = "~/views/_table/table.haml";
			}
			this.ProcessTable();
		}

		public void Search()
		{
			if (string.IsNullOrEmpty(RequestHelper.QueryForm(base.Request, "q")))
			{
				return;
			}
			string text = RequestHelper.QueryForm(base.Request, "q")?.ToLower().Trim();
			StringBuilder strBuilder = new StringBuilder();
			using (AlraNixDataContext dc = new AlraNixDataContext())
			{
				IQueryable<Schedule> query = this.GenerateQuery(dc);
				// Extends the generated search expression with the name and description mapped
				// fields. @0 binds the lowercased, trimmed term.
				string search = LINQHelper.GenerateSearchString(typeof(Schedule), null);
				search += "||Convert.ToString(NameXmlMapped).ToLower().Contains(@0)||Convert.ToString(DescriptionXmlMapped).ToLower().Contains(@0)";
				foreach (Schedule type in query.Where(search, new object[]
				{
					text
				}).Take(10))
				{
					// Emits up to ten lines of the form Name|Id, in the order the query yields
					// them.
					strBuilder.AppendLine(string.Format("{0}|{1}", type.Name, type.Id));
				}
			}
			// The write is awaited synchronously because the action returns void.
			this.Response.WriteAsync(strBuilder.ToString()).Wait();
		}
	}
}

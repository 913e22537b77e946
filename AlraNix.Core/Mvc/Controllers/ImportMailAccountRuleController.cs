/*
 * Manages the rules of one import mail account as a table and an edit form. Listing is scoped to
 * an account id taken from the request. Rows are ordered by weight, then context, then how many
 * links a rule has. Saving rewrites the rule's category, user, company and tag links from the
 * posted form. List stores the account id in _importMailAccountId before calling base.List, and
 * that is what lets CustomFilter narrow the query. EntityLoaded fills lookup lists for the form,
 * BeforeSubmit and UpdateTags reconcile the links before the base class saves, and Delete returns
 * to the same account's list.
 */
using AlraNix.Common.ActionResult;
using AlraNix.Common.Exceptions;
using AlraNix.Common.Helpers;
using AlraNix.Domain;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Mvc;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.Controller;
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace AlraNix.Mvc.Controllers
{
	[AllowedRole(new string[] { "editsettings" })]
	public class ImportMailAccountRuleController : TableController<AlraNixDataContext, IMAccountRule>
	{
		// Account whose rules are listed. Only List(string) sets it, and only when the id parses;
		// 0 leaves CustomFilter without an account condition.
		private int _importMailAccountId;
		// Prefix of the resource keys for the context type names, for example
		// ImportMailAccountRule.Subject.
		private static string ResourceKey = "ImportMailAccountRule";

		public override void List()
		{
			// Reads the account id from the request and hands it on, so both entry points render
			// the same list.
			this.List(RequestHelper.QueryForm(base.Request, "id"));
		}

		public void List(string id)
		{
			// An id that does not parse renders nothing. The field has to be set before base.List
			// runs, because CustomFilter reads it while the query is built.
			if (int.TryParse(id, out _importMailAccountId))
			{
				base.ViewData["ImportMailAccountId"] = _importMailAccountId;
				base.LayoutPath = "none";
				base.TemplatePath = "~/views/importmailaccountrule/list.haml";
				base.List();
			}
		}

		protected override void CustomInit(AlraNixDataContext dc)
		{
			// The Columns and Filter pages end on the account's list (their links carry importmailaccountid).
			base.ViewData["listurl"] = "importmailaccountrule.ivp/list/" + RequestHelper.QueryForm(base.Request, "importmailaccountid");
		}

		protected override IQueryable<IMAccountRule> CustomFilter(AlraNixDataContext dc, IQueryable<IMAccountRule> query)
		{
			if (_importMailAccountId != 0)
			{
				query = query.Where(wr => wr.ImportMailAccountId == _importMailAccountId);
			}
			return query;
		}

		protected override IQueryable<IMAccountRule> Search(IQueryable<IMAccountRule> query, Microsoft.EntityFrameworkCore.DbContext dc)
		{
			// A rule holds no text of its own, so the search matches its tags.
			if (!string.IsNullOrEmpty(base.State["tb_search"]))
			{
				// The term is lowercased and trimmed once, and the tag side is lowercased inside
				// the query, so " VIP " matches a tag "vip-client".
				string search = base.State["tb_search"].ToLower().Trim();
				query = query.Where(m => m.IMAccountRuleTags.Any(t => t.IMTag.Value.ToLower().Contains(search)));
			}
			return query;
		}

		protected override IQueryable<IMAccountRule> Order(AlraNixDataContext dc, IQueryable<IMAccountRule> query)
		{
			// Higher Weight comes first. Ties go to the higher ContextId, then to more tags,
			// companies and users. For example, of two weight-100 rules with the same context, the
			// one with two tags precedes the one with one.
			return (from m in query
				orderby m.Weight descending, m.ContextId descending, m.IMAccountRuleTags.Count descending, m.IMAccountRuleCompanies.Count descending, m.IMAccountRuleUsers.Count descending
				select m).AsQueryable();
		}

		protected override void EntityLoaded(AlraNixDataContext dc, IMAccountRule entity)
		{
			base.RegisterScript(new string[]
			{
				"jquery.autocomplete.js",
				"jquery.multipleselect.js",
				"jquery-ui.min.js",
				"importmailaccount/importmailaccountrule.js"
			});
			base.RegisterStylesheet(new string[]
			{
				"autocomplete/autocomplete.css"
			});
			base.LayoutPath = "none";
			base.TemplatePath = "~/views/importmailaccountrule/_form.haml";
			// A new rule starts with weight 100 and belongs to the account named in the request,
			// if any. Convert.ToInt32 throws on a non-numeric value.
			if (entity.Id == 0)
			{
				entity.Weight = 100;
				if (!string.IsNullOrEmpty(RequestHelper.QueryForm(base.Request, "importmailaccountid")))
				{
					entity.ImportMailAccountId = Convert.ToInt32(RequestHelper.QueryForm(base.Request, "importmailaccountid"));
				}
			}
			base.ViewData["Statuses"] = (from t in dc.Status
				orderby t.SortOrder
				select t).ToList();
			base.ViewData["Priorities"] = (from t in dc.Priorities
				orderby t.SortOrder
				select t).ToList();
			// Uses the loaded category's Path and falls back to a lookup by CategoryId when the
			// navigation is null. Distinct keeps one entry per path.
			base.ViewData["CategoryPath"] = (from m in entity.IMAccountRuleCategories.ToList()
				select (m.Category != null) ? m.Category.Path : dc.Categories.FirstOrDefault(i => i.Id == m.CategoryId).Path).Distinct().ToArray();
			base.ViewData["Tags"] = (from m in entity.IMAccountRuleTags
				select m.IMTag).ToList();
			// Options for the context select, with ids 0, 1 and 2 paired with SubjectOrContent,
			// Subject and Content. Their labels use the same resource keys that the Context column
			// builds through Enum.GetName.
			base.ViewData["ContextTypes"] = new List<object>
			{
				new
				{
					name = ResourceHelper.GeneralResource(string.Format("{0}.{1}", new object[]
					{
						ResourceKey,
						MailContextType.SubjectOrContent.ToString()
					})),
					id = 0
				},
				new
				{
					name = ResourceHelper.GeneralResource(string.Format("{0}.{1}", new object[]
					{
						ResourceKey,
						MailContextType.Subject.ToString()
					})),
					id = 1
				},
				new
				{
					name = ResourceHelper.GeneralResource(string.Format("{0}.{1}", new object[]
					{
						ResourceKey,
						MailContextType.Content.ToString()
					})),
					id = 2
				}
			};
			// The rule's service, or null when no service has that id.
			base.ViewData["service"] = (from s in dc.Services
				where s.Id == entity.ServiceId
				select s).FirstOrDefault();
			base.ViewData["Schedule"] = entity.Schedule;
		}

		public void FindTags()
		{
			AJAXResult<KbTagAJAXResult> ajaxresult = new AJAXResult<KbTagAJAXResult>();
			if (!string.IsNullOrEmpty(RequestHelper.QueryForm(base.Request, "tag")))
			{
				string tag = RequestHelper.QueryForm(base.Request, "tag").Trim();
				// The term must be at least two characters after trimming; otherwise the JSON
				// carries no entities.
				if (tag.Length > 1)
				{
					string search = tag;
					IEnumerable<IMTag> tags = this.FindTags(search);
					ajaxresult.Entities = (from t in tags
						select new KbTagAJAXResult
						{
							// The tag text serves as both key and value, since tags are matched
							// and stored by their text.
							key = t.Value,
							value = t.Value
						}).ToList<KbTagAJAXResult>();
				}
			}
			base.RenderJson(ajaxresult);
		}

		private IEnumerable<IMTag> FindTags(string search)
		{
			IEnumerable<IMTag> result;
			using (AlraNixDataContext dc = new AlraNixDataContext())
			{
				// At most five tags whose lowercased value contains the term. ToList materializes
				// them before the context is disposed, so callers can read them without it.
				List<IMTag> tags = (from t in dc.IMTags
					where t.Value.ToLower().Contains(search.ToLower())
					select t).Take(5).ToList<IMTag>();
				result = tags;
			}
			return result;
		}

		private void UpdateTags(AlraNixDataContext dc, IMAccountRule entity)
		{
			List<int> tagIds = new List<int>();
			if (!string.IsNullOrEmpty(RequestHelper.QueryForm(base.Request, "tid[]")))
			{
				// Posted values are trimmed and lowercased, and blanks are dropped. Distinct below
				// then keeps a repeated tag from being linked twice.
				IEnumerable<string> tids = from v in this.Request.Form["tid[]"].ToArray()
					select v.Trim().ToLower()
					into v
					where !string.IsNullOrEmpty(v)
					select v;
				foreach (string tagvalue in tids.Distinct<string>())
				{
					string value = tagvalue;
					// Matches the normalized text exactly. A missing tag is created in the same
					// context, so it is saved together with the rule.
					IMTag tag = dc.IMTags.FirstOrDefault(t => t.Value == value);
					if (tag == null)
					{
						tag = new IMTag
						{
							Value = value
						};
						dc.IMTags.Add(tag);
					}
					// A link is added for a new rule, a new tag, or a tag not yet linked. An
					// already linked tag is only recorded in tagIds, so it survives the removal
					// below.
					if (entity.Id == 0 || tag.Id == 0 || !entity.IMAccountRuleTags.Any(dt => dt.IMTagId == tag.Id && dt.IMAccountRuleId == entity.Id))
					{
						entity.IMAccountRuleTags.Add(new IMAccountRuleTag
						{
							IMAccountRule = entity,
							IMTag = tag
						});
					}
					else
					{
						tagIds.Add(tag.Id);
					}
				}
			}
			// Removes saved links (Id > 0) whose tag was not resubmitted; links just added have Id
			// 0 and stay. Example: with a and b linked and b, c posted, b is kept, c is added and
			// a is removed. An empty post removes every saved link.
			dc.IMAccountRuleTags.RemoveRange(from s in entity.IMAccountRuleTags
				where s.Id > 0 && !tagIds.Contains(s.IMTagId)
				select s);
		}

		protected override void BeforeSubmit(AlraNixDataContext dc, IMAccountRule entity)
		{
			// The first id of the posted service path becomes the rule's service.
			int[] servicePath = RequestHelper.GetIdsFromListPath(RequestHelper.QueryForm(base.Request, "ServicePath"));
			entity.ServiceId = servicePath[0];
			List<int> categoryIds = RequestHelper.GetIdsFromListPath(RequestHelper.QueryForm(base.Request, "listCategoryPath")).Distinct<int>().ToList<int>();
			// Categories, users and companies are replaced wholesale: the existing links are
			// removed and rebuilt from the posted, de-duplicated ids.
			dc.IMAccountRuleCategories.RemoveRange(entity.IMAccountRuleCategories);
			entity.IMAccountRuleCategories.AddRange(from item in categoryIds
				select new IMAccountRuleCategory
				{
					CategoryId = item
				});
			List<int> userIds = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(base.Request, "listUserId")).Distinct<int>().ToList<int>();
			dc.IMAccountRuleUsers.RemoveRange(entity.IMAccountRuleUsers);
			entity.IMAccountRuleUsers.AddRange(from item in userIds
				select new IMAccountRuleUser
				{
					UserId = item
				});
			// A blank ScheduleId detaches the schedule, clearing both the navigation and the key.
			if (string.IsNullOrEmpty(RequestHelper.QueryForm(base.Request, "ScheduleId")))
			{
				entity.Schedule = null;
				entity.ScheduleId = null;
			}
			dc.IMAccountRuleCompanies.RemoveRange(entity.IMAccountRuleCompanies);
			List<int> companyIds = RequestHelper.GetIdsFromString(RequestHelper.QueryForm(base.Request, "CompanyIds")).Distinct<int>().ToList<int>();
			entity.IMAccountRuleCompanies.AddRange(from item in companyIds
				select new IMAccountRuleCompany
				{
					CompanyId = item
				});
			// Tags are reconciled rather than replaced, so links that are still posted keep their
			// rows.
			this.UpdateTags(dc, entity);
		}

		public override void Delete()
		{
			using (AlraNixDataContext dc = new AlraNixDataContext())
			{
				try
				{
					// Ids come from "ids" when the form has that key; otherwise from "ids[]",
					// falling back to "id".
					string idss = (base.Request.Form.Keys.Contains("ids")) ? RequestHelper.QueryForm(base.Request, "ids") : RequestHelper.QueryForm(base.Request, "ids[]") ?? RequestHelper.QueryForm(base.Request, "id");
					if (!string.IsNullOrEmpty(idss))
					{
						int[] ids = RequestHelper.GetIdsFromString(idss);
						dc.IMAccountRules.RemoveRange(from m in dc.IMAccountRules
							where ids.Contains(m.Id)
							select m);
						// Changes are submitted only when the query found rules to delete.
						if (dc.GetChangeSet().Deletes.Count > 0)
						{
							dc.SubmitChanges();
						}
					}
				}
				catch (Exception e)
				{
					// A failure is recorded in ViewData for the page instead of propagating, and
					// the list is still rendered.
					base.ViewData.Exceptions.Add(e);
				}
			}
			// Returns to the rule list of the account given by importmailaccountid.
			this.List(RequestHelper.QueryForm(base.Request, "importmailaccountid"));
		}

		protected override void RowAdded(AlraNixDataContext dc, object entity, ref DataRow dr)
		{
			IMAccountRule importMailRule = (IMAccountRule)entity;
			// Every visible column except Id becomes a link to the rule's view page. The cell text
			// is HTML-encoded before it replaces the {0} placeholder.
			string link = "<a class=\"openlink\" href=\"importmailaccountrule.ivp/view/" + importMailRule.Id + "\">";
			link += "{0}</a>";
			foreach (global::AlraNix.Common.Table.Column column in base.VisibleColumns)
			{
				if (!(column.Id == "Id"))
				{
					dr[column.Id] = string.Format(link, System.Net.WebUtility.HtmlEncode(ImportMailAccountRuleController.GetColumnValue(column.Id, importMailRule)));
				}
			}
		}

		private static string GetColumnValue(string columnName, IMAccountRule account)
		{
			// An unknown column or a null name yields an empty string.
			string result = string.Empty;
			if (columnName != null)
			{
				int length = columnName.Length;
				// Dispatches first on length, then on one distinguishing character, then on the
				// full name. For example, "Company" has length 7 and 'm' at index 2, so it reaches
				// the Company case, while "Creator" has 'e' there.
				switch (length)
				{
				case 4:
					if (columnName == "Numb")
					{
						result = account.Id.ToString();
					}
					break;
				case 5:
					if (columnName == "IMTag")
					{
						// An empty link collection shows a resource text instead of a list:
						// NotSpecified for tags, Any for users, AnyF for companies and categories.
						result = ((account.IMAccountRuleTags.Count != 0) ? string.Join(", ", from t in account.IMAccountRuleTags
							select t.IMTag.Value) : ResourceHelper.GeneralResource("ImportMailAccountRule.NotSpecified"));
					}
					break;
				case 6:
					switch (columnName[0])
					{
					case 'S':
						if (columnName == "Status")
						{
							result = ((account.Status != null) ? account.Status.Name : ResourceHelper.GeneralResource("ImportMailAccountRule.NotSpecified"));
						}
						break;
					case 'W':
						if (columnName == "Weight")
						{
							result = account.Weight.ToString();
						}
						break;
					}
					break;
				case 7:
					switch (columnName[2])
					{
					case 'e':
						if (columnName == "Creator")
						{
							result = ((account.IMAccountRuleUsers.Count != 0) ? string.Join(", ", from t in account.IMAccountRuleUsers
								select t.User.Name) : ResourceHelper.GeneralResource("ImportMailAccountRule.Any"));
						}
						break;
					case 'm':
						if (columnName == "Company")
						{
							result = ((account.IMAccountRuleCompanies.Count != 0) ? string.Join(", ", from t in account.IMAccountRuleCompanies
								select t.Company.Name) : ResourceHelper.GeneralResource("ImportMailAccountRule.AnyF"));
						}
						break;
					case 'n':
						if (columnName == "Context")
						{
							// ContextId is mapped to its MailContextType name, which gives the
							// same resource keys as the ContextTypes options.
							result = ResourceHelper.GeneralResource("ImportMailAccountRule." + Enum.GetName(typeof(MailContextType), account.ContextId));
						}
						break;
					case 'r':
						if (columnName == "Service")
						{
							result = account.Service.Name;
						}
						break;
					}
					break;
				case 8:
					switch (columnName[0])
					{
					case 'C':
						if (columnName == "Category")
						{
							result = ((account.IMAccountRuleCategories.Count != 0) ? string.Join(", ", from t in account.IMAccountRuleCategories
								select t.Category.Name) : ResourceHelper.GeneralResource("ImportMailAccountRule.AnyF"));
						}
						break;
					case 'P':
						if (columnName == "Priority")
						{
							result = ((account.Priority != null) ? account.Priority.Name : ResourceHelper.GeneralResource("ImportMailAccountRule.NotSpecifiedPriority"));
						}
						break;
					case 'S':
						if (columnName == "Schedule")
						{
							result = ((account.Schedule != null) ? account.Schedule.Name : ResourceHelper.GeneralResource("ImportMailAccountRule.AnyFF"));
						}
						break;
					case 'T':
						if (columnName == "TaskType")
						{
							// Decides on TaskTypeId rather than the navigation whether a task type
							// is set.
							result = (account.TaskTypeId.HasValue ? account.TaskType.Name : ResourceHelper.GeneralResource("ImportMailAccountRule.NotSpecified"));
						}
						break;
					}
					break;
				}
			}
			return result;
		}
	}
}

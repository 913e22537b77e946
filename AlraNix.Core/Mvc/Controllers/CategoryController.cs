/*
 * Manages a tree of categories whose Path strings list ancestor ids separated by '|', starting
 * with the root id. The list view queries only root categories, and RowAdded appends a row for
 * each descendant after its root, in Path order. The select popup narrows roots to those with a
 * category linked to a service and renders checkboxes, disabling categories outside that service.
 * The edit form receives an indented list of candidate parents, and BeforeSubmit sets the parent
 * and audit fields. WorkflowCategories is filled by CustomFilter and read by RowAdded, so the
 * filter must run before rows are added.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Collections.Specialized;
using System.Text;
using AlraNix.Common;
using AlraNix.Common.Helpers;
using AlraNix.Common.Table;
using AlraNix.Domain.Models;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.Controller;

namespace AlraNix.Mvc.Controllers
{
	[Security]
	public class CategoryController : TableController<AlraNixDataContext, Category>
	{

		/// <summary>
		/// A new category opened with a numeric parentid takes that parent; Single throws if no
		/// category has that id.
		/// </summary>
		protected override void EntityLoaded(AlraNixDataContext dc, Category entity)
		{
			RegisterScript("category/form.js");

			ViewData["extensions"] = dc.Extensions.Where(e => e.System == false).ToArray();

			var cat = entity;
			int pid;

			if (cat.Id == 0 && !string.IsNullOrEmpty(Request.QueryForm("parentid")) && int.TryParse(Request.QueryForm("parentid"), out pid))
			{
				cat.ParentId = pid; 
				cat.Parent = dc.Categories.Single(c => c.Id == pid);
			}

			if (!string.IsNullOrEmpty(Request.QueryForm("backtoparent")))
				ViewData["backtoparent"] = true;

			// Parent candidates are offered only when editing an existing category, and exclude
			// every category whose Path starts with this one's Path (itself and its subtree), so a
			// category cannot be placed under its own descendant.
			if (cat.Id > 0)
			{

				var list = new List<Category>();

				var reducedCategories = dc.Categories.Where(c => !c.Path.StartsWith(entity.Path)).ToList();
				var orderedCategories = reducedCategories.OrderBy(x => x.FullName).ToList();

				list.AddRange(orderedCategories);
				list = list.OrderBy(s => s.FullName).ToList();

				// Names are prefixed with four non-breaking spaces per Level, so a Level 2
				// category gets eight, indenting it in the parent dropdown.
				foreach (var item in list)
				{
					StringBuilder sb = new StringBuilder();
					for (int i = 0; i < item.Level; i++)
					{
						sb.Append("&nbsp;&nbsp;&nbsp;&nbsp;");
					}
					var text = item.Name;
					item.Name = sb + text;
				}

				ViewData["parents"] = list;
			}
		}

		[AllowedRole("editsettings")]
		public override void List()
		{
			using (var dc = new AlraNixDataContext())
			{
				ViewData["extensions"] = dc.Extensions.Where(e => e.System == false).ToArray();
			}

			base.List();			
		}

		public void Select()
		{
			ViewData["popup"] = true;

			RegisterScript(new[] 
			{
				"table.js",
				"jquery.multipleselect.js",
				"category/select.js",
				"jquery-ui.min.js"
			});
			RegisterStylesheet("category/select.css"); 
			ActionKey = Action;
			if (string.IsNullOrEmpty(Request.QueryForm("nolayout")))
			{	// fullscreen
				LayoutPath = "~/views/layouts/popup.haml";
				TemplatePath = "~/views/category/select.haml";
			}
			else
			{	// internal
				TemplatePath = "~/views/_table/table.haml";
			}
			ProcessTable();

		}

		/// <summary>
		/// For any action other than select, only roots (no ParentId) pass, because children are
		/// added by RowAdded. For select, the service id comes from table state and defaults to
		/// "0". The first Path segment of each category linked to the service is its root id,
		/// deduplicated: paths "3|7" and "3|9" both yield 3, so root 3 is listed once.
		/// </summary>
		protected override IQueryable<Category> CustomFilter(AlraNixDataContext dc, IQueryable<Category> query)
		{
			if (ActionKey != "select")
				return query.Where(x => !x.ParentId.HasValue);

			if (string.IsNullOrEmpty(State["tb_serviceid"]))
				State["tb_serviceid"] = "0";

			var serviceId = Convert.ToInt32(State["tb_serviceid"]);

			// Kept for RowAdded, which disables or filters categories not in this set.
			WorkflowCategories = dc.ServiceCategories.Where(sc => sc.ServiceId == serviceId).Select(sc => sc.CategoryId).ToArray();

			var id = query.Where(q => q.ServiceCategories.Any(sc => sc.ServiceId == serviceId)).Select(q => q.Path).ToArray();

			var ids = new List<int>();
			foreach (var s in id)
			{
				var cid = Convert.ToInt32(s.Split('|').First());
				if (!ids.Contains(cid))
					ids.Add(cid);
			}

			return query.Where(x => ids.Contains(x.Id));
		}

		protected int[] WorkflowCategories = new int[]{};

		protected override NameValueCollection FormatRow(object rawEntity)
		{
			var entity = (Category)rawEntity;
			var list = new NameValueCollection();

			foreach (var visibleColumn in VisibleColumns)
			{
				if (ViewData.ContainsKey("excel"))
				{
					list[visibleColumn.Id] = visibleColumn.ExcelFormat ?? "{@" + visibleColumn.Id + "}";
				}
				else
				{
					switch (visibleColumn.Id.ToUpperInvariant())
					{
						case "NAME":
							var data = entity.Level == 0 ? "" : string.Format("<img src=\"img/_.gif\" width=\"{0}\" height=\"1\" /><img src=\"img/children.png\"/>", entity.Level * 15);
							if (ActionKey == "list")
							{
								var action = "<span class=\"hover\"><a href=\"category.ivp/create?parentid={@Id}&backtoparent=true\">" +
									string.Format("<img title=\"{0}\" src=\"img/addsmall.gif\">", ResourceHelper.GeneralResource("Category.CreateChildCategory")) +
									"</a></span>";

								list[visibleColumn.Id] = data + visibleColumn.Format + action;
							}
							else
							{
								list[visibleColumn.Id] = data + getCategoryLabel(entity);
							}
							break;
						default:
							list[visibleColumn.Id] = visibleColumn.Format ?? "{@" + visibleColumn.Id + "}";
							break;
					}
				}
			}

			// Adds the primary key placeholder when its column is hidden, so every row still
			// carries its id.
			if (!string.IsNullOrEmpty(PrimaryKey) && VisibleColumns.All(vc => vc.Id != PrimaryKey))
				list[PrimaryKey] = "{@" + PrimaryKey + "}";

			if (HasRowClass)
				list["RowClass"] = "{@RowClass}";

			return list;
		}

		protected override IQueryable<Category> Order(AlraNixDataContext dc, IQueryable<Category> query)
		{
			return query.OrderBy(c => c.Path);
		}

		protected string getCategoryLabel(Category entity)
		{
			return getCategoryLabel(entity, false);
		}

		/// <summary>
		/// The checkbox value and element ids come from the entity Id, and the path attribute
		/// carries Path for client script.
		/// </summary>
		protected string getCategoryLabel(Category entity, bool disabled)
		{
			return string.Format("<label id=\"lb{0}\" for=\"id{0}\" class=\"inline\"><input type=\"checkbox\" class=\"rowid cb\" value=\"{0}\" name=\"id\" id=\"id{0}\" path=\"{1}\" {3}/>&#160;{2}</label>",
					entity.Id,
					entity.Path,
					entity.Name,
					disabled ? "disabled" : "");
		}

		/// <summary>
		/// In select mode, Name is replaced by the checkbox label, disabled when service categories
		/// exist and this one is not among them. A root with children gets a row for each
		/// descendant, selected by Path prefix and non-null ParentId, limited to service categories
		/// when any exist and ordered by Path. Cells are copied by index up to
		/// VisibleColumns.Length, so they rely on FormatRow adding visible columns first and in
		/// order.
		/// </summary>
		protected override void RowAdded(AlraNixDataContext dc, object rawEntity, ref DataRow dr)
		{
			var entity = (Category)rawEntity;
			var table = dr.Table;

			if (ActionKey == "select")
			{
				dr["Name"] = WorkflowCategories.Any()
					?  getCategoryLabel(entity, !WorkflowCategories.Contains(entity.Id))
					:  getCategoryLabel(entity);
			}

			if(entity.Categories.Any())
			{

				var query = dc.Categories.Where(c => c.Path.StartsWith(entity.Path) && c.ParentId != null);

				if (WorkflowCategories.Any())
					query = query.Where(c => WorkflowCategories.Contains(c.Id));

				var childCategories = query.OrderBy(c => c.Path);

				foreach(var childCategory in childCategories)
				{
					var newRow = table.NewRow();
					var newRows = FormatRow(childCategory);
					for(int i = 0; i < VisibleColumns.Length; i++)
					{
						newRow[i] = LINQHelper.ParseFormat(newRows[i], childCategory);
					}
					table.Rows.Add(newRow);
				}
			}			
		}

		/// <summary>
		/// The cleaned name is stored as plain text in NameXml for the current language, and the
		/// description the same way in DescriptionXml. A missing parentid makes the category a
		/// root. The parent is reloaded only when the id changes. Created and CreatorId are set
		/// only for new entities, while Changed and EditorId share the same timestamp on every
		/// save.
		/// </summary>
		protected override void BeforeSubmit(AlraNixDataContext dc, Category entity)
		{
			entity.Name = entity.Name.ClearXXS();
			entity.NameXml = entity.Name.RemoveTags().SetCurrentLanguageText(entity.NameXml);
			entity.DescriptionXml = entity.Description.RemoveTags().SetCurrentLanguageText(entity.DescriptionXml);

			if (string.IsNullOrEmpty(Request.QueryForm("parentid")))
			{
				entity.Parent = null;
				entity.ParentId = null;
			}
			else
			{
				int pid;
				int.TryParse(Request.QueryForm("parentid"), out pid);

				if (pid != entity.ParentId)
				{
					entity.Parent = dc.Categories.FirstOrDefault(c => c.Id == pid);
					entity.ParentId = pid; 
				}
			}

			var now = DateTime.Now;
			if (entity.Id == 0)
			{
				entity.Created = now;
				entity.CreatorId = Identity.Id;
			}

			entity.Changed = now;
			entity.EditorId = Identity.Id;
			
		}

		/// <summary>
		/// For each deleted category, every workflow rule and service level rule linked to it has
		/// DeleteRule called with the rule's current category link count, and that category's link
		/// rows are queued for deletion. The queued deletions take effect when the context submits.
		/// </summary>
		protected override void EntityDeleted(AlraNixDataContext dc, List<Category> deleted)
		{
			foreach (var category in deleted)
			{
				var workflowRules = from wrtt in dc.WorkflowRuleCategories
									where wrtt.CategoryId == category.Id
									select wrtt.WorkflowRule;

				foreach (var workflowRule in workflowRules)
				{
					workflowRule.DeleteRule(dc, workflowRule.WorkflowRuleCategories.Count);
					dc.WorkflowRuleCategories.DeleteAllOnSubmit(workflowRule.WorkflowRuleCategories.Where(wrtt => wrtt.CategoryId == category.Id));
				}

				var serviceLevelAgreementRules = from wrtt in dc.ServiceLevelRuleCategories
									where wrtt.CategoryId == category.Id
									select wrtt.ServiceLevelRule;

				foreach (var serviceLevelAgreementRule in serviceLevelAgreementRules)
				{
					serviceLevelAgreementRule.DeleteRule(dc, serviceLevelAgreementRule.ServiceLevelRuleCategories.Count);
					dc.ServiceLevelRuleCategories.DeleteAllOnSubmit(serviceLevelAgreementRule.ServiceLevelRuleCategories.Where(wrtt => wrtt.CategoryId == category.Id));
				}
			}
		}
	}
}

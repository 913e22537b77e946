/*
 * Backs the asset type editor. It prepares the edit form and stores a 16×16 icon uploaded on
 * submit. When fields or whole types are deleted, it removes them along with their links to
 * workflow and service-level rules. Other actions reset field layout, save the list order, answer
 * a short name search and fill a popup picker. Actions that write open their own data context and
 * submit it before returning; the override hooks work in the context passed in by the base list
 * controller.
 */
using AlraNix.Common.ActionResult;
using AlraNix.Common.Exceptions;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.Specifications;
using AlraNix.Security;
using Microsoft.AspNetCore.Http;
using SixLabors.ImageSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text;
using System.Xml.Linq;

namespace AlraNix.Mvc.Controllers
{
	[AllowedRole("editassets")]
    [AllowedTariff("SaaSPlus")]
	public class AssetTypeController : Web.Infrastructure.Controller.EntityListController<AssetType, AlraNixDataContext>
	{
		/// <summary>
		/// A new type (Id 0) starts with the inventory number and parent field shown, and the
		/// form's scripts and styles are registered on every load.
		/// </summary>
		protected override void EntityLoaded(AlraNixDataContext dc, AssetType entity)
		{
			ViewData["assettypefields"] = entity.AssetTypeFields;

			if (entity.Id == 0)
			{
				entity.DisplayInventoryNumber = true;
                entity.DisplayParentField = true;
            }

			RegisterScript("table.js", "designer.js", "jquery-ui.min.js", "jquery.validate.pack.js", "jquery.cookies.min.js");
			RegisterStylesheet("flick/jquery-ui.custom.min.css");
			RegisterStylesheet("asset/form.css");

            RegisterScript("fieldcombobox.js");
			RegisterStylesheet("fieldcombobox.css");

            RegisterScript("jquery.treegrid.min.js");
            RegisterStylesheet("jquery.treegrid.css");
		}

		protected override void BeforeSubmit(AlraNixDataContext dc, AssetType assettype)
		{
			// A new type with no uploaded file at all is rejected; for an existing type the upload
			// is optional.
			if (Request.Form.Files.Count == 0 && assettype.Id == 0)
				throw new ArgumentException(ResourceHelper.GeneralResource("Asset.ImageUndefined"));

			if (Request.Form.Files["file16"] != null && Request.Form.Files["file16"].Length > 0)
			{
				var file = Request.Form.Files["file16"];
				var ententions = new[] { "jpg", "gif", "png", "bmp", "ico" };
				var fileName = Path.GetFileName(file.FileName);

				if (!LINQHelper.CheckExtentionValid(fileName, ententions))
				{
					throw new ArgumentException(string.Format(ResourceHelper.GeneralResource("Common.WrongFileExtention"),
																string.Join(", ", ententions)));
				}

				// The icon is saved under img/assets by its bare client file name, scaled to 16 by
				// 16, and only that name is kept on the entity.
				var serverPath = MapPath($"~/img/assets/{fileName}");
				assettype.Image16 = fileName;

				file.OpenReadStream()
					.ScaleImage(16, 16)
					.Save(serverPath);
			}
		}

		public void Designer(string tid)
		{
			TemplatePath = "~/views/assettype/designer.haml";
			LayoutPath = "none";

			ViewData["options"] = AssetTypeField.FileTypesValues;

			View(tid);
		}

		/// <summary>
		/// Clears each field's style, renumbers its sort order as "0|", "1|", … in enumeration
		/// order, and removes plain HTML fields (FieldTypeId 9).
		/// </summary>
		public void ResetSettings(string tid)
		{
			// A non-numeric id answers 404; a numeric id with no matching type makes Single throw.
			if (!int.TryParse(tid, out var id))
				throw new AlraNixWebException(404);

			using (var dc = new AlraNixDataContext())
			{
				var assetType = dc.AssetTypes.Single(a => a.Id == id);
				var del = new List<int>();
				var i = 0;
				foreach (var field in assetType.AssetTypeFields)
				{
					if (field.FieldTypeId == (int)Domain.FieldType.CustomHtml)
                    {
						del.Add(field.Id);
						// A plain HTML field is only collected for removal below; its style and
						// sort order are left untouched.
						continue;
					}
					
					var el = new XElement("style");
					field.StyleXml = el;
					// For fields A, HTML, B in that order, A gets "0|" and B gets "1|", because
					// the HTML field takes no number.
					field.SortOrder = $"{i++}|";
				}

				// The collected ids are removed in one call after the loop, and all changes are
				// submitted together.
				dc.AssetTypeFields.RemoveRange(dc.AssetTypeFields.Where(atf => del.Contains(atf.Id)));
				dc.SubmitChanges();
			}
		}

		public void Delete(string tid)
		{
			// Both the ids[] key and a numeric tid are required; otherwise the action returns
			// without output or changes.
			if (!Request.AllKeys().Contains("ids[]"))
				return;

			if (!int.TryParse(tid, out var id))
				return;

			var ids = Request.QueryForm("ids[]").GetIdsFromString();

			using (var dc = new AlraNixDataContext())
			{
				dc.AssetTypeFields.RemoveRange(dc.AssetTypeFields.Where(atf => ids.Contains(atf.Id)));

				// For each workflow rule linked to this type, DeleteRule receives the rule's link
				// count before this type's link row is removed from the rule.
				var wkfes = dc.WorkflowRuleAssetTypes.Where(wrtt => wrtt.AssetTypeId == id)
					.Select(wrtt => wrtt.WorkflowRule);

				foreach (var wkfe in wkfes)
				{
					wkfe.DeleteRule(dc, wkfe.WorkflowRuleAssetTypes.Count);
					wkfe.WorkflowRuleAssetTypes.Remove(wkfe.WorkflowRuleAssetTypes.SingleOrDefault(tt => tt.AssetTypeId == id));
				}

				// Service-level rules linked to the type are handled the same way as the workflow
				// rules above.
				var slas = dc.ServiceLevelRuleAssetTypes.Where(wrtt => wrtt.AssetTypeId == id)
					.Select(wrtt => wrtt.ServiceLevelRule);

				foreach (var sla in slas)
				{
					sla.DeleteRule(dc, sla.ServiceLevelRuleAssetTypes.Count);
					sla.ServiceLevelRuleAssetTypes.Remove(sla.ServiceLevelRuleAssetTypes.SingleOrDefault(tt => tt.AssetTypeId == id));
				}

				dc.SubmitChanges();
			}
		}
		/// <summary>
		/// Each deleted type loses all its fields and its rule link rows, with every linked rule
		/// first passed through DeleteRule; SubmitChanges is not called here.
		/// </summary>
		protected override void EntityDeleted(AlraNixDataContext dc, List<AssetType> deleted)
		{
			foreach(var assettype in deleted)
            {
				dc.AssetTypeFields.RemoveRange(assettype.AssetTypeFields);

				var wkfes = dc.WorkflowRuleAssetTypes.Where(wrtt => wrtt.AssetTypeId == assettype.Id)
				.Select(wrtt => wrtt.WorkflowRule);

				foreach (var wkfe in wkfes)
				{
					wkfe.DeleteRule(dc, wkfe.WorkflowRuleAssetTypes.Count);
					dc.WorkflowRuleAssetTypes.RemoveRange(wkfe.WorkflowRuleAssetTypes.Where(wrtt => wrtt.AssetTypeId == assettype.Id));
				}

				var slas = dc.ServiceLevelRuleAssetTypes.Where(wrtt => wrtt.AssetTypeId == assettype.Id)
					.Select(wrtt => wrtt.ServiceLevelRule);

				foreach (var sla in slas)
				{
					sla.DeleteRule(dc, sla.ServiceLevelRuleAssetTypes.Count);
					dc.ServiceLevelRuleAssetTypes.RemoveRange(sla.ServiceLevelRuleAssetTypes.Where(wrtt => wrtt.AssetTypeId == assettype.Id));
				}
			}

		}

		public override void List()
		{
            RegisterScript("jquery-ui.min.js", "assettype/list.js");
			RegisterStylesheet("assettype/list.css");
			base.List();
		}

		/// <summary>
		/// Sort orders 1, 2, 3… follow the posted order, and ids with no matching type use no
		/// number, so ids 5, 99, 7 with 99 missing give 5→1 and 7→2.
		/// </summary>
		public void SaveOrder()
		{
			var ids = Request.QueryForm("ids[]").GetIdsFromString();
			var sortOrder = 1;

			try
			{
				using (var dc = new AlraNixDataContext())
				{
					foreach (var id in ids)
					{
						var el = dc.AssetTypes.SingleOrDefault(s => s.Id == id);
						if (el != null)
						{
							el.SortOrder = sortOrder;
							sortOrder++;
						}
					}
					dc.SubmitChanges();
				}
			}

			catch(Exception e)
            {
				// After an error only the error result is rendered.
				RenderJson(new AJAXResult(e));
				return;
            }
			
			RenderJson(new AJAXResult());

		}
		/// <summary>
		/// Writes up to ten types for the query q as "Name|Id" lines ordered by SortOrder; an empty
		/// or missing q writes nothing.
		/// </summary>
		public void SearchIdName()
		{
			var identity = Principal.Identity as IAlraNixIdentity;

			if (string.IsNullOrEmpty(Request.QueryForm("q")))
				return;

			var searchString = Request.QueryForm("q").Trim();

			var assetTypes = SearchAssetTypes(identity, searchString);

			var stb = new StringBuilder();
			foreach (var at in assetTypes)
			{
				stb.AppendLine($"{at.Name}|{at.Id}");
			}
			
			Response.WriteAsync(stb.ToString()).Wait();
		}
		private AssetType[] SearchAssetTypes(IAlraNixIdentity identity, string searchString)
		{
			AssetType[] assetTypes = new AssetType[] { };
			using (var dc = new AlraNixDataContext())
			{
				// The specification's set is filtered by a dynamic LINQ string from the helper,
				// with the trimmed text as its parameter.
				var query = dc.AssetTypes.Where(AssetTypeSpecification.AllAssetTypes(dc).Predicate).AsQueryable();
				string queryString = LINQHelper.GenerateSearchString(typeof(AssetType), null);

				assetTypes = query.Where(queryString, searchString)
								.OrderBy(e => e.SortOrder)
								.Take(10).ToArray();
			}

			return assetTypes;
		}

		public void Select()
		{
			ViewData["selectmode"] = Request.QueryForm("selectmode") ?? "";
			LayoutPath = "~/views/layouts/popup.haml";
			TemplatePath = "~/views/assettype/select.haml";

			RegisterScript("assettype/select.js");

			using (var dc = new AlraNixDataContext())
			{
				ViewData["assetTypes"] = dc.AssetTypes.Where(at => !at.IsArchive).OrderBy(at => at.SortOrder).ToList();
				RenderView();
			}
		}
	}
}

/*
 * Manages the single profile that controls how assets are synchronised with Zabbix. The controller
 * also handles the profile's software list, where items can be marked as assets, renamed, and
 * grouped. Opening the profile fills ViewData with the profile's Zabbix templates and inventory
 * numbers. Saving writes back the template selection, the inventory numbers and the update-fields
 * flag, and can queue a one-time hint about manual synchronisation in the session. The software
 * actions take the profile id from the request and open their own data context. Attach and Dettach
 * first save their changes, then delete groups left without children in a fresh context, then
 * redraw the list through RenderSoftware.
 */
namespace AlraNix.Mvc.Controllers
{
	using System;
	using System.Collections.Generic;
	using Microsoft.AspNetCore.Http;
	using Microsoft.EntityFrameworkCore;
	using System.Globalization;
	using System.Linq;
	using System.Text;
	using System.Web;
	using AlraNix.Common;
	using AlraNix.Common.ActionResult;
	using AlraNix.Common.Helpers;
	using AlraNix.Domain.Models;
	using AlraNix.Security;
	using AlraNix.Web.Infrastructure.Controller;
	using AlraNix.Zabbix.Helpers;
	using AlraNix.Zabbix.ZabbixAPI;

	/// <summary>
	/// Контроллер "Профиль синхронизации ОС с Zabbix"
	/// </summary>
	[AllowedRole("editassets")]
	public class AssetZabbixProfileController : EntityListController<AssetZabbixProfile, AlraNixDataContext>
	{
		/// <summary>
		/// Открывает профиль, а если его нет - создает новый
		/// </summary>
		public void View()
		{
			using (var dc = new AlraNixDataContext())
			{
				// Only the first stored profile is considered, so the table is treated as holding
				// at most one profile.
				var profile = dc.AssetZabbixProfiles.FirstOrDefault();
				if (profile == null)
				{
					this.Create();
				}
				else
				{
					this.View(profile.Id.ToString(CultureInfo.InvariantCulture));
				}
			}
		}

		/// <summary>
		/// Handles the Loaded event of the EntityController control.
		/// </summary>
		/// <param name="dc">The data context.</param>
		/// <param name="entity">The entity.</param>
		protected override void EntityLoaded(AlraNixDataContext dc, AssetZabbixProfile entity)
		{
			this.RegisterScript("jquery.multipleselect.js", "zabbixprofile/profile.js", "jquery.autocomplete.js");
			this.RegisterStylesheet("zabbixprofile/profile.css", "autocomplete/autocomplete.css");
			// These template ids are reused below to pick out the selected templates from the full
			// Zabbix list.
			var selectedTemplate = entity.AssetZabbixProfileTemplates.Select(t=> t.TemplateId).ToArray();
			this.ViewData["selectedtemplates"] = selectedTemplate;

			try
			{
				this.ViewData["zabbixtemplates"] = ZabbixModelHelper.GetTemplates(entity.Id).ToList();
				this.ViewData["selectedzabbixtemplates"] = ZabbixModelHelper.GetTemplates(entity.Id).Where(t => selectedTemplate.Contains(t.Id)).ToList();

				var templates = entity.AssetZabbixProfileTemplates.ToList();
				this.ViewData["inventorynumbers"] = templates;
				// The "do not synchronise fields" box shows as checked only when no template has
				// UpdateFields set. With no templates at all, All returns true, so the box is
				// checked.
				this.ViewData["dontsynchronizefields"] = templates.All(e => !e.UpdateFields);
			}
			catch (Exception e)
			{
				// Only the first exception is kept, so an earlier error is not replaced by this
				// one.
				if (this.ViewData.Exceptions.Count == 0)
					this.ViewData.Exceptions.Add(e);
			}

			base.EntityLoaded(dc, entity);
		}

		/// <summary>
		/// Обработка редиректа из-за ошибки, если нужно - вывод сообщения о ручной синхронизации
		/// </summary>
		/// <param name="entityid">Id объекта для вывода инфо</param>
		public override void View(string entityid)
		{
			// Reads the hint that BeforeSubmit put in the session and removes it straight away, so
			// the message appears on one page load only.
			this.ViewData["manualHint"] = this.Session.GetString("hint");
			this.Session.Remove("hint");
			base.View(entityid);
		}

		/// <summary>
		/// Перед submit проставляем попапы о ручном обновлении и сохраняем шаблоны
		/// </summary>
		/// <param name="dc">Контекст</param>
		/// <param name="entity">Сущность</param>
		protected override void BeforeSubmit(AlraNixDataContext dc, AssetZabbixProfile entity)
		{
			// The hint is queued only for an existing profile that needs manual sync, and only
			// when the form's showhint value is "true" in any letter case.
			if (entity.Id != 0 && entity.ManualSyncRequired && !string.IsNullOrEmpty(this.Request.QueryForm("showhint")) && this.Request.QueryForm("showhint").ToLower() == "true")
				this.Session.SetString("hint", ResourceHelper.GeneralResource("Asset.ManualHint"));
			this.SaveSelectedTemplates(dc, entity);
			this.SaveInventoryNumber(dc, entity);
			// Fields are synchronised unless the form sends exactly "True". For example, a missing
			// value or "true" in lower case both give updateFields = true.
			var updateFields = string.IsNullOrEmpty(this.Request.QueryForm("dontsynchronizefields")) || this.Request.QueryForm("dontsynchronizefields") != "True";
			// Every template of the profile gets the same flag, so this one form value sets
			// UpdateFields for all of them.
			foreach (var e in entity.AssetZabbixProfileTemplates.Where(e=> e.UpdateFields != updateFields))
			{
				e.UpdateFields = updateFields;
			}
		}
		/// <summary>
		/// Сохраняет выбранных шаблонов для профиля с ID entity.Id
		/// </summary>
		/// <param name="dc">Контекст</param>
		/// <param name="entity">Сущность</param>
		private void SaveSelectedTemplates(AlraNixDataContext dc, AssetZabbixProfile entity)
		{
			var ids = AlraNix.Common.Helpers.RequestHelper.GetIdsFromString(this.Request.QueryForm("templatesids"));

			// Makes the profile's template rows match the ids from the "templatesids" field, keyed
			// on TemplateId.
			entity.AssetZabbixProfileTemplates.UpdateEntitySet<AssetZabbixProfileTemplate, AlraNixDataContext>(
				"TemplateId", ids, dc);
		}

		#region используем в синхронизации ОС
		/// <summary>
		/// Переключает признак ОС у ПО или группы либо переименовывает элемент
		/// </summary>
		public void UseInSync()
		{
			int profileId, id;
			string name = this.Request.QueryForm("name");
			string action = this.Request.QueryForm("action");
			int.TryParse(this.Request.QueryForm("id"), out profileId);
			int.TryParse(this.Request.QueryForm("dbid"), out id);
			// A missing or non-numeric id parses to 0 and ends the request without any response
			// body.
			if (profileId == 0)
				return;

			using (var dc = new AlraNixDataContext())
			{
				var profile = dc.AssetZabbixProfiles.FirstOrDefault(p => p.Id == profileId);
				if (profile == null) return;
				switch (action)
				{
					case "addremove":
						var element = profile.AssetZabbixProfileSoftwares.FirstOrDefault(s => s.Id == id);
						if (element == null)
							break;
						// A null IsAsset counts as false, so the first toggle sets it to true.
						element.IsAsset = !element.IsAsset.GetValueOrDefault();

						// Toggling a group sets the same IsAsset value on each child, which
						// overwrites any flags the children had set on their own.
						if (element.IsGroup)
							foreach (var softElement in element.Software)
								softElement.IsAsset = element.IsAsset;

						dc.SubmitChanges();
						this.RenderJson(new AJAXResult {IsOK = true, Id = element.Id.ToString(CultureInfo.InvariantCulture)});
						break;
					case "changename":
						// JSON is written only on success. An unknown action, an unknown id, or a
						// non-positive id leaves the response empty.
						if (id <= 0)
							break;
						var item = profile.AssetZabbixProfileSoftwares.FirstOrDefault(s => s.Id == id);
						if (item == null)
							break;
						item.Name = name;
						dc.SubmitChanges();
						this.RenderJson(new AJAXResult {IsOK = true, Id = item.Id.ToString(CultureInfo.InvariantCulture)});
						break;
				}
			}
		}

		/// <summary>
		/// Загружает окно добавления к группе ПО
		/// </summary>
		public void LoadAttachDialog()
		{
			int profileId;
			int.TryParse(this.Request.QueryForm("id"), out profileId);
			if (profileId == 0)
				return;
			using (var dc = new AlraNixDataContext())
			{
				var profile = dc.AssetZabbixProfiles.FirstOrDefault(p => p.Id == profileId);
				if (profile == null) return;
				this.ViewData["existedgroups"] =
					profile.AssetZabbixProfileSoftwares.Where(s => s.IsGroup).ToList();
				
					// With no layout, groups.haml is rendered as a bare fragment for the dialog.
					this.LayoutPath = null;
				this.TemplatePath = "~/views/assetzabbixprofile/groups.haml";
				this.RenderView();
			}
		}

		/// <summary>
		/// Присоединяет ПО к группе
		/// </summary>
		public void Attach()
		{
			int profileId;
			int.TryParse(this.Request.QueryForm("id"), out profileId);
			if (profileId == 0)
				return;
			string name = this.Request.QueryForm("name");
			if (string.IsNullOrEmpty(name))
				return;
			string[] sids = string.IsNullOrEmpty(this.Request.QueryForm("sids")) ? new string[0] : this.Request.QueryForm("sids").Split(',');
			if (!sids.Any())
				return;
			using (var dc = new AlraNixDataContext())
			{
				var profile = dc.AssetZabbixProfiles.FirstOrDefault(p => p.Id == profileId);
				if (profile == null) return;
				// Groups are matched by exact name within this profile, so sending an existing
				// group's name adds the items to that group.
				var group = profile.AssetZabbixProfileSoftwares.FirstOrDefault(s => s.IsGroup && s.Name == name);
				if (group == null)
				{
					group = new AssetZabbixProfileSoftware
					{
						IsGroup = true,
						Name = name,
						IsAsset = true
					};
					profile.AssetZabbixProfileSoftwares.Add(group);
					// The new group is saved at once so that group.Id holds its stored key before
					// the children below point ParentId at it.
					dc.SubmitChanges();
				}

				foreach (string sid in sids)
				{
					// Each sid is a Zabbix software name. A name not yet in the profile becomes a
					// new non-group row. A row that already sits in another group is moved to this
					// one.
					var soft = profile.AssetZabbixProfileSoftwares.FirstOrDefault(s => s.ZabbixName == sid);
					if (soft == null)
					{
						soft = new AssetZabbixProfileSoftware
						{
							AssetZabbixProfile = profile,
							IsGroup = false,
							ZabbixName = sid
						};
						profile.AssetZabbixProfileSoftwares.Add(soft);
					}
					soft.ParentId = group.Id;
				}
				dc.SubmitChanges();
			}

			// A fresh context reloads the relations after the save above, so groups emptied by
			// moving their items are seen as empty and deleted.
			using (var dc = new AlraNixDataContext())
			{
				var profile = dc.AssetZabbixProfiles.FirstOrDefault(p => p.Id == profileId);
				if (profile == null) return;
				// грохаем группы без ПО
				dc.AssetZabbixProfileSoftwares.DeleteAllOnSubmit(profile.AssetZabbixProfileSoftwares.Where(s => s.IsGroup && (s.Software == null || s.Software.Count == 0)));
				dc.SubmitChanges();
			}
			// Redraws the list using the id and page values from this same request.
			this.RenderSoftware();
		}
		/// <summary>
		/// Выводит список ПО
		/// </summary>
		public void RenderSoftware()
		{
			int profileId;
			int.TryParse(this.Request.QueryForm("id"), out profileId);
			int page;
			int.TryParse(this.Request.QueryForm("page"), out page);
			if (profileId == 0)
				return;

			using (var dc = new AlraNixDataContext())
			{
				var profile = dc.AssetZabbixProfiles.FirstOrDefault(p => p.Id == profileId);
				if (profile == null) return;
				this.ViewData["entity"] = profile;

				this.LayoutPath = null;
				this.TemplatePath = "~/views/assetzabbixprofile/_software.haml";

				// Sort order is groups first, then assets, then by Name, falling back to
				// ZabbixName when Name is empty.
				var software =
					dc.AssetZabbixProfileSoftwares
						.OrderByDescending(zs=> zs.IsGroup)
						.ThenByDescending(zs => zs.IsAsset)
						.ThenBy(sz => sz.Name == "" ? sz.ZabbixName : sz.Name);
				// Only top-level rows, those with no Parent, are paged. The ordered ids fix which
				// rows land on each page.
				var ids = software.Where(s => s.Parent == null).Select(s => s.Id).ToArray(); 

				int maxcount = software.Count(s => s.Parent == null);
				// Pages hold 1000 rows. For example, 2500 top-level rows give 2500 / 1000 + 1 = 3
				// pages.
				int pagecount = (maxcount / 1000) + 1;
				this.ViewData["Page"] = 1;
				if (page != 0)
					this.ViewData["Page"] = page;
				int pageindex = (int)this.ViewData["Page"];

				// Only the last page takes the remainder. With 2500 rows, page 3 gets 2500 % 1000
				// = 500 rows starting at index 2000, and every other page gets 1000.
				int counter = pageindex == pagecount ? maxcount % 1000 : 1000;
				var zabbixSoftware = new List<AssetZabbixProfileSoftware>();
				// Page rows are consecutive entries of ids, which covers every top-level row in the
				// sort order. Page 2, for example, starts at index 1000.
				int startingNumber = (pageindex - 1) * 1000;
				for (int i = 0; i < counter; i++)
				{
					// Each row is loaded with its own query by id, which keeps the sort order of
					// ids.
					zabbixSoftware.Add(dc.AssetZabbixProfileSoftwares.First(s => s.Id == ids[startingNumber + i]));
				}
				this.ViewData["zabbixsoftware"] = zabbixSoftware;
				this.ViewData["PageSize"] = 1000;
				this.ViewData["Count"] = maxcount;
				this.ViewData["PageCount"] = pagecount;
				this.ViewData["CountOnPage"] = counter;
				this.RenderView();
			}
		}

		/// <summary>
		/// Метод для автокомплита групп
		/// </summary>
		/// <param name="id">ID профиля к которому принадлежат группы</param>
		public void FindGroups(string id)
		{
			int profileId;
			int.TryParse(id, out profileId);
			if (profileId == 0) return;

			if (string.IsNullOrEmpty(this.Request.QueryForm("q")))
				return;

			// Spaces become LIKE wildcards. For example, "office suite" becomes "%office%suite%",
			// which also matches text between the words.
			string search = string.Format("%{0}%", this.Request.QueryForm("q").Replace(' ', '%'));

			using (var dc = new AlraNixDataContext())
			{
				var sb = new StringBuilder();
				var softs = dc.AssetZabbixProfileSoftwares.Where(s => s.ProfileId == profileId && s.IsGroup && EF.Functions.Like(s.Name, search));
				foreach (var row in softs)
				{
					// Each matching group name is written as one line holding the HTML-encoded
					// name twice, separated by "|".
					sb.AppendLine(string.Format("{0}|{0}", HttpUtility.HtmlEncode(row.Name)));
				}
				this.Response.WriteAsync(sb.ToString()).Wait();
			}
		}

		/// <summary>
		/// Метод открепляет ПО от групп
		/// </summary>
		public void Dettach()
		{
			int profileId;
			int.TryParse(this.Request.QueryForm("id"), out profileId);
			if (profileId == 0)
				return;
			string[] sids = string.IsNullOrEmpty(this.Request.QueryForm("sids")) ? new string[0] : this.Request.QueryForm("sids").Split(',');
			if (!sids.Any())
				return;
			bool remove;
			// Only "true" or "True" parse as true. Any other value, or none, means the items are
			// moved out of their group rather than deleted.
			bool.TryParse(this.Request.QueryForm("remove"), out remove);

			using (var dc = new AlraNixDataContext())
			{
				var profile = dc.AssetZabbixProfiles.FirstOrDefault(p => p.Id == profileId);
				if (profile == null) return;

				// Only items that are currently in a group are affected. Sids for top-level items
				// are ignored.
				foreach (var zsoftware in profile.AssetZabbixProfileSoftwares.Where(s => sids.Contains(s.ZabbixName) && s.ParentId != null))
				{
					if (!remove)
					  zsoftware.ParentId = null;
					else
						dc.AssetZabbixProfileSoftwares.DeleteOnSubmit(zsoftware);
				}
				dc.SubmitChanges();
			}
			using (var dc = new AlraNixDataContext())
			{
				var profile = dc.AssetZabbixProfiles.FirstOrDefault(p => p.Id == profileId);
				if (profile == null) return;
				// грохаем группы без ПО
				dc.AssetZabbixProfileSoftwares.DeleteAllOnSubmit(profile.AssetZabbixProfileSoftwares.Where(s => s.IsGroup && (s.Software == null || s.Software.Count == 0)));
				dc.SubmitChanges();
			}
			this.RenderSoftware();
		}
		
		#endregion

		/// <summary>
		/// Form keys look like "inventory" followed by a template id. For example, "inventory12"
		/// sets InventoryNumber on the profile's template whose TemplateId is 12.
		/// </summary>
		public void SaveInventoryNumber(AlraNixDataContext dc, AssetZabbixProfile profile)
		{
			foreach (var key in this.Request.AllKeys().Where(key => key.StartsWith("inventory")))
			{
				int templateId;
				int.TryParse(key.Replace("inventory", ""), out templateId);
				// A key whose suffix does not parse to a non-zero number ends the whole method, so
				// any later inventory keys are skipped.
				if (templateId == 0)
					return;
				var inventoryNumber = this.Request.QueryForm(key);
				if(profile == null)
					return;
				var template = profile.AssetZabbixProfileTemplates.FirstOrDefault(ti => ti.TemplateId == templateId);
				// An id that is not among the profile's templates is silently ignored.
				if (template != null)
					template.InventoryNumber = inventoryNumber;
			}
		}
	}
}

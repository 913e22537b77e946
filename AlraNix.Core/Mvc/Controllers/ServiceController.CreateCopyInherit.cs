/*
 * Formats service rows for HTML and Excel tables, prepares tree or table view data, and handles
 * creating child services, copying services and pushing a parent's settings down to its
 * descendants. FormatRow turns each visible column into a template string with {@Field}
 * placeholders, and chooses indentation and archive styling from the Tree flag and the "Action"
 * view value. CustomInit picks tree or table mode from filter, search and stored state, and in
 * select modes collects service ids for disabled checkboxes. InheritService reads copy flags from
 * the request and passes them to GetParent, which walks the child tree recursively, runs each
 * enabled Copy step and submits once per child.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using SqlException = System.Data.Common.DbException;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using System.Web;

using AlraNix.Common;
using AlraNix.Common.ActionResult;
using AlraNix.Common.Helpers;
using AlraNix.Common.Table;
using AlraNix.Domain.Models;
using AlraNix.Domain.Services;
using AlraNix.Domain.Specifications;
using AlraNix.Domain.ViewModels;
using AlraNix.Mvc.ViewHelpers;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.Controller;

namespace AlraNix.Mvc.Controllers {
	/// <summary>
	/// Контроллер служб
	/// </summary>
	public partial class ServiceController : TableController<AlraNixDataContext, Service> {
						
		/// <summary>
		/// Отформатировать объект.
		/// </summary>
		protected override NameValueCollection FormatRow(object _entity)
		{
			// The cast throws InvalidCastException unless the row object is a ServiceDetails.
			ServiceDetails entity = (ServiceDetails)_entity;
			// Values stored here are templates, not final text: placeholders such as {@Name} or
			// {@FullName} are left for later per-row substitution.
			NameValueCollection rowModel = new NameValueCollection();

			// When the bool is passed to string.Format it becomes "True" or "False", so the CSS
			// class comes out as divisarchiveTrue or divisarchiveFalse.
			bool isArchive = entity.IsArchive;

			foreach( Column column in VisibleColumns ) {
				// Upper-casing with the invariant culture lets "name", "Name" and "NAME" all match
				// the same case label.
				string name = column.Id.ToUpperInvariant();

				switch( name ) {
					case "NAME":
						string str;

						// Excel output is chosen by the presence of the "excel" key alone; its
						// value is never read.
						if (ViewData.ContainsKey("excel"))
						{
							// Строки в excel
							if (Tree || ViewData["Action"].ToString() == "select" || ViewData["Action"].ToString() == "selectlist") {
								// Добавляем в название пробелы в зависимости от глубины
								str = string.Empty;
								// The loop runs Level+1 times but adds nothing for i == 0, so the
								// prefix is four spaces per level. For example, Level 2 gives 8
								// spaces, and Level 0 gives no prefix.
								if (entity.Level > 0) {
									for (int i = 0; i <= entity.Level; i++) {
										str = i == 0 ? str : str + "    ";
									}
								}
								// In hierarchical Excel output the indentation is placed before
								// the column's ExcelFormat, and {@Name} is kept.
								rowModel[column.Id] = str + column.ExcelFormat;
							} else {
								// plain list
								rowModel[column.Id] = column.ExcelFormat.Replace("{@Name}", "{@FullName}");
							}
						} else {
							// In HTML, tree and select views indent with a spacer image that is 15
							// px wide per level, followed by a children icon. For example, Level 3
							// gives a 45 px spacer and Level 0 gives no images.
							if (Tree || ViewData["Action"].ToString() == "select" || ViewData["Action"].ToString() == "selectlist") {
								str = (entity.Level == 0)
									? ""
									: string.Format("<img src=\"img/_.gif\" width=\"{0}\" height=\"1\" /><img src=\"img/children.png\"/>",
									 entity.Level * 15);

								// The span carries the entity Id as its element id and the archive
								// flag in its class, and wraps the column's Format template.
								rowModel[column.Id] = str + string.Format("<span id=\"{2}\" class=\"divisarchive{0} \">{1}</span>",
								 isArchive, column.Format, entity.Id);
							} else {
								// plain list
								rowModel[column.Id] = string.Format("<span class=\"divisarchive{0}\">{1}</span>", isArchive, column.Format.Replace("{@Name}", "{@FullName}"));
							}
						}

						break;

						// The CODE column falls back to the placeholder "{@" + column.Id + "}"
						// when no format is set.
						case "CODE":
						if (!ViewData.ContainsKey("excel"))
						{
							rowModel[column.Id] = rowModel[column.Id] = column.Format ?? "{@" + column.Id + "}";
							// Archived rows are wrapped in an archivetext span only in tree and
							// select views. Plain-list HTML keeps the bare template.
							if ((Tree || ViewData["Action"].ToString() == "select" || ViewData["Action"].ToString() == "selectlist") && isArchive)
							{
								rowModel[column.Id] = "<span class=\"archivetext\">" + rowModel[column.Id] + "</span>";
							}
						}
						else
						{
							// Excel output uses ExcelFormat, or the default placeholder when it is
							// null, with no archive wrapping.
							rowModel[column.Id] = column.ExcelFormat == null ? "{@" + column.Id + "}" : column.ExcelFormat;
						}
						break;
					default:
						// Other columns use the same rule: Format for HTML and ExcelFormat for
						// Excel, each falling back to "{@" + column.Id + "}".
						rowModel[column.Id] = ViewData.ContainsKey("excel") == false ?
							(column.Format == null ? "{@" + column.Id + "}" : column.Format)
						 : (column.ExcelFormat == null ? "{@" + column.Id + "}" : column.ExcelFormat);
						break;
				}
			}

			// The primary key placeholder is added even when that column is hidden, so each row
			// still carries its key. If there are no visible columns, All returns true and the key
			// is added.
			if (string.IsNullOrEmpty(PrimaryKey) == false && VisibleColumns.All(vc => vc.Id != PrimaryKey))
				rowModel[PrimaryKey] = "{@" + PrimaryKey + "}";
			// The RowClass placeholder is emitted only when the table declares row classes.
			if (HasRowClass)
				// Добавить имя класса строки.
				rowModel["RowClass"] = "{@RowClass}";

			// Only the "select" action passes the addSelectedServices onclick template to
			// TableRowFormatHelper.AddLinksToCell; "selectlist" rows get no such links.
			if (ViewData["Action"].ToString() == "select")
			{
				TableRowFormatHelper.AddLinksToCell(rowModel, VisibleColumns, ViewData, "", "onclick=\"return addSelectedServices({0})\"");
			}

			return rowModel;
		}

		/// <summary>
		/// Обновляет дерево
		/// </summary>
		public void UpdateTreeList() {
			// The context is disposed at the end of the using block, after RenderView has run.
			using (AlraNixDataContext dc = new AlraNixDataContext())
			{
				// "expandedIds" is a comma-separated list of ints. A missing parameter gives an
				// empty list, while an empty or non-numeric entry such as "1,,2" makes
				// Convert.ToInt32 throw FormatException.
				string expandedIdsString = RequestHelper.QueryForm(Request, "expandedIds");
				List<int> expandedIds = new List<int>();

				if (expandedIdsString != null)
				{
					expandedIds.AddRange(expandedIdsString.Split(',').Select(i => Convert.ToInt32(i)));
				}

				var rootServices = new List<Service>();
				// For each service that ServiceByUser lets this user see, the code climbs Parent
				// links to the top ancestor. Contains stops a root being added twice when several
				// visible services share it, and roots keep first-seen order.
				foreach (Service service in dc.Services.Where(ServiceSpecification.ServiceByUser(dc, Identity.Id).Predicate))
				{
					Service root = service;
					while (root.Parent != null)
						root = root.Parent;

					if (!rootServices.Contains(root))
						rootServices.Add(root);
				}

				ViewData["rootServices"] = rootServices;

				// The flag is set only for the editownservices role; otherwise the key is absent
				// rather than false.
				if ((Principal).IsInRole("editownservices"))
				{
					ViewData["editownservices"] = true;
				}

				ViewData["uId"] = Identity.Id;
				ViewData["expandedIds"] = expandedIds;

				// Renders only the tree template, with LayoutPath cleared.
				TemplatePath = "~/views/service/_treelist.haml";
				LayoutPath = "";
				RenderView();
			}
		}

		/// <summary>
		/// Both paths end in base.CustomInit. The select path calls it early and returns, which
		/// skips the tree and table setup below.
		/// </summary>
		protected override void CustomInit(AlraNixDataContext dc)
		{
			// tb_mode: отображать списком или деревом: tree / table
			string tableMode = State["tb_mode"];

			// Фильтр применяется, если есть признак FilterApplied или параметр Search содержит слово и есть один из выбранных фильтров
			if ((ViewData.Contains("FilterApplied") ? Convert.ToBoolean(ViewData["FilterApplied"]) :
					(ViewData.Contains("Search") && ViewData["Search"] != null && !string.IsNullOrEmpty(ViewData["Search"].ToString())))
				|| (tableMode != null &&  tableMode == "table")) {
				// When the FilterApplied key exists, its boolean value alone decides and Search is
				// ignored. A stored tb_mode of "table" also keeps table mode.
				State["tb_mode"] = "table";
			} else {
				State["tb_mode"] = "tree";
			}

			// Загрузка фильтра
			string filterSetting = Request.Cookies["tb_taskfiltersetting"];

			// The second argument tells SetCurrentSetting whether the tb_taskfiltersetting cookie
			// was present. An absent cookie is passed as an empty string.
			Domain.Models.Filter.SetCurrentSetting(dc, ViewData, filterSetting != null, filterSetting ?? string.Empty, Identity.Id, true);


			// Для выбора служб
			if (ViewData["Action"].ToString() == "select" || ViewData["Action"].ToString() == "selectlist")
			{
				// egid is reused for the category id below.
				int userid, egid, fid, cid;

				// Select views always render as a table, whatever mode was chosen above.
				State["tb_mode"] = "table";
				ViewData["mode"] = "table";

				// Выбор уже ранее выбранных служб
				if (State["tb_userid"] != null && int.TryParse(State["tb_userid"], out userid))
				{
					// Выбор доступных служб для пользователя
					_userServices = dc.ServiceUserSimplyViews.Where(s => s.UserId == userid).Select(s => s.ServiceId).Distinct().ToList();
					// Each block below overwrites disabledCheckboxes. If several State keys parse,
					// the last one wins, in the order user, executor group, category, folder,
					// company.
					ViewData["disabledCheckboxes"] = _userServices;
				}

				if (State["tb_executorgroupid"] != null && int.TryParse(State["tb_executorgroupid"], out egid))
				{
					ViewData["disabledCheckboxes"] = dc.ServiceExecutorGroups.Where(e => e.ExecutorGroupId == egid).Select(e => e.ServiceId).ToList();
				}
				
				if (State["tb_categoryid"] != null && int.TryParse(State["tb_categoryid"], out egid))
				{
					ViewData["disabledCheckboxes"] = dc.ServiceCategories.Where(e => e.CategoryId == egid).Select(e => e.ServiceId).ToList();
				}
				
				if (State["tb_kbfolderid"] != null && int.TryParse(State["tb_kbfolderid"], out fid)) {
					// Folder permissions with a null ServiceId are excluded, so only service-bound
					// entries are listed.
					_folderServices = dc.KBFolderPermissions.Where(f => f.FolderId == fid && f.ServiceId != null).Select(f => f.ServiceId).ToList();
					ViewData["disabledCheckboxes"] = _folderServices;
				}

				if (State["tb_companyid"] != null && int.TryParse(State["tb_companyid"], out cid))
				{
					_companyServices = dc.ServiceCompanies.Where(sc => sc.CompanyId == cid).Select(sc => sc.ServiceId).ToList();
					ViewData["disabledCheckboxes"] = _companyServices;
				}

				// archive — разделитель в списке активных/архивных служб
				ViewData["archiveIds"] = dc.Services.Where(s => s.IsArchive).Select(s => s.Id).ToList();

				// Any non-empty "nolayout" value switches to the bare select table template.
				if (string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "nolayout")) == false)
					TemplatePath = "~/views/_table/tableselect.haml";
				
				// The return keeps select views away from the tree-root query and template choices
				// that follow.
				base.CustomInit(dc);
				return;
			}

			// Кастомные колонки
			if (string.IsNullOrEmpty(State["tb_custom_mode"]) == false) {
				// Any non-empty tb_custom_mode turns on the custom-column flag.
				ViewData["column_tb_mode"] = true;
			}

			if (Tree)
			{
				ViewData["istree"] = true;
				ViewData["mode"] = "tree";

				if (string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "nolayout")) == false)
					TemplatePath = "~/views/service/_treelist.haml";

				// Builds the same deduplicated list of top-level ancestors as UpdateTreeList, for
				// the user's visible services.
				var rootServices = new List<Service>();
				foreach (Service service in dc.Services.Where(ServiceSpecification.ServiceByUser(dc, Identity.Id).Predicate))
				{
					Service root = service;
					while (root.Parent != null)
						root = root.Parent;

					if (!rootServices.Contains(root))
						rootServices.Add(root);
				}

				ViewData["rootServices"] = rootServices;
				// An empty expandedIds list makes the initial tree render fully collapsed.
				ViewData["expandedIds"] = new List<int>();	// no auto expand
			}
			else
			{
				ViewData["mode"] = "table";

				// With "nolayout" set, table mode renders only the table-list fragment.
				if (string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "nolayout")) == false)
					TemplatePath = "~/views/service/_tablelist.haml";
			}

			base.CustomInit(dc);
		}

		#region Дочерняя, копирование и наследование служб
		/// <summary>
		/// Создание дочерней службы
		/// </summary>
		public void CreateChildService()
		{
			// newId stays 0 unless CopySettings assigns it.
			int id = 0, newId = 0;

			// A missing or non-integer id makes the method return without issuing any redirect.
			if (string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "id")) || !int.TryParse(RequestHelper.QueryForm(Request, "id"), out id))
				return;

			string newName = RequestHelper.QueryForm(Request, "newname");
			if (string.IsNullOrEmpty(newName))
				RedirectToAction("view", new[] { id.ToString() });

			string newCode = RequestHelper.QueryForm(Request, "newcode");
			if (string.IsNullOrEmpty(newCode))
				RedirectToAction("view", new[] { id.ToString() });

			// Convert.ToBoolean accepts only "true" or "false", in any case; any other non-empty
			// value throws FormatException.
			bool isChild = !string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "copysettings")) && Convert.ToBoolean(RequestHelper.QueryForm(Request, "copysettings"));
			bool isMoveTasks = !string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "movetasks")) && Convert.ToBoolean(RequestHelper.QueryForm(Request, "movetasks"));

			if (isChild)
			{
				try
				{
					// Any exception from the copy leads to a redirect to the original service's
					// view, with errorchildname=true appended to the id argument.
					CopySettings(false, id, newName, newCode, null, out newId, true);
				}
				catch (Exception)
				{
					RedirectToAction("view", new[] { string.Format("{0}?errorchildname=true", id) });
				}

				// If exceptions were recorded in ViewData, the method returns before any later
				// redirect.
				if (ViewData.Exceptions.Count > 0)
					return;

				// When tasks are not moved, the flow goes to the view of the newly created
				// service.
				if (isMoveTasks == false)
					RedirectToAction("view", new[] { newId.ToString() });
			}

			if (isMoveTasks)
			{
				// newId is 0 when no copy was made, because copysettings was false or the copy set
				// nothing.
				if (newId == 0)
					RedirectToAction("view", new[] { id.ToString() });

				// The new service id is passed first and the original id second.
				MoveTasks(newId, id);

				if (ViewData.Exceptions.Count > 0)
					return;

				RedirectToAction("view", new[] { newId.ToString() });
			}

			// Переход на создание службы.
			RedirectToAction(string.Format("create?parentid={0}&name={1}&code={2}&backtoparent=true", id, HttpUtility.UrlEncode(newName), HttpUtility.UrlEncode(newCode)));
		}

		/// <summary>
		/// Копирование службы
		/// </summary>
		public void CopyService()
		{
			// Same flow as CreateChildService, but CopySettings gets true as its first argument
			// and is not wrapped in try/catch, so its exceptions propagate. The final create
			// redirect leaves parentid empty when settings were copied and uses the original id
			// otherwise.
			int id = 0, newId = 0;

			if (string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "id")) || !int.TryParse(RequestHelper.QueryForm(Request, "id"), out id))
				return;

			string newName = RequestHelper.QueryForm(Request, "newname");
			if (string.IsNullOrEmpty(newName))
				RedirectToAction("view", new[] { id.ToString(System.Globalization.CultureInfo.InvariantCulture) });

			string newCode = RequestHelper.QueryForm(Request, "newcode");
			if (string.IsNullOrEmpty(newCode))
				RedirectToAction("view", new[] { id.ToString(System.Globalization.CultureInfo.InvariantCulture) });

			bool isCopySettings = !string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "copysettings")) && Convert.ToBoolean(RequestHelper.QueryForm(Request, "copysettings"));
			bool isMoveTasks = !string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "movetasks")) && Convert.ToBoolean(RequestHelper.QueryForm(Request, "movetasks"));

			if (isCopySettings)
			{
				CopySettings(true, id, newName, newCode, null, out newId, true);

				if (ViewData.Exceptions.Count > 0)
					return;
				
				if (isMoveTasks == false)
					RedirectToAction("view", new[] { newId.ToString(System.Globalization.CultureInfo.InvariantCulture) });
			}

			if (isMoveTasks)
			{
				if (newId == 0)
					RedirectToAction("view", new[] { id.ToString(System.Globalization.CultureInfo.InvariantCulture) });

				// Task moving runs only after the copy step, so it can use the id that
				// CopySettings returned.
				MoveTasks(newId, id);

				if (ViewData.Exceptions.Count > 0)
					return;

				RedirectToAction("view", new[] { newId.ToString(System.Globalization.CultureInfo.InvariantCulture) });
			}

			// Перенаправляем на создание службы.
			RedirectToAction(string.Format("create?parentid={0}&name={1}&code={2}&backtoparent=true",
			                               isCopySettings ? null : id.ToString(System.Globalization.CultureInfo.InvariantCulture),
			                               HttpUtility.UrlEncode(newName),
			                               HttpUtility.UrlEncode(newCode)));
		}

		/// <summary>
		/// Наследование структуры дочернией службой
		/// </summary>
		public void InheritService()
		{
			// A missing or non-integer id makes the method return with no response.
			int originalId = 0;

			if (string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "id")) || !int.TryParse(RequestHelper.QueryForm(Request, "id"), out originalId)) return;

			// Each request flag turns on one Copy step in GetParent. An absent flag means false,
			// and any value other than true or false throws FormatException.
			bool adminSettings = !string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "generalsettings")) && Convert.ToBoolean(RequestHelper.QueryForm(Request, "generalsettings"));
			bool categories = !string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "categories")) && Convert.ToBoolean(RequestHelper.QueryForm(Request, "categories"));
			bool tasktypes = !string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "tasktypes")) && Convert.ToBoolean(RequestHelper.QueryForm(Request, "tasktypes"));
			bool departaments = !string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "departaments")) && Convert.ToBoolean(RequestHelper.QueryForm(Request, "departaments"));
			bool users = !string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "users")) && Convert.ToBoolean(RequestHelper.QueryForm(Request, "users"));
			bool actives = !string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "actives")) && Convert.ToBoolean(RequestHelper.QueryForm(Request, "actives"));
			bool executorsappointment = !string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "executorsappointment"))
			                            && Convert.ToBoolean(RequestHelper.QueryForm(Request, "executorsappointment"));
			bool notifications = !string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "notifications")) && Convert.ToBoolean(RequestHelper.QueryForm(Request, "notifications"));
			bool escalations = !string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "escalations")) && Convert.ToBoolean(RequestHelper.QueryForm(Request, "escalations"));
			bool groups = !string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "executorgroups")) && Convert.ToBoolean(RequestHelper.QueryForm(Request, "executorgroups"));

			using( AlraNixDataContext dc = new AlraNixDataContext() ) {
				// SingleOrDefault returns null when there is no match. GetParent then returns at
				// once, and the success message and redirect still follow.
				Service parent = dc.Services.SingleOrDefault( s => s.Id == originalId);

				try
				{
					// Copy
					GetParent(dc, parent, adminSettings, categories, tasktypes, departaments, users, actives, executorsappointment, notifications, escalations, groups);

					// The success message is set only after every enabled copy step has been
					// submitted without throwing.
					ViewData["InheritProcessOk"] = ResourceHelper.GeneralResource("Service.InheritProcessOk");

					RedirectToAction("view", new[] { originalId.ToString() });
				}
				catch (SqlException sqlEx)
				{
					// SqlException is an alias for DbException here. With a non-empty "json"
					// parameter the wrapped error goes back as JSON; otherwise the service view is
					// re-rendered with the error.
					Exception result = SqlExceptionHelper.WrapException(sqlEx);

					if (string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "json")) == false) {
						RenderJson(new AJAXResult(result));
					} else {
						ViewData.Exceptions.Add(result);
						base.View(originalId.ToString());
					}
				}
				catch (DbUpdateException dbEx)
				{
					// DbUpdateException gets the same wrapping and JSON-or-view handling. Other
					// exception types are not caught here.
					Exception result = SqlExceptionHelper.WrapException(dbEx);

					if (string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "json")) == false)
					{
						RenderJson(new AJAXResult(result));
					}
					else
					{
						ViewData.Exceptions.Add(result);
						base.View(originalId.ToString());
					}
				}

			}
		}

		/// <summary>
		/// Копирование всего по порядку с родительского объекта
		/// </summary>
		public void GetParent(AlraNixDataContext dc, Service parent, bool isCopyGeneralSettings, bool isCopyCategories,
		                      bool isCopyTaskTypes, bool isCopyDepartaments, bool isCopyUsers, bool isCopyActives, bool isCopyExecutorsAppointment,
		                      bool isCopyNotifications, bool isCopyEscalations, bool isCopyGroups)
		{
			// Проверяем, что родительская служба существует.
			if (parent == null) return;

			// Копируем параметры.
			foreach (Service child in dc.Services.Where(s => s.ParentId == parent.Id).ToList()) {

				// Копирование общих настроек с родительской службы
				if (isCopyGeneralSettings) CopyGeneralSettings(dc, parent, child);

				// Копирование категорий.
				if (isCopyCategories) CopyCategories(dc, parent, child);

				// Копировать типы задач.
				if (isCopyTaskTypes) CopyTaskTypes(dc, parent, child);

				// Копировать подразделения.
				if (isCopyDepartaments) CopyDepartaments(dc, parent, child);

				// Копировать исполнителей.
				if (isCopyUsers) CopyUsers(dc, parent, child);

				// Копировать группы исполнителей
				if (isCopyGroups) CopyExecutorGroups(dc, parent, child);

				// Копировать активные списки.
				if (isCopyActives) CopyActives(dc, parent, child);

				// Копировать исполнителей по назначению.
				if (isCopyExecutorsAppointment) CopyExecutorsAppointment(dc, parent, child);

				// Копировать оповещения.
				if (isCopyNotifications) CopyNotifications(dc, parent, child);

				// Копировать правила эскалации
				if (isCopyEscalations) CopyEscalationRules(dc, parent, child);

				// Each child's changes are submitted before descending. The recursive call then
				// uses this child as the source, so settings cascade depth-first through the whole
				// subtree.
				dc.SubmitChanges();

				// Recursion depth equals the depth of the service tree below the starting parent.
				GetParent(dc, child, isCopyGeneralSettings, isCopyCategories, isCopyTaskTypes, isCopyDepartaments, isCopyUsers,
				          isCopyActives, isCopyExecutorsAppointment, isCopyNotifications, isCopyEscalations, isCopyGroups);
			}
		}

		/// <summary>
		/// Копирование общих настроек с родительской службы
		/// </summary>
		private void CopyGeneralSettings(AlraNixDataContext dc, Service parent, Service child) {
			// The child is always un-archived, whatever the parent's archive state.
			child.IsArchive = false;

			child.DefaultPriorityId = parent.DefaultPriorityId;
			child.IsPublic = parent.IsPublic;
			child.ScheduleId = parent.ScheduleId;
			child.DeadlineChangeLimit = parent.DeadlineChangeLimit;

			// The child's owners are removed and saved in a separate submit before copies of the
			// parent's owners are added.
			child.ServiceOwners.Clear();
			dc.SubmitChanges();
			foreach (ServiceOwner owner in parent.ServiceOwners) {
				// Each owner is duplicated with CopyObject rather than the parent's own
				// ServiceOwner being attached.
				child.ServiceOwners.Add(owner.CopyObject());
			}
		}

		/// <summary>
		/// Копирование категорий
		/// </summary>
		private void CopyCategories(AlraNixDataContext dc, Service parent, Service child) {
			// The child's links are removed through the context, and new ServiceCategory rows are
			// added with only the CategoryId. Nothing is saved until the SubmitChanges in
			// GetParent.
			dc.ServiceCategories.RemoveRange(child.ServiceCategories);
			foreach (int category in parent.ServiceCategories.Select(c => c.CategoryId)) {
				child.ServiceCategories.Add(new ServiceCategory { CategoryId = category });
			}
		}

		/// <summary>
		/// Копировать типы задач.
		/// </summary>
		private void CopyTaskTypes(AlraNixDataContext dc, Service parent, Service child)
		{
			// index tracks where each newly added task-type copy sits in the child's collection.
			int index = 0;

			child.ServiceTaskTypes.Clear();

			foreach (ServiceTaskType taskType1 in child.ServiceTaskTypes)
			{
				taskType1.ServiceTaskTypeWorkflowRoles.Clear();
			}
			// The cleared task types are saved before the parent's copies are added.
			dc.SubmitChanges();

			foreach (ServiceTaskType taskType in parent.ServiceTaskTypes)
			{
				child.ServiceTaskTypes.Add(taskType.CopyObject());
				// Because the collection was emptied, the copy of the parent's k-th task type is
				// at position k. For example, the third parent type is fetched at index 2.
				ServiceTaskType newAddChildTaskType = child.ServiceTaskTypes.ElementAtOrDefault(index);
				index++;

				foreach (ServiceTaskTypeWorkflowRole twRole in taskType.ServiceTaskTypeWorkflowRoles)
				{
					// Workflow roles are duplicated onto the new child task type, not onto the
					// parent's original.
					ServiceTaskTypeWorkflowRole newServTaskTypeWorkflow = twRole.CopyObject();
					newAddChildTaskType.ServiceTaskTypeWorkflowRoles.Add(newServTaskTypeWorkflow);
				}
			}
		}
		#endregion
	}
}

/*
 * Builds the state of a configured table and stores it back. GetTableState starts from the xml
 * configurator's defaults, overlays the user's last state or a stored Filter row, then the
 * request's values, saves the merged result as the new last state and derives the page and page
 * size from it. InitColumns applies a state's column list, widths and sort order to Column
 * objects. SaveState and DeleteState manage Filter rows, while the column save methods write only
 * to StateInitializer.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Xml;
using AlraNix.Common.Helpers;
using AlraNix.Common.State;
using AlraNix.Common.Table;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using AlraNix.Helpers;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.State;

namespace AlraNix.Domain.Services
{
	/// <summary>
	/// Table state of the .ivp tables: columns and default state from the xml configurator, the user's last state
	/// (StateInitializer, keyed controller + action), a saved filter (Filter) and the request's values on top.
	/// </summary>
	public class TableStateService : ITableStateService
	{
		/// <summary>
		/// Control parameters that are never copied into the state; keys are compared lower-cased,
		/// so "StateId" is excluded too.
		/// </summary>
		private static readonly string[] RequestOnlyKeys = { "stateid", "reset", "count", "totalcount", "json", "nolayout" };

		public NameValueCollection GetDefaultState(string configuratorPath, string controllerName, string actionName) =>
			GetConfiguredTableState(configuratorPath, controllerName, actionName).State;

		public TableState GetTableState<TDataContext>(string configuratorPath, TDataContext dc, string controllerName, string actionName,
			IAlraNixIdentity identity, int? stateId = null, bool reset = false, string[] filterIndependentKeys = null)
			where TDataContext : AlraNixDataContext
		{
			// Configured defaults come first, so the saved state and the request override them.
			TableState tableState = GetConfiguredTableState(configuratorPath, controllerName, actionName, filterIndependentKeys);
			string key = controllerName + actionName;
			// The key is controller plus action, e.g. "orders" + "index" gives "ordersindex"; a
			// reset or a missing identity skips the last state.
			NameValueCollection saved = identity == null || reset ? null : StateInitializer.GetState(key, identity.Id);
			// A null or non-positive stateId skips this block, since a lifted comparison with null
			// is false. A found filter replaces the last state, keeping only the
			// filter-independent keys that the last state holds.
			if (stateId > 0 && GetDbFilter(dc, stateId.Value) is Filter filter)
			{
				NameValueCollection current = saved;
				saved = StateHelper.DeserializeState(filter.SerializeFilter) ?? new NameValueCollection();
				foreach (string k in tableState.FilterIndependentKeys.Where(k => current?[k] != null))
					saved[k] = current[k];
				// These two keys let the binder take StateId and the common flag from the loaded
				// filter.
				saved["tb_stateid"] = filter.Id.ToString();
				saved["IsCommonFilter"] = filter.IsPublic.ToString();
			}
			if (saved != null)
				foreach (string k in saved.AllKeys.Where(k => k != null))
					tableState.State[k] = saved[k];

			var request = AppServicesHelper.HttpContext_Current?.Request;
			if (request != null)
			{
				// Request keys arrive without the control parameters.
				List<string> keys = request.AllKeys().Where(k => !RequestOnlyKeys.Contains(k.ToLowerInvariant())).ToList();
				// A new search, order or filter starts again at the first page.
				if (!keys.Contains("tb_page") && keys.Any(k => k.StartsWith("tb_") || k.StartsWith("flt") || k.StartsWith("ftt")))
					tableState.State.Remove("tb_page");
				foreach (string k in keys)
					tableState.State[k] = request.QueryForm(k);
			}
			// The merged state, request values included, becomes the user's last state for the
			// next call.
			if (identity != null)
				StateInitializer.SetState(key, tableState.State, identity.Id);
			// A missing, non-numeric or non-positive page gives 1; an unparsable page size leaves
			// PageSize as it is.
			tableState.Page = int.TryParse(tableState.State["tb_page"], out int page) && page > 0 ? page : 1;
			if (int.TryParse(tableState.State["tb_pagesize"], out int pageSize))
				tableState.PageSize = pageSize;
			return tableState;
		}

		/// <summary>
		/// Filters of this controller the user owns, that are public, or that are permitted to the
		/// user or role, ordered by name.
		/// </summary>
		public IEnumerable<SavedState> GetSavedStates<TDataContext>(TDataContext dc, string controllerName, int userId, int roleId)
			where TDataContext : AlraNixDataContext =>
			dc.Filter.Where(f => f.Page == controllerName && (f.UserId == userId || f.IsPublic || f.FilterPermissions.Any(p => p.UserId == userId || p.RoleId == roleId)))
				.OrderBy(f => f.Name)
				.Select(f => new SavedState { Id = f.Id, Name = f.Name, UserId = f.UserId, Public = f.IsPublic, Default = f.IsDefault })
				.ToList();

		public Filter GetDbFilter(AlraNixDataContext dc, int stateId) => dc.Filter.FirstOrDefault(f => f.Id == stateId);

		public string GetStateName(AlraNixDataContext dc, int stateId) => GetDbFilter(dc, stateId)?.Name;

		public void InitColumns(IList<Column> columns, NameValueCollection state)
		{
			if (columns.Count == 0)
				return;
			// With a column list in the state, every column is hidden first and only listed ones
			// are shown, in list order.
			if (!string.IsNullOrEmpty(state["tb_columns"]))
			{
				foreach (Column column in columns)
					column.Visible = false;
				List<string> fromClient = state["tb_columns"].ToLower().Split(',').Select(x => x.Trim()).ToList();
				// A column the configurator always shows stays visible even when the saved list lacks it.
				foreach (string allow in columns.Where(c => c.Type == ColumnType.Allow).Select(c => c.Id.ToLower()).Reverse().Where(a => !fromClient.Contains(a)))
					fromClient.Insert(0, allow);
				int order = 1;
				foreach (string id in fromClient)
				{
					// Commas separate entries, so an id carries %20 for a comma and %22 for a
					// quote. System columns get neither order nor visibility, and unmatched ids do
					// not advance the order.
					Column column = columns.FirstOrDefault(c => c.Id.ToLower() == id.Replace("%22", "\"").Replace("%20", ","));
					if (column != null && !column.IsSystem)
					{
						column.Order = order++;
						column.Visible = true;
					}
				}
			}
			if (!string.IsNullOrWhiteSpace(state["tb_widthcolumns"]))
				foreach (string[] cw in state["tb_widthcolumns"].ToLower().Split(',').Select(x => x.Trim()).Distinct().Select(x => x.Split('=')))
				{
					Column column = columns.FirstOrDefault(c => c.Id.ToLower() == cw[0].Replace("%22", "\"").Replace("%20", ","));
					if (column != null && cw.Length > 1 && int.TryParse(cw[1], out int width))
						column.PixelWidth = width;
				}
			if (!string.IsNullOrEmpty(state["tb_orderby"]))
			{
				int sortOrder = 1;
				// E.g. "Name desc, Date" gives NAME descending with sort order 1 and DATE
				// ascending with sort order 2; " DESC" is five characters, " ASC" four.
				foreach (string orderField in state["tb_orderby"].ToUpperInvariant().Split(',').Select(x => x.Trim()).Where(x => x.Length > 0))
				{
					bool desc = orderField.EndsWith(" DESC");
					string name = desc ? orderField.Substring(0, orderField.Length - 5) : orderField.EndsWith(" ASC") ? orderField.Substring(0, orderField.Length - 4) : orderField;
					Column column = columns.FirstOrDefault(c => c.SortAlias != null && c.SortAlias.ToUpperInvariant() == name);
					if (column != null)
					{
						column.SortOrder = sortOrder++;
						column.SortDirection = desc ? SortDirection.Descending : SortDirection.Ascending;
					}
				}
			}
		}

		public void SaveColumnResizeGridState(TableState tableState, int userId) =>
			StateInitializer.SetState(tableState.ControllerName + tableState.ActionName, tableState.State, userId, null, true);

		public void ClearColumnResizeGridState(TableState tableState, int userId)
		{
			// The width key is removed before saving, so the stored state loses it too.
			tableState.State.Remove("tb_widthcolumns");
			SaveColumnResizeGridState(tableState, userId);
		}

		public void SaveColumnReorderGridState(TableState tableState, int userId) =>
			StateInitializer.SetState(tableState.ControllerName + tableState.ActionName, tableState.State, userId);

		public void SaveState(AlraNixDataContext dc, SaveStateFilterView model, TableState tableState, IAlraNixPrincipal principal)
		{
			var identity = principal.Identity as IAlraNixIdentity;
			if (string.IsNullOrEmpty(model.FilterName))
				throw new ArgumentException(ResourceHelper.GeneralResource("Filter.NoName"));
			// A common filter needs the editfilters role; otherwise the filter is private to the
			// user.
			bool common = model.CommonFilter && principal.IsInRole("editfilters");
			// A positive OldFilterId updates that row; an unknown id creates a new row.
			Filter filter = model.OldFilterId > 0 ? GetDbFilter(dc, model.OldFilterId.Value) : null;
			if (filter == null)
			{
				filter = new Filter { Page = tableState.ControllerName, Action = tableState.ActionName };
				dc.Filter.Add(filter);
			}
			filter.Name = model.FilterName;
			filter.NameXml = LINQHelper.SetCurrentLanguageText(model.FilterName, filter.NameXml);
			// Page, id and common flag are not serialized; GetTableState sets the latter two from
			// the row when loading.
			filter.SerializeFilter = StateHelper.SerializeState(tableState.State, new[] { "tb_page", "tb_stateid", "IsCommonFilter" });
			filter.IsPublic = common;
			// A common filter has no owner.
			filter.UserId = common ? null : identity?.Id;
			filter.IsDefault = model.IsDefault;
			dc.SubmitChanges();
			// The id is read only after SubmitChanges, then written into the state like a loaded
			// filter.
			tableState.StateId = filter.Id;
			tableState.State["tb_stateid"] = filter.Id.ToString();
		}

		public void DeleteState(AlraNixDataContext dc, int stateId, string page)
		{
			// Matching on page as well keeps a filter of another controller from being deleted; an
			// unknown id does nothing.
			Filter filter = dc.Filter.FirstOrDefault(f => f.Id == stateId && f.Page == page);
			if (filter == null)
				return;
			// Notification rules and permissions are removed along with the filter.
			dc.RemoveRange(filter.FilterNotificationRule);
			dc.RemoveRange(filter.FilterPermissions);
			dc.Filter.Remove(filter);
			dc.SubmitChanges();
		}

		/// <summary>
		/// True when any non-dynamic loaded assembly has a controller type of that name, matched
		/// case-insensitively, with a public instance method "SaveState" plus the action.
		/// </summary>
		public bool CanSaveFromPopup(string controller, string action) =>
			AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic)
				.Select(a => a.GetType("AlraNix.Mvc.Controllers." + controller + "Controller", false, true))
				.Any(t => t?.GetMethod("SaveState" + action, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase) != null);

		public TableState GetConfiguredTableState(string configuratorPath, string controllerName, string actionName, string[] filterIndependentKeys = null)
		{
			TableState res = new(controllerName, actionName) { FilterIndependentKeys = filterIndependentKeys ?? new string[0] };
			// E.g. "~/xml/orders.xml" resolves under wwwroot of the content root; other paths
			// resolve from the content root itself.
			string path = configuratorPath ?? $"~/xml/{controllerName}.xml";
			path = path.StartsWith("~/") ? Path.Combine(AppServicesHelper.HostingEnvironment.ContentRootPath, "wwwroot", path.Substring(2)) : Path.Combine(AppServicesHelper.HostingEnvironment.ContentRootPath, path.TrimStart('/'));
			XmlDocument configurator = new();
			// A missing file leaves the document empty, so no table is found and only names and
			// keys are returned.
			if (File.Exists(path))
				configurator.Load(path);
			// A table whose action attribute matches is preferred, otherwise the first table.
			XmlElement table = configurator.SelectSingleNode("/configurator/table[@action='" + actionName + "']") as XmlElement
				?? configurator.SelectSingleNode("/configurator/table") as XmlElement;
			if (table == null)
				return res;
			res.PrimaryKey = table.GetAttribute("primary-key");
			res.HasExcel = !table.HasAttribute("disable-excel");
			res.HasRowClass = table.HasAttribute("has-row-class");
			// GetAttribute gives an empty string when the attribute is absent, so SaveFilter is
			// then false.
			res.SaveFilter = table.GetAttribute("save-filter").ToUpperInvariant() == "TRUE";
			foreach (XmlElement node in table.SelectNodes("column"))
			{
				Column column = new();
				column.InitFromXml(node);
				res.Columns.Add(column);
			}
			// Default-state entries become the state's starting values.
			foreach (XmlElement node in table.SelectNodes("default-state/add"))
				res.State[node.GetAttribute("key")] = node.InnerText;
			return res;
		}
	}
}

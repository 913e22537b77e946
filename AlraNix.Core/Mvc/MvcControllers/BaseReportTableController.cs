/*
 * Serves report pages for one entity type and one report parameter type. It hands table building,
 * Excel export and run control to the injected report table service, and it stores per-user grid
 * layouts and saved filters through the table state service. A report run is keyed by a
 * "tokenreport" request value, or by a new GUID string when the request has none. Index and List
 * first ask the service to break any run under that token and drop its cached view model, then
 * rebuild the table. Excel streams a file only when the request has a token and the service's
 * success check passes for it.
 */
using AlraNix.Common.Domain;
using AlraNix.Common.Filter;
using AlraNix.Common.Table;
using AlraNix.Domain.Binders;
using AlraNix.Domain.Models;
using AlraNix.Domain.Services;
using AlraNix.Domain.ViewModels;
using AlraNix.Mvc.Infrastructure.Attributes;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.State;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using AlraNix.Common.Helpers;
using System.Net;

namespace AlraNix.Mvc.MvcControllers
{
	[PermissionAuthorize(Roles = "viewreports")]
	public class BaseReportTableController<TEntity, TReportParam> : Controller where TEntity : class, IEntity, new() where TReportParam : ReportParam, new()
	{
		protected readonly ITableStateService _tableStateService;
		protected readonly IReportTableService<TEntity, TReportParam> _tableService;
		
		/// <summary>
		/// The data context is used for saved-state calls and filter-name lookups; the constructor
		/// sets its CommandTimeout to 600 on the injected instance itself.
		/// </summary>
		protected AlraNixDataContext _dc;
		
		public BaseReportTableController(AlraNixDataContext dc, ITableStateService tableStateService, IReportTableService<TEntity, TReportParam> tableService)
		{
			_tableStateService = tableStateService;
			_tableService = tableService;	
			_dc = dc;
			dc.CommandTimeout = 600;
        }

		public virtual async Task<ActionResult> Index([TableStateModelBinder(ActionKey = "list")] TableState tableState, IAlraNixPrincipal principal)
		{
			var vm = _tableService.GetViewModel(tableState, principal);

			// The report token comes from the request, or is a new GUID string when the request
			// has none.
			vm.TokenData = Request.QueryFormIgnoreCase("tokenreport", Guid.NewGuid().ToString());
			
			try
			{ 
				// When the service reports a run to break for this token, the action waits one
				// second and then clears that token's cached view model. The empty catch swallows
				// any failure here, so the page still renders.
				if (_tableService.BreakByToken(vm.TokenData))
				{
					await System.Threading.Tasks.Task.Delay(1000);
					_tableService.ClearViewModelCache(vm.TokenData);
				}
			}
			catch
			{}
			
			// With Reset set, the query is skipped and TableData stays as GetViewModel returned
			// it.
			if(!tableState.Reset)
				vm.TableData = await _tableService.Table(tableState, principal);

			return View("List", vm);
		}

		public virtual async Task<ActionResult> List([TableStateModelBinder] TableState tableState, IAlraNixPrincipal principal, bool? nolayout)
		{
			var vm = _tableService.GetViewModel(tableState, principal);
			vm.TokenData = Request.QueryFormIgnoreCase("tokenreport", Guid.NewGuid().ToString());
			try
			{
				if (_tableService.BreakByToken(vm.TokenData))
				{
					await System.Threading.Tasks.Task.Delay(1000);
					_tableService.ClearViewModelCache(vm.TokenData);
				}
			}
			catch
			{}

			// A filter submitted from the popup is saved before the table is rebuilt, so the saved
			// state matches what is then shown.
			if (tableState.SaveFromPopup)
			{
				_tableStateService.SaveState(_dc, tableState.SaveFilterParams, tableState, principal);
			}

			if (!tableState.Reset)
				vm.TableData = await _tableService.Table(tableState, principal);

			return PartialView("ResizableTable", vm);
		}

		public ActionResult SaveColumnResizeGridState([TableStateModelBinder(ActionKey = "list")] TableState tableState, IAlraNixIdentity identity)
		{
			_tableStateService.SaveColumnResizeGridState(tableState, identity.Id);
			return new EmptyResult();
		}

		public ActionResult ClearColumnResizeGridState([TableStateModelBinder(ActionKey = "list")] TableState tableState, IAlraNixIdentity identity)
		{
			_tableStateService.ClearColumnResizeGridState(tableState, identity.Id);
			return new EmptyResult();
		}

		public ActionResult SaveColumnReorderGridState([TableStateModelBinder(ActionKey = "list")] TableState tableState, IAlraNixIdentity identity)
		{
			_tableStateService.SaveColumnReorderGridState(tableState, identity.Id);
			return new EmptyResult();
		}

		/// <summary>
		/// Returns an empty string when a filter with this name already exists for this
		/// controller's page, and "ok" otherwise.
		/// </summary>
		public string ConfirmFilterName([TableStateModelBinder(ActionKey = "list")] TableState tableState, string filterName)
		{
			if (_dc.Filter.Any(f => f.Name.Equals(filterName) && f.Page.Equals(tableState.ControllerName)))
			{
				return "";
			}
			return "ok";
		}
		
		public string SaveColumnReorderGridState(
			[TableStateModelBinder(ActionKey = "list")] TableState tableState,
			string columnId,
			int newindex,
			IAlraNixPrincipal principal)
		{
			if (!string.IsNullOrWhiteSpace(columnId))
			{
				// The first four characters of the id are dropped; the rest must match an entry in
				// tb_columns.
				columnId = columnId.Substring(4);

				var columns = (tableState.State["tb_columns"] ?? "").Split(',').ToList();

				// If the id is not in the list, nothing is removed and the column ends up listed
				// twice.
				columns.Remove(columnId);

				var newcolumns = new List<string>();
				// This loops one step past the end so the moved column can be appended. For
				// example, with a,b,c,d, moving c to index 0: after removal the list is a,b,d;
				// step 0 adds c then a, steps 1 and 2 add b and d, and step 3 adds nothing, giving
				// c,a,b,d. A newindex outside 0..Count never matches, so the column is left out.
				for (var i = 0; i <= columns.Count; i++)
				{
					if (i == newindex)
						newcolumns.Add(columnId);
					if (i < columns.Count)
						newcolumns.Add(columns[i]);
				}

				tableState.State["tb_columns"] = string.Join(",", newcolumns);

				// The state is stored under the controller name plus "list" for the current user,
				// the same suffix as the binder's ActionKey.
				StateInitializer.SetState(tableState.ControllerName + "list", tableState.State, (principal.Identity as IAlraNixIdentity).Id);
			}
			return "ok";
		}
		
		public virtual async Task<ActionResult> Excel([TableStateModelBinder] TableState tableState, IAlraNixPrincipal principal)
		{
			string tokenreport = Request.QueryFormIgnoreCase("tokenreport");

			// The response is 404 when there is no token, and 204 when the service does not report
			// success for it.
			if(tokenreport == null)
				return new NotFoundResult();

			if (!_tableService.CheckSuccessByToken(tokenreport))
				 return new NoContentResult();

			var file = await _tableService.Excel(tokenreport, principal);

			if (tableState.SaveFromPopup)
			{
				_tableStateService.SaveState(_dc, tableState.SaveFilterParams, tableState, principal);
			}
			
			// The MIME type follows the file name: a name ending in .xls (any case) gets the
			// legacy Excel type, and any other name gets the OOXML spreadsheet type.
			if (_tableService.ExcelFileName.ToLower().EndsWith(".xls"))
				return new FileStreamResult(file, "application/vnd.ms-excel") { FileDownloadName = _tableService.ExcelFileName };

			return new FileStreamResult(file, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet") { FileDownloadName = _tableService.ExcelFileName };
		}

		public virtual async Task<ActionResult> ExcelToken([TableStateModelBinder] TableState tableState, IAlraNixPrincipal principal)
		{
			// The true flag is passed both here and to Table, so the service builds the export
			// variant of the view model and the data.
			var vm = _tableService.GetViewModel(tableState, principal, true);
			vm.TokenData = Request.QueryFormIgnoreCase("tokenreport", Guid.NewGuid().ToString());

			if (tableState.SaveFromPopup)
			{
				_tableStateService.SaveState(_dc, tableState.SaveFilterParams, tableState, principal);
			}

			if (!tableState.Reset)
				vm.TableData = await _tableService.Table(tableState, principal, true);

			return PartialView("ExcelToken", vm);
		}
		
		[HttpGet]
		public ActionResult LoadColumns([TableStateModelBinder] TableState tableState, IAlraNixPrincipal principal)
		{
			// Columns are filled from the stored state before the column chooser view renders.
			_tableStateService.InitColumns(tableState.Columns, tableState.State);
			return View("Columns", tableState);
		}

		[HttpPost]
		public virtual async Task<ActionResult> LoadFilter([TableStateModelBinder(ActionKey = "list")] TableState tableState, IAlraNixPrincipal principal)
		{
			var vm = _tableService.GetViewModel(tableState, principal);
			// The filter from the view model is replaced by the service's initial filter for this
			// state and user.
			vm.TableData.Filter = await _tableService.GetInitFilter(tableState, principal);
			
			return PartialView("ReportFilterPartial", vm);
		}

        [HttpPost]
        public ActionResult SaveState([TableStateModelBinder(ActionKey = "list")] TableState tableState, SaveStateFilterView model, IAlraNixPrincipal principal)
        {
            _tableStateService.SaveState(_dc, model, tableState, principal);
            return new EmptyResult();
        }

        [HttpPost]
        public ActionResult LoadSavedStates([TableStateModelBinder(ActionKey = "list")] TableState tableState, IAlraNixPrincipal principal)
        {
            IAlraNixIdentity identity = (IAlraNixIdentity)principal.Identity;
            var savedStates = _tableStateService.GetSavedStates(_dc, tableState.ControllerName, identity.Id, identity.RoleId);
            var vm = new SavedStateViewModel
            {
                SavedStates = savedStates,
                TableState = tableState
            };
            return View("SavedStatePartial", vm);
        }
        
        [HttpGet]
		public ActionResult ShowSaveState([TableStateModelBinder(ActionKey = "list")] TableState tableState, IAlraNixPrincipal principal)
		{
			IAlraNixIdentity identity = (IAlraNixIdentity)principal.Identity;
			var savedStates = _tableStateService.GetSavedStates(_dc, tableState.ControllerName, identity.Id, identity.RoleId);
			var vm = new SavedStateViewModel
			{
				SavedStates = savedStates,
				TableState = tableState
			};
			return View("SaveFilter", vm);
		}
		
		[HttpPost]
		public ActionResult DeleteState(int id, IAlraNixPrincipal principal)
		{
			// The page key comes from the runtime type name, so ExecutorReportController gives
			// "executorreport".
			_tableStateService.DeleteState(_dc, id, GetType().Name.ToLower().Replace("controller", ""));
			return new EmptyResult();
		}

		/// <summary> Метод вызывается при вызове POST запроса для дозагрузки условий GET-параметра <paramref name="additionalkey"/>  </summary>
		/// <param name="tableState">Состояние таблицы</param>
		/// <param name="principal">Текущий пользователь</param>
		/// <param name="additionalkey">Значение GET-параметра</param>
		/// <returns>HTML код дополнительной группы условий</returns>
		[HttpPost]
		public virtual string loadLazyFilter([TableStateModelBinder(ActionKey = "list")] TableState tableState, IAlraNixPrincipal principal, string additionalkey)
		{
			// Conditions of the named extra group are rendered, and the "additional" marker is
			// removed from their class, so class="filterfield additional x" becomes
			// class="filterfield x" and the fields show as normal filter fields.
			var conditions = _tableService.GetAditionalFilterByName(_dc, tableState, principal, additionalkey);

			StringBuilder lateLoadingFilter = new StringBuilder();
			foreach (IFilterCondition condition in conditions)
			{
				lateLoadingFilter.Append(condition.Render().Replace("class=\"filterfield additional", "class=\"filterfield"));
			}
			return lateLoadingFilter.ToString();
		}

		public JsonResult BreakByToken(string tokenreport)
		{
			// The service's result is returned as JSON, so the client can stop a running report by
			// its token.
			return Json(_tableService.BreakByToken(tokenreport));
		}

		public JsonResult ContinueByToken(string tokenreport)
		{
			return Json(_tableService.ContinueByToken(tokenreport));
		}
		
		/// <summary>
		/// Builds a TableData that holds only the paging numbers and renders the action's default
		/// partial view with it.
		/// </summary>
		public ActionResult Pager(int Count, int Page, int PageSize, int PageCount)
		{
	        return PartialView(new TableData()
	        {
		        Count = Count,
		        Page = Page,
		        PageSize = PageSize,
		        PageCount = PageCount
	        });
        }
	}
}

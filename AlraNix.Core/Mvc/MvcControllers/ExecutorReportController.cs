/*
 * Runs the base report actions for users with ExecutorReportParam. It changes only the filter
 * panel: it adds status data for the panel and finds lazy filter groups in the view model's task
 * filter instead of asking the service.
 */
using AlraNix.Domain.Models;
using AlraNix.Domain.Services;
using AlraNix.Domain.ViewModels;
using AlraNix.Security;
using System.Threading.Tasks;
using AlraNix.Common.Filter;
using Microsoft.AspNetCore.Mvc;
using System.Linq;
using System.Text;
using AlraNix.Domain.Binders;
using AlraNix.Common.Helpers;
using System.Net;

namespace AlraNix.Mvc.MvcControllers
{
    public class ExecutorReportController : BaseReportTableController<User, ExecutorReportParam>
    {
        public ExecutorReportController(
            AlraNixDataContext dc,
            ITableStateService tableStateService,
            IReportTableService<User, ExecutorReportParam> tableService) : base(dc, tableStateService, tableService)
        {
        }

        public override async Task<ActionResult> LoadFilter([TableStateModelBinder(ActionKey = "list")] TableState tableState, IAlraNixPrincipal principal)
        {
            // The status list goes into ViewBag before the base action renders the filter partial.
            ViewBag.statuses = _dc.GetStatuses();
            return await base.LoadFilter(tableState, principal);
        }

        public override string loadLazyFilter([TableStateModelBinder(ActionKey = "list")] TableState tableState, IAlraNixPrincipal principal, string additionalkey)
        {
	        var vm = _tableService.GetViewModel(tableState, principal);
	        // Both the AND and OR conditions of the task filter are searched for the requested
	        // group name; Union also drops any condition that appears in both lists.
	        var conditions = vm.Param.TaskFilter.Conditions.Union(vm.Param.TaskFilter.OrConditions).Where(x => x.GroupName == additionalkey);
	        
	        StringBuilder lateLoadingFilter = new StringBuilder();
	        foreach (IFilterCondition condition in conditions)
	        {
		        // As in the base action, the "additional" marker class is stripped so loaded
		        // fields render as regular filter fields.
		        lateLoadingFilter.Append(condition.Render().Replace("class=\"filterfield additional", "class=\"filterfield"));
	        }
	        return lateLoadingFilter.ToString();

        }
    }
}

/*
 * Task report over task entities with TaskReportParam; the only change from the base controller is
 * filter loading, which first puts status data into ViewBag.
 */
using System.Threading.Tasks;
using AlraNix.Domain.Binders;
using AlraNix.Domain.Models;
using AlraNix.Domain.Services;
using AlraNix.Domain.ViewModels;
using AlraNix.Security;
using Microsoft.AspNetCore.Mvc;

namespace AlraNix.Mvc.MvcControllers
{
    /// <summary>
    /// AlraNix.Domain.Models.Task is written out in full because Task from System.Threading.Tasks
    /// is also in scope.
    /// </summary>
    public class TaskReportController : BaseReportTableController<AlraNix.Domain.Models.Task, TaskReportParam>
    {
        public TaskReportController(
            AlraNixDataContext dc,
            ITableStateService tableStateService,
            IReportTableService<AlraNix.Domain.Models.Task, TaskReportParam> tableService) : base(dc, tableStateService, tableService)
        {
        }

        public override async Task<ActionResult> LoadFilter([TableStateModelBinder(ActionKey = "list")] TableState tableState, IAlraNixPrincipal principal)
        {
            // Statuses are set before the base call so the filter partial it renders can read
            // them.
            ViewBag.statuses = _dc.GetStatuses();
            return await base.LoadFilter(tableState, principal);
        }
    }
}

/*
 * Status time-spent report over users with StatusTimeSpentReportParam; every action comes
 * unchanged from the base report controller.
 */
using AlraNix.Domain.Models;
using AlraNix.Domain.Services;
using AlraNix.Domain.ViewModels;

namespace AlraNix.Mvc.MvcControllers
{
    public class StatusTimeSpentReportController : BaseReportTableController<User, StatusTimeSpentReportParam>
    {
        public StatusTimeSpentReportController(
            AlraNixDataContext dc,
            ITableStateService tableStateService,
            IReportTableService<User, StatusTimeSpentReportParam> tableService) : base(dc, tableStateService, tableService)
        {
        }
    }
}

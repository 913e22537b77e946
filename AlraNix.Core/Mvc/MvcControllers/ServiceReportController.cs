/*
 * Service report: binds the base report controller to the Service entity and ServiceReportParam,
 * and inherits every action unchanged.
 */
using AlraNix.Domain.Models;
using AlraNix.Domain.Services;
using AlraNix.Domain.ViewModels;

namespace AlraNix.Mvc.MvcControllers
{
    public class ServiceReportController : BaseReportTableController<Service, ServiceReportParam>
    {
        public ServiceReportController(
            AlraNixDataContext dc,
            ITableStateService tableStateService,
            IReportTableService<Service, ServiceReportParam> tableService) : base(dc, tableStateService, tableService)
        {
        }
    }
}

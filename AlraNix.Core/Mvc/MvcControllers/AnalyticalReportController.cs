/*
 * Binds the shared report-table controller base to Task rows and AnalyticalReportParam; the class
 * adds only a constructor that passes the injected context and services to the base.
 */
namespace AlraNix.Mvc.MvcControllers;

using AlraNix.Domain.Models;
using AlraNix.Domain.Services;
using AlraNix.Domain.ViewModels;
using AlraNix.Mvc.Infrastructure;

public class AnalyticalReportController : BaseReportTableController<Task, AnalyticalReportParam> {
    public AnalyticalReportController(AlraNixDataContext dc, ITableStateService tableStateService, IReportTableService<Task, AnalyticalReportParam> tableService)
        : base(dc, tableStateService, tableService) {
    }
}

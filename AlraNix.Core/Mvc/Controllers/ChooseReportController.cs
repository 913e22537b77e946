/*
 * Shows the page for choosing a report. Default sets the layout and template, stores the custom
 * report modules from ReportHelper in view data under "customReports", then renders. Index and
 * List only call Default, and the class carries an AllowedRole attribute for "viewreports".
 */
using System.Collections.Generic;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.ViewModels;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.Controller;

namespace AlraNix.Mvc.Controllers
{
    [AllowedRole(new[] { "viewreports" })]
    public class ChooseReportController : ControllerBase
    {
        public void Default()
        {
            LayoutPath = "~/views/layouts/page.haml";
            TemplatePath = "~/views/reports/default.haml";
            IEnumerable<ICustomReportModule> reports = ReportHelper.GetCustomReportImplementation();
            ViewData["customReports"] = reports;
            RenderView();
        }

        public void Index()
        {
            Default();
        }

        public void List()
        {
            Default();
        }
    }
}

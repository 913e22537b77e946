/*
 * Supplies fixed values for the questionnaire ticket report through the same four read-only
 * properties, with the display name again read from resources on each access.
 */
using AlraNix.Domain.ViewModels;
using AlraNix.Helpers;
using Microsoft.AspNetCore.Http;

namespace AlraNix.Mvc
{
    public class TicketReportModule : ICustomReportModule
    {
        #region Public

        public string FolderName
        {
            get
            {
                // This folder value matches the one in GeneralReportModule; only the image name,
                // resource key and path string differ between the two.
                return "Questionnaire";
            }
        }

        public string ReportImageName
        {
            get
            {
                return "questionnaireticket.png";
            }
        }

        public string ReportName
        {
            get
            {
                return ResourceHelper.GeneralResource("Questionnaire.TicketReport");
            }
        }

        public string PartialPath
        {
            get
            {
                return "questionnairetaskreport.ivp/list";
            }
        }
        #endregion
    }
}

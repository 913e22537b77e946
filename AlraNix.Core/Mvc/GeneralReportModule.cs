/*
 * Supplies fixed descriptive values for the general questionnaire report through four read-only
 * properties: a folder name, an image file name, a display name fetched from resources and a path
 * string. No state is kept and the properties can be read in any order.
 */
using AlraNix.Domain.ViewModels;
using AlraNix.Helpers;
using Microsoft.AspNetCore.Http;

namespace AlraNix.Mvc
{
    public class GeneralReportModule : ICustomReportModule
    {
        #region Public

        public string FolderName
        {
            get
            {
                return "Questionnaire";
            }
        }

        public string ReportImageName
        {
            get
            {
                return "questionnairegeneral.png";
            }
        }

        public string ReportName
        {
            get
            {
                // The name is looked up again on every read rather than cached.
                return ResourceHelper.GeneralResource("Questionnaire.GeneralReport");
            }
        }

        public string PartialPath
        {
            get
            {
                return "questionnairegeneralreport.ivp/list";
            }
        }
        #endregion
    }
}

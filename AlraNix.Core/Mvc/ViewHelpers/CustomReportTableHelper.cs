/*
 * Renders custom report modules as clickable tiles inside one outer div, sorted by FolderName and
 * grouped four to an inner div. Each tile links to the module's PartialPath with reset=true and
 * shows an image from the report's folder.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AlraNix.Domain.ViewModels;

namespace AlraNix.Mvc.ViewHelpers
{
    public static class CustomReportTableHelper
    {
        public static string Render(IEnumerable<ICustomReportModule> customReportModules)
        {
            var builder = new StringBuilder("<div>");
            var colCounter = 0;

            foreach (var report in customReportModules.OrderBy(x => x.FolderName))
            {
                // Opens a new group before the first tile and after every fourth one.
                if (colCounter == 0)
                {
                    builder.Append("<div>");
                }

                colCounter++;
                builder.Append("<div class=\"row-line padded5\">");
                builder.Append("<div  class=\"btn btn-default px300\">");
                builder.AppendFormat("<a onclick=\"$('#Loading').show();\" href=\"{0}?reset=true\" style=\"display:block;height:121px;\">", report.PartialPath);
                builder.AppendFormat("<img class=\"width100\" src=\"CustomReports/{0}/img/{1}\" alt=\"{2}\"/>", report.FolderName, report.ReportImageName, report.ReportName);
                builder.Append("</a>");
                builder.AppendFormat("<a class=\"big\" onclick=\"$('#Loading').show();\" href=\"{0}?reset=true\">{1}</a>", report.PartialPath, report.ReportName);
                builder.Append("</div>");
                builder.Append("</div>");
                // After the fourth tile the group is closed and the counter restarts. Six reports,
                // for example, give a group of four and a group of two.
                if (colCounter == 4)
                {
                    colCounter = 0;
                    builder.Append("</div>");
                }
            }

            // Closes the last group when it holds fewer than four tiles. With no reports the
            // result is just "<div></div>".
            if (colCounter != 0)
            {
                builder.Append("</div>");
            }

            builder.Append("</div>");
            return builder.ToString();
        }
    }
}

/*
 * Builds the e-mail sent for a filter subscription, pointing the user to the saved filter's page.
 * It switches the current thread's culture and UI culture to the user's language before loading
 * the template text, and those settings stay on the thread after the constructor returns. The link
 * is made from the user's or company's base path, the filter's page and action, and the filter id.
 */
using AlraNix.Domain.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace AlraNix.Domain.Notifications {
    public class NotificationSubscribeMail {
        public string Recipient = string.Empty;
        public string Subject = string.Empty;
        public string Body = string.Empty;

        public NotificationSubscribeMail(FilterNotificationRule rule, NotificationTemplate template, string userLanguage)
        {
            Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.CreateSpecificCulture(userLanguage);
            Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.CreateSpecificCulture(userLanguage);

            template.InitTextForCurrentLanguage();

            string filterName = rule.Filter.Name;
            string pageName = ResourceHelper.GeneralResource(@"PageName." + rule.Filter.Page) ?? rule.Filter.Page;

            User user = rule.User;
            // Trailing slashes are trimmed and one is added back; if both paths are null, the
            // result is just "/".
            string systemPath = (string.IsNullOrEmpty(user.ServiceDeskPath) ? user.Company.ServiceDeskPath : user.ServiceDeskPath)?.TrimEnd('/') + "/";

            var isTasks = rule.Filter.Page == "task";
            var reports = new List<string>() {"analyticalreport", "taskreport", "executoreport"};

            // Picks the separator for the stateid parameter: "&" when the action already has a
            // query, "?" otherwise. A null action defaults to "list?".
            var actionUri = rule.Filter.Action != null
                ? rule.Filter.Action.Split('?').Count() > 1 ? rule.Filter.Action + "&" : rule.Filter.Action + "?"
                : "list?";

            // For the task page, a leading "list" becomes "Index" and no ".ivp" suffix is added,
            // so a null action gives "task/Index?stateid=" plus the filter id.
            if (isTasks && actionUri.StartsWith("list"))
            {
                actionUri = "Index" + actionUri.Remove(0, 4);
            }

            systemPath +=  reports.Contains(rule.Filter.Page) ? $"{rule.Filter.Page}/index?stateid={rule.Filter.Id}" : 
                $"{rule.Filter.Page}{(isTasks ? null : ".ivp")}/{actionUri}stateid={rule.Filter.Id}";

            var mailtext = template.Message;
            var subject = template.Subject;
            
            // The subject gets only the filter and page names; the body also gets the path and the
            // user name.
            subject = subject.Replace("%filtername%", filterName);
            subject = subject.Replace("%pagename%", pageName);

            var body = mailtext.Replace("%path%", systemPath);
            body = body.Replace("%filtername%", filterName);
            body = body.Replace("%user%", user.Name);
            body = body.Replace("%pagename%", pageName);

          
            Subject = subject;
            Body = body;
            Recipient = user.Email;
        }
    }
}

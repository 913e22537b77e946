/*
 * Builds the welcome e-mail for a new user from the NewUser template, carrying their login and
 * plain password. The thread culture is set to the user's language before
 * InitTextForCurrentLanguage is called, and it stays set afterwards.
 */
using AlraNix.Domain.Models;
using System;
using System.Linq;
using System.Threading;

namespace AlraNix.Domain.Notifications {
    public class NotificationUserMail {
        public string Recipient = string.Empty;
        public string Subject = string.Empty;
        public string Body = string.Empty;

        public NotificationUserMail(AlraNixDataContext dc, User user, string password)
        {
            // First throws if no NewUser template exists.
            var newUserNotification = dc.NotificationTemplates.First(nt => nt.TypeId == (int)NotificationType.NewUser);



            Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.CreateSpecificCulture(user.GetLanguage(dc));
            Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.CreateSpecificCulture(user.GetLanguage(dc));

            newUserNotification.InitTextForCurrentLanguage();

            var systemPath = string.Empty;
            var companyServiceDeskPath = user.Company.ServiceDeskPath;
            var accountServiceDeskPath = user.ServiceDeskPath;
            // The user's own path wins over the company's. With neither, %path% becomes empty, and
            // no trailing slash is added here.
            if (!String.IsNullOrEmpty(accountServiceDeskPath))
            {
                systemPath = accountServiceDeskPath;
            }
            else if (!String.IsNullOrEmpty(companyServiceDeskPath))
            {
                systemPath = companyServiceDeskPath;
            }


            string body = newUserNotification.Message.Replace("%path%", systemPath);
            body = body.Replace("%user%", user.Login);
            body = body.Replace("%password%", password);

            Subject = newUserNotification.Subject;
            Body = body;
            Recipient = user.Email;
        }
    }
}

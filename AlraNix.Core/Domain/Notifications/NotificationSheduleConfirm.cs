/*
 * Builds the e-mail that asks a user's manager to confirm a schedule change, using the
 * NewScheduleChangeConfirm template. The constructor chooses a base path and fills the user
 * placeholders in the template body. GetLink then turns the confirm and schedule link placeholders
 * into anchors before the public fields are set. Recipient, subject and body are the only output;
 * nothing is sent here.
 */
using AlraNix.Domain.Models;
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace AlraNix.Domain.Notifications {
    public class NotificationSheduleConfirm {
        public string Recipient = string.Empty;
        public string RecipientName = string.Empty;
        public string Subject = string.Empty;
        public string Body = string.Empty;

        public NotificationSheduleConfirm(AlraNixDataContext dc, User user, int scheduleid)
        {
            var manager = user.GetManager(dc);
            // First throws when no template of this type exists.
            var newUserNotification = dc.NotificationTemplates.First(nt => nt.TypeId == (int)NotificationType.NewScheduleChangeConfirm);
            
            newUserNotification.InitTextForCurrentLanguage();

            string systemPath = "";
            var companyServiceDeskPath = manager.Company.ServiceDeskPath;
            var accountServiceDeskPath = manager.ServiceDeskPath;
            // The user's row for this schedule supplies the confirm link id; without one, the
            // confirm placeholder is removed.
            var userSchedule = dc.UserSchedules.FirstOrDefault(x => x.UserId == user.Id && x.ScheduleId == scheduleid);


            // Base path priority is the manager's own path, then the manager's company path, then
            // the first setting whose key contains "SystemPath", else empty.
            if (!String.IsNullOrEmpty(accountServiceDeskPath))
            {
                systemPath = accountServiceDeskPath;
            }
            else if (!String.IsNullOrEmpty(companyServiceDeskPath))
            {
                systemPath = companyServiceDeskPath;
            }
            else
            {
                var settingSystemPath = dc.Settings.FirstOrDefault(s => s.Key.IndexOf("SystemPath") > -1);

                systemPath = (settingSystemPath != null) ? settingSystemPath.Value : "";
            }
            // Ensures a trailing slash so link paths can be appended directly; an empty path
            // becomes "/".
            if (!systemPath.EndsWith("/"))
                systemPath += '/';


            // String.Replace with a null value removes the placeholder, so missing user fields
            // leave no text behind.
            var body = newUserNotification.Message.Replace("%path%", systemPath);
            body = body.Replace("%managername%", manager.Name);
            body = body.Replace("%username%", user.Name);
            body = body.Replace("%user%", user.Login);
            body = body.Replace("%email%", user.Email);
            body = body.Replace("%position%", user.Position);
            body = body.Replace("%phone%", user.Phone);
            body = body.Replace("%mobilephone%", user.MobilePhone);
            body = body.Replace("%company%", user.Company.Name);
            body = body.Replace("%systemrole%", user.Role.Name);
            body = body.Replace("%comments%", user.Comments);

            //Получение ссылки на график
            body = GetLink(body, userSchedule != null ? userSchedule.Id : 0 , systemPath, LinkType.Confirm);
            // The schedule link uses the schedule id itself, not the user-schedule row id used for
            // the confirm link.
            body = GetLink(body, scheduleid, systemPath, LinkType.Schedule);

            Subject = newUserNotification.Subject;
            Body = body;
            Recipient = manager.Email;
            RecipientName = manager.Name;
        }

        /// <summary>
        /// Replaces every %confirmlink{...}% or %schedulelink{...}% placeholder with one anchor. It
        /// removes them all instead when the id is 0 or no placeholder is found.
        /// </summary>
        private string GetLink(string message, int scheduleid, string systemPath, LinkType type)
        {
            string customName = "";
            string pattern = type == LinkType.Confirm ? @"%confirmlink\{(.*?)\}%" : @"%schedulelink\{(.*?)\}%";

            if (scheduleid != 0)
            {
                Regex r = new Regex(pattern);
                Match matchCode = r.Match(message);

                if (matchCode.Success)
                {
                    // The text inside the braces sets the link text only when it contains a double
                    // quote: for {"Confirm"} the quotes are stripped and "Confirm" is used.
                    // Otherwise the resource text is used.
                    Group g = matchCode.Groups[1];

                    Regex codeName = new Regex("\".*?\"?");
                    if (codeName.IsMatch(g.Value))
                    {
                        customName = g.Value.Replace("\"", "").Replace("\"", "").Trim();
                    }

                    if (string.IsNullOrEmpty(customName))
                    {
                        customName = ResourceHelper.GeneralResource("Notificationrule", "Change status", "Изменить статус");
                    }

                    var str = new System.Text.StringBuilder();

                    try
                    {
                        // Every occurrence gets the anchor built from the first match's text. The
                        // confirm link points to the ConfirmUserSchedule route and the other to
                        // the schedule page, each with the id appended.
                        return type == LinkType.Confirm ?
                             Regex.Replace(message, pattern, str.Append(String.Format(@"<a href=""{0}schedule.ivp/ConfirmUserSchedule/{1}"">{2}</a>", systemPath, scheduleid, customName)).ToString()) :
                             Regex.Replace(message, pattern, str.Append(String.Format(@"<a href=""{0}schedule.ivp/schedule/{1}"">{2}</a>", systemPath, scheduleid, customName)).ToString());
                    }
                    catch (Exception)
                    {

                        // If building or inserting the anchor throws, the placeholders are dropped
                        // rather than left raw in the mail.
                        return Regex.Replace(message, pattern, "");
                    }

                }
            }


            return Regex.Replace(message, pattern, "");
        }
    }
}

/*
 * Prepares an e-mail carrying the mobile app link for one platform, using its own short-lived data
 * context. First throws when the user id does not exist. The platform is appended verbatim to the
 * resource key, so "Android" reads "Common.MoblileAppLinkAndroid".
 */
using AlraNix.Domain.Models;
using System.Linq;

namespace AlraNix.Domain.Notifications
{
    public class NotificationUserMobileApp
    {
        public string Recipient { get; private set; } = string.Empty;
        public string Subject { get; private set; } = string.Empty;
        public string Body { get; private set; } = string.Empty;

        public NotificationUserMobileApp(int userId, string platform)
        {
            using var dc = new AlraNixDataContext();

            
                Recipient = dc.Users.Where(p => p.Id == userId).Select(s => s.Email).First();
                Subject = ResourceHelper.GeneralResource("User.MobileApplicationLinkSubjectMessage");
                Body =  ResourceHelper.GeneralResource("Common.MoblileAppLink" + platform);
           
            
        }
    }
}

/*
 * Queues a test push for one of the calling user's registered devices. AddTestPush validates the
 * device type and token, then finds a matching device that is not flagged invalid. It saves a
 * single PushNotification linked to that device in one submit.
 */
using AlraNix.API.Domain.Models.Edits;
using AlraNix.Domain.Models;
using AlraNix.Security;
using System;
using System.Linq;

namespace AlraNix.API.Domain.Services
{
    public class PushService : IPushService
    {
        public void AddTestPush(IAlraNixIdentity identity, AlraNixDataContext dc, UserDeviceEdit model)
        {
            // The type check ignores case, so "Android" or "IOS" pass; anything else, including an
            // empty value, throws.
            if (string.IsNullOrEmpty(model.DeviceType) || (model.DeviceType.ToLower() != "android" && model.DeviceType.ToLower() != "ios"))
            {
                throw new Exception(ResourceHelper.GeneralResource("User.DeviceTypeWrong"));
            }
            if (string.IsNullOrEmpty(model.Token))
            {
                throw new Exception(ResourceHelper.GeneralResource("User.TokenNotEmpty"));
            }

            bool isAndroid = model.DeviceType.ToLower() == "android";

            // Android devices are matched on RegistrationId and iOS devices on Token. A null
            // IsInvalid counts as valid.
            var device = dc.UserDevices.FirstOrDefault(d => d.UserId == identity.Id &&
               (!d.IsInvalid.HasValue || !d.IsInvalid.Value) &&
               ((isAndroid && d.RegistrationId == model.Token) || (!isAndroid && d.Token == model.Token)));
            // Also reached when the token belongs only to another user's device.
            if (device == null)
            {
                throw new Exception(ResourceHelper.GeneralResource("User.DeviceNotFound"));
            }

            var push = new PushNotification()
            {
                Message = ResourceHelper.GeneralResource("Notification.TestPushMessage"),
                InsertDate = DateTime.Now,
                TaskId = 0,
                Badge = 1,
                Status = 1
            };
            push.PushNotificationDevices.Add(new PushNotificationDevice()
            {
                UserDevice = device,
                Status = 1
            });
            dc.PushNotifications.Add(push);
            dc.SubmitChanges();
        }
    }
}

using System;
using System.Linq;
using AlraNix.API.Domain.Models.Edits;
using AlraNix.Domain;
using AlraNix.Domain.Models;
using AlraNix.Security;

namespace AlraNix.API.Domain.Services
{
    /// <summary>
    /// Push tokens of the caller's devices: Android keeps it in RegistrationId, the others in Token (as PushService reads them).
    /// </summary>
    public class TokenService : ITokenService
    {
        public void AddToken(IAlraNixIdentity identity, AlraNixDataContext dc, UserDeviceEdit model)
        {
            var type = GetDeviceType(model.DeviceType);
            if (string.IsNullOrEmpty(model.Token))
                throw new Exception(ResourceHelper.GeneralResource("User.TokenNotEmpty"));

            var device = (string.IsNullOrEmpty(model.OldToken) ? null : Find(dc, type, model.OldToken)) ?? Find(dc, type, model.Token);
            if (device == null)
            {
                device = new UserDevice { UserDeviceType = (byte)type };
                dc.UserDevices.Add(device);
            }
            device.UserId = identity.Id;
            device.IsInvalid = null;
            if (type == UserDeviceTypeEnum.Android)
                device.RegistrationId = model.Token;
            else
                device.Token = model.Token;
            dc.SubmitChanges();
        }

        public bool DeleteToken(IAlraNixIdentity identity, AlraNixDataContext dc, string deviceType, string token)
        {
            var type = GetDeviceType(deviceType);
            var device = Find(dc, type, token);
            if (device == null || device.UserId != identity.Id)
                return false;
            dc.UserDevices.Remove(device);
            dc.SubmitChanges();
            return true;
        }

        private static UserDevice Find(AlraNixDataContext dc, UserDeviceTypeEnum type, string token)
        {
            return type == UserDeviceTypeEnum.Android
                ? dc.UserDevices.FirstOrDefault(d => d.UserDeviceType == (byte)type && d.RegistrationId == token)
                : dc.UserDevices.FirstOrDefault(d => d.UserDeviceType == (byte)type && d.Token == token);
        }

        private static UserDeviceTypeEnum GetDeviceType(string deviceType)
        {
            if (!Enum.TryParse(deviceType, true, out UserDeviceTypeEnum type) || !Enum.IsDefined(type))
                throw new Exception(ResourceHelper.GeneralResource("User.DeviceTypeWrong"));
            return type;
        }
    }
}

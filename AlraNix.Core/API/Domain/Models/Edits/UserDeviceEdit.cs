/*
 * Device registration by name, type and token; OldToken carries the previous token beside the new
 * one.
 */
namespace AlraNix.API.Domain.Models.Edits
{
    public class UserDeviceEdit
    {
        public string DeviceName { get; set; }

        public string Token { get; set; }

        public string DeviceType { get; set; }

        public string OldToken { get; set; }
    }
}

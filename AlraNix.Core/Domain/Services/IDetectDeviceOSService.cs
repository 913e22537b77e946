/*
 * Reports the device operating system as a nullable DeviceOS, and its version as a string.
 */
namespace AlraNix.Domain.Services
{
    public interface IDetectDeviceOSService
    {
        public DeviceOS? GetDeviceOS();
        string GetDeviceOSVersion();
    }
}

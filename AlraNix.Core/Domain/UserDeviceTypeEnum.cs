/*
 * User device kinds: Web 0, iOS 1, Android 2.
 */
namespace AlraNix.Domain
{
    public enum UserDeviceTypeEnum
    {
        Web = 0,
        IOS = 1,
        Android = 2
    }
}

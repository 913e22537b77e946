using System.Text.RegularExpressions;
using AlraNix.Helpers;

namespace AlraNix.Domain.Services
{
    /// <summary>
    /// The mobile OS of the current request, read from its User-Agent; null for other clients.
    /// </summary>
    public class DetectDeviceOSService : IDetectDeviceOSService
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

        private static string UserAgent => AppServicesHelper.HttpContext_Current?.Request.Headers["User-Agent"].ToString() ?? string.Empty;

        public DeviceOS? GetDeviceOS()
        {
            var userAgent = UserAgent;
            // Windows Phone agents also name Android and iPhone, so they are tested first.
            if (Regex.IsMatch(userAgent, @"Windows Phone", Options))
                return DeviceOS.WindowsPhone;
            if (Regex.IsMatch(userAgent, @"Android|okhttp", Options))
                return DeviceOS.Android;
            if (Regex.IsMatch(userAgent, @"iPhone|iPad|iPod|\biOS\b|CFNetwork|Darwin", Options))
                return DeviceOS.IOS;
            return null;
        }

        public string GetDeviceOSVersion()
        {
            var match = Regex.Match(UserAgent, @"(?:Windows Phone(?: OS)?|Android|(?:iPhone )?OS|iOS)[ /]?(\d+(?:[._]\d+)*)", Options);
            return match.Success ? match.Groups[1].Value.Replace('_', '.') : null;
        }
    }
}

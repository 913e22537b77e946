using AngleSharp;
using Ganss.Xss;
using System;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace AlraNix.Common.Helpers
{
    public static class XSSHelper
    {
        /// <summary>
        /// One shared sanitizer with default settings serves every Clear method.
        /// </summary>
        public static HtmlSanitizer _sanitizer = new HtmlSanitizer();
        public static string ClearXXS(this string str)
        {
            return SanitizeAndDecode(str);
        }

        public static string ClearPhoneXXS(this string str)
        {
            return SanitizeAndDecode(str);
        }

        public static string ClearEmailXXS(this string str)
        {
            return SanitizeAndDecode(str);
        }

        private static string SanitizeAndDecode(string str)
        {
            var sanitized = _sanitizer.Sanitize(str);
            // Decoding turns entities such as &amp; back into plain characters.
            var decoded = WebUtility.HtmlDecode(sanitized);
            // Only return the decoded text when it yields the same sanitized markup again
            return _sanitizer.Sanitize(decoded) == sanitized ? decoded : sanitized;
        }

        /// <summary>
        /// The same token always gives the same hash, so a stored hash matches the token presented later.
        /// </summary>
        public static string HashToken(this string str)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(str));
                return Convert.ToHexString(bytes).ToLowerInvariant();
            }
        }

        /// <summary>
        /// 32 bytes give 43 characters once padding is trimmed; 16 give 22.
        /// </summary>
        public static string GenerateSecureToken(int byteLength = 32)
        {
            using var rng = RandomNumberGenerator.Create();
            var bytes = new byte[byteLength];
            rng.GetBytes(bytes);

            // Base64UrlSafe
            return Convert.ToBase64String(bytes)
                .Replace('+', '-')
                .Replace('/', '_')
                .TrimEnd('=');
        }
    }
}

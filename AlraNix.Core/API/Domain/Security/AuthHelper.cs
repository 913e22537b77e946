/*
 * Static helpers: an MD5 hex digest of a string, and the id of the signed-in identity.
 */
using System.Security.Cryptography;
using AlraNix.Domain.Models;
using AlraNix.Domain.Security;
using AlraNix.Helpers;
using AlraNix.Security;

namespace AlraNix.API.Domain.Security
{
    public static class AuthHelper
    {
        /// <summary>
        /// Hashes the ASCII bytes of source and writes all 16 digest bytes as two lowercase hex
        /// digits each, giving a 32-character result. Null or empty input gives an empty string.
        /// </summary>
        public static string MD5Encode(string source)
        {
            if (string.IsNullOrEmpty(source))
            {
                return "";
            }

            System.Text.Encoding enc = new System.Text.ASCIIEncoding();
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            byte[] buffer = md5.ComputeHash(enc.GetBytes(source));
            string resString = "";
            for (int i = 0; i < 16; i++)
            {
                resString += string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:x02}", buffer[i]);
            }
            return resString;
        }

        /// <summary>
        /// Returns -1 when the current user's identity is not an IAlraNixIdentity.
        /// </summary>
        public static int GetIdentityId()
        {
            if (
                AppServicesHelper.HttpContext_Current.User.Identity is not IAlraNixIdentity identity
            )
            {
                return -1;
            }

            return identity.Id;
        }
    }
}

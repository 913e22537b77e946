/*
 * Chooses the request's culture from a per-host cookie and applies it to the current thread's
 * culture and UI culture. Without a usable cookie it falls back to the AppSettings
 * defaultLanguage, or "ru" when that is not set.
 */
using Microsoft.AspNetCore.Http;
using static AlraNix.Helpers.ConfigurationHelper;
using System;
using System.Globalization;
using System.Threading;

namespace AlraNix.Helpers
{
    public class LanguageHelper
    {
        public static string Localization(HttpContext context)
        {
            // The host "localhost:5000" gives the cookie name "LANG_localhost_5000".
            var cookieName = string.Format(CultureInfo.InvariantCulture, "LANG_{0}", context.Request.Host.ToString().Replace(":", "_"));
            string defaultLanguage = AppSettings["defaultLanguage"] ?? "ru";
            string culture = defaultLanguage;

            if (context.Request.Cookies[cookieName] != null)
            {
                culture = context.Request.Cookies[cookieName];
                // Only values of the form "lang=xx" count. "lang=en-US" yields "en-US", while any
                // other value, or a bare "lang=", falls back to the default.
                if (culture.StartsWith("lang="))
                {
                    culture = culture.Substring(5);
                }
                else
                {
                    culture = defaultLanguage;
                }

                if (string.IsNullOrEmpty(culture))
                {
                    culture = defaultLanguage;
                }
            }

            // Without the cookie the request runs in the default language.
            CultureInfo info = CultureInfo.CreateSpecificCulture(culture);
            Thread.CurrentThread.CurrentCulture = info;
            Thread.CurrentThread.CurrentUICulture = info;

            // Returns the name as read, not the specific culture created from it, so "ru" stays
            // "ru".
            return culture;
        }
    }
}

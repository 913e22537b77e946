/*
 * Works out URL strings for the current request. It builds an absolute base href from the
 * request's scheme, host, port and path base. It splits an app-relative URL into controller,
 * action and later segments, filling in defaults. It finds a rewrite target by testing the request
 * path against regex patterns, taken either from a NameValueCollection or from the "urlRewrite"
 * configuration section.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;

namespace AlraNix.Common.Helpers
{
    public static class URLHelper
    {
        public const string DefaultControllerName = "DefaultController";
        public const string DefaultAction = "Default";

        /// <summary>
        /// Create a HTML base tag. Commonly used in nested pages such as when MapPath() locates local server files.
        /// </summary>
        /// <param name="context">The HttpContext</param>
        public static string GetBaseHref(HttpContext context)
        {
            StringBuilder sb = new StringBuilder();

            if (context.Request.IsHttps)
                sb.Append("https://").Append(context.Request.Host.Host);
            else
                sb.Append("http://").Append(context.Request.Host.Host);

            if (((context.Request.Host.Port ?? 80) != 80) && ((context.Request.Host.Port ?? 80) != 443))
                sb.Append(':').Append((context.Request.Host.Port ?? 80).ToString(System.Globalization.CultureInfo.InvariantCulture));

            sb.Append(context.Request.PathBase);
            string baseURL = sb.ToString();
            // The trailing slash makes relative links resolve under the path base rather than
            // beside its last segment.
            if (!baseURL.EndsWith("/"))
                baseURL += "/";

            return baseURL;
        }

        /// <summary>
        /// Vráti časti URL ktoré použije MVC ako Controller, Action a ďalej
        /// </summary>
        /// <param name="url">URL relatívna k root (tj. začínajúca / alebo ~/)</param>
        /// <returns></returns>
        public static string[] GetURLParts(string url)
        {
            if (url.StartsWith("~/"))
                url = url.Remove(0, 2);

            char[] delimiterChars = new char[] { '/', '\\' };
            url = url.TrimStart(delimiterChars).TrimEnd(delimiterChars);
            var arr = url.Split('/');
            // At least two slots are kept, so "~/Products" gives ["Products", "Default"] and the
            // controller and action slots always exist.
            var results = new string[arr.Length < 2 ? 2 : arr.Length];
            results[0] = DefaultControllerName;
            results[1] = DefaultAction;
            // An empty URL still splits into one empty segment, so it is skipped here to keep both
            // defaults.
            if (!String.IsNullOrEmpty(url))
                for (int i = 0; i < arr.Length; i++)
                    results[i] = arr[i];

            return results;
        }

        public static string GetRedirectUrl(String originalURL, String appPath, NameValueCollection urls)
        {
            if (urls == null)
                return null;

            // "~" is replaced by the application path in the URL and in every pattern, so both are
            // compared in the same absolute form.
            originalURL = originalURL.Replace("~", appPath);
            // Each key is a case-insensitive regex and its value is the replacement, which may use
            // group references. Matching is lazy, and FirstOrDefault returns the result of the
            // first matching key in collection order, or null when nothing matches.
            var matches = urls.Keys.Cast<string>()
                .Select(pattern => new
                {
                    pattern = pattern,
                    re = new Regex(pattern.ToString(System.Globalization.CultureInfo.InvariantCulture).Replace("~", appPath), RegexOptions.IgnoreCase)
                })
                .Where(c => c.re.IsMatch(originalURL))
                .Select(c => c.re.Replace(originalURL, urls[c.pattern]));

            return matches.FirstOrDefault();
        }

        public static string GetRedirectUrl(String originalURL, String appPath)
        {
            var urls = new NameValueCollection();
            // When there is no configuration or section, the collection stays empty and the result
            // is null.
            foreach (var c in AlraNix.Helpers.ConfigurationHelper.Configuration?.GetSection("urlRewrite").GetChildren() ?? Enumerable.Empty<Microsoft.Extensions.Configuration.IConfigurationSection>())
                urls[c.Key] = c.Value;
            return GetRedirectUrl(originalURL, appPath, urls);
        }


    }
}

/*
 * Sets the visitor's language by writing a year-long cookie holding the given culture name, then
 * redirects. The one-argument Change always returns the user to the application root. The
 * two-argument form picks the cookie name from the languageCookieKey setting or the request host,
 * and follows returnURL only when IsLocalUrl accepts it.
 */
using System;
using System.Globalization;
using AlraNix.Helpers;
using Microsoft.AspNetCore.Http;

namespace AlraNix.Web.Infrastructure.Controller;

public class LanguageController : ControllerBase
{
	public virtual void Change(string lang)
	{
		Change(lang, Request.PathBase + "/");
	}

	public void Change(string lang, string returnURL)
	{
		// An unrecognised culture name throws here, before any cookie is written.
		CultureInfo.CreateSpecificCulture(lang);

		var cookieName = ConfigurationHelper.AppSettings["languageCookieKey"];

		if (string.IsNullOrEmpty(cookieName))
		{
			// Example: host "localhost:5000" gives cookie name "LANG_localhost_5000".
			cookieName = string.Format(CultureInfo.InvariantCulture, "LANG_{0}", Request.Host.ToString().Replace(":", "_"));
		}

		Response.Cookies.Append(cookieName, "lang=" + lang, new CookieOptions { Expires = DateTime.Now.AddYears(1) });

		Response.Redirect(IsLocalUrl(returnURL) ? returnURL : Request.PathBase + "/");
	}

	private bool IsLocalUrl(string url)
	{
		if (string.IsNullOrEmpty(url))
		{
			return false;
		}

		// The page's own address (the Referer) is this site's: it is kept when its host is this one.
		Uri uri;
		if (Uri.TryCreate(url, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
		{
			return string.Equals(uri.Authority, Request.Host.ToString(), StringComparison.OrdinalIgnoreCase);
		}

		if (url.StartsWith("~/", StringComparison.Ordinal))
		{
			url = url.Substring(1);
		}

		// "~/x" becomes "/x" and passes, as do "/" and "/a", while "//x" and "/\x" are rejected.
		return url[0] == '/' && (url.Length == 1 || (url[1] != '/' && url[1] != '\\'));
	}
}

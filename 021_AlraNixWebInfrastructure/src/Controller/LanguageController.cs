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
		CultureInfo.CreateSpecificCulture(lang);

		var cookieName = ConfigurationHelper.AppSettings["languageCookieKey"];

		if (string.IsNullOrEmpty(cookieName))
		{
			cookieName = string.Format(CultureInfo.InvariantCulture, "LANG_{0}", Request.Host.ToString().Replace(":", "_"));
		}

		Response.Cookies.Append(cookieName, "lang=" + lang, new CookieOptions { Expires = DateTime.Now.AddYears(1) });

		Response.Redirect(returnURL);
	}
}

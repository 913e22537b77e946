/*
 * Saves the requested host and path in session as the page to return to after login, then sets the
 * response status code.
 */
using Microsoft.AspNetCore.Http;

namespace AlraNix.Web.Infrastructure
{
	public static class ContextExtension
	{
		public static void EndResponse(this HttpContext context, int statusCode)
		{
			context.Session.SetString("RedirectAfterLogin", context.Request.Host.ToString() + context.Request.Path);
			context.Response.StatusCode = statusCode;
		}
	}
}

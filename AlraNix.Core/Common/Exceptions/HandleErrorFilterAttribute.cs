/*
 * MVC exception filter that turns chosen exceptions into a status code and an optional static HTML
 * page. OnException maps AlraNixFilterException to code 602 and AlraNixWebException, thrown
 * directly or as the immediate inner exception, to its StatusCode, marking the exception handled;
 * other exceptions go to the base filter. ShowErrorStaticHtml loads the page for the code and
 * passes it to ShowError, which sets the status and writes the body.
 */
using System;
using System.Globalization;
using System.IO;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using AlraNix.Helpers;

namespace AlraNix.Common.Exceptions
{
	/// <summary>
	/// Перехватывает ошибки, работает для HTTP-запросов, вызванных из действия контроллера.
	/// </summary>
	public class HandleErrorFilterAttribute : ExceptionFilterAttribute
	{
		public override void OnException (ExceptionContext filterContext)
		{
			if (filterContext == null) {
				throw new ArgumentNullException("filterContext");
			}
			// Another filter already handled it, so the response is left as is.
			if (filterContext.ExceptionHandled) {
				return;
			}

			var exc = filterContext.Exception;
			var excType = filterContext.Exception.GetType();
			var context = filterContext.HttpContext;

			// Exact type checks, so subclasses fall through to the base handler; only one level of
			// inner exception is examined.
			if (excType == typeof (AlraNixFilterException)) {
				filterContext.ExceptionHandled = true;
				ShowErrorStaticHtml(context, 602);
			} else if (excType == typeof (AlraNixWebException)) {
				filterContext.ExceptionHandled = true;
				ShowErrorStaticHtml(context, ((AlraNixWebException)exc).StatusCode);
			} else if (exc.InnerException != null && exc.InnerException.GetType() == typeof (AlraNixWebException)) {
				filterContext.ExceptionHandled = true;
				ShowErrorStaticHtml(context, ((AlraNixWebException)exc.InnerException).StatusCode);
			} else {
				base.OnException(filterContext);
			}
		}

		public static void ShowErrorStaticHtml(HttpContext context,int errorCode, string redirectAfterLoginUrl = null)
		{
			// For code 404 this reads ContentRootPath/wwwroot/errors/404.htm, replacing %MainPageUrl% as the
			// .ivp handler does; a missing file leaves the body empty and only the status is set.
			string fname = Path.Combine(AppServicesHelper.HostingEnvironment.ContentRootPath, string.Format(CultureInfo.InvariantCulture, "wwwroot/errors/{0}.htm", errorCode));
			var errHtml = string.Empty;
			if (File.Exists(fname)) {
				var file = new System.IO.StreamReader(fname, System.Text.Encoding.UTF8);
				errHtml = file.ReadToEnd();
				// The link targets the Task page with reset=true on the current scheme, host and
				// path base.
				errHtml = errHtml.Replace("%MainPageUrl%", $"{context.Request.Scheme}://{context.Request.Host}{context.Request.PathBase}/Task?reset=true");
				file.Close();
			}
			ShowError(context, errorCode, errHtml, redirectAfterLoginUrl);
		}

		public static void ShowError(HttpContext context, int errorCode, string errorMessage, string redirectAfterLoginUrl)
		{
			context.Response.StatusCode = errorCode;
			if (! string.IsNullOrEmpty(errorMessage)) {
				// Blocks on the asynchronous write so this static method finishes synchronously.
				context.Response.WriteAsync(errorMessage).Wait();
			}
		}
	}
}

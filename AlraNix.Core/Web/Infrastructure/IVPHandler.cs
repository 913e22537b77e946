/*
 * Routes a request path shaped like controller/action/parameters to a controller method found by
 * reflection, runs it, and turns refusals and failures into status pages read from wwwroot/errors.
 * ProcessRequest drives the whole path. ControllerFactory resolves the controller type and the
 * method by name and argument count. Tariff and security attributes are checked before the call,
 * and the session keeps the URL to return to after login.
 */
using AlraNix.Common.Exceptions;
using AlraNix.Helpers;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.Controller;
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;

namespace AlraNix.Web.Infrastructure
{
	public class IVPHandler
	{
		public virtual void ProcessRequest(HttpContext context)
		{
			string pureUrl = context.Request.Path.ToString();

			// Photo responses under user.ivp may be cached by clients for 6000 seconds; every
			// other response is sent as no-cache, no-store.
			if (pureUrl.ToLower().Contains("user.ivp/photo/"))
				context.Response.Headers["Cache-Control"] = "max-age=6000";
			else
				context.Response.Headers["Cache-Control"] = "no-cache, no-store";

			if (pureUrl.ToLower().EndsWith("~/login"))
			{
				context.Response.Redirect(context.Request.PathBase + "/Login/LogOn");
				return;
			}

			// Example: "/Task.ivp/Edit/5" gives ["Task.ivp", "Edit", "5"], and GetController
			// strips the ".ivp". An empty path becomes Task/Index.
			List<string> urlSegments = pureUrl.Trim('/')
				.Split(new[] { "/" }, StringSplitOptions.RemoveEmptyEntries).ToList();

			// Строка запроса по умолчанию
			if (urlSegments.Count == 0)
				urlSegments.Add("Task");
			// Действие по умолчанию
			if (urlSegments.Count == 1)
				urlSegments.Add("Index");

			IController controller = ControllerFactory.GetController(urlSegments[0]);
			if (controller == null)
			{
				ShowErrorStaticHtml(context, 404);
				return;
			}

			// Segments after the action become string arguments; GetAction matches methods by
			// exactly this count, so "/Task.ivp/Edit/5" needs a one-parameter Edit.
			object[] parameters = new object[urlSegments.Count - 2];
			// Копирование параметров в коллекцию
			for (int i = 2; i < urlSegments.Count; i++)
				parameters[i - 2] = urlSegments[i];

			MethodInfo action = ControllerFactory.GetAction(controller, urlSegments[1].ToLower(), parameters.Length);

			if (action is null)
			{
				// An unknown action falls back to a method named default with the same parameter
				// count; the action segment itself is not passed to it.
				action = ControllerFactory.GetAction(controller, "default", parameters.Length);
				if (action is null)
				{
					ShowErrorStaticHtml(context, 404);
					return;
				}
			}

			// The query string is kept so the stored return URL and the refusal page carry it.
			pureUrl += context.Request.QueryString.ToString();

			IAlraNixIdentity user = context.User.Identity as IAlraNixIdentity;

			// Attributes come from the controller class unless the action has its own
			// SecurityAttribute or AllowAnonymous, in which case the method's attributes replace
			// the class's entirely.
			MemberInfo member = controller.GetType();
			if (action.GetCustomAttributes(typeof(SecurityAttribute), true).Length > 0 ||
			    action.GetCustomAttributes(typeof(Microsoft.AspNetCore.Authorization.AllowAnonymousAttribute), true).Length > 0)
				member = action;

			List<AllowedTariffAttribute> allowedTariffAttributes = member.GetCustomAttributes(typeof(AllowedTariffAttribute), true).
			                                                              Cast<AllowedTariffAttribute>()?.ToList();
			// If tariff attributes exist and none is satisfied, the page answers 404 as if it did
			// not exist.
			if (allowedTariffAttributes is not null && allowedTariffAttributes.Count > 0 && !allowedTariffAttributes.Any(s => s.IsOk()))
			{
				ShowErrorStaticHtml(context, 404);
				return;
			}

			if (!CheckSecurity(member, user))
			{
				// Редирект должен быть сразу за этим блоком
				if (user == null && urlSegments[0] != "login")
				{
					// An anonymous non-AJAX request is sent to login with its URL saved, but a
					// repeat of the same saved URL clears it instead. AJAX requests get 403, and
					// signed-in users get 403.
					if (context.Request.Headers["X-Requested-With"] != "XMLHttpRequest")
					{
						if (Convert.ToString(context.Session.GetString("RedirectAfterLogin"), CultureInfo.InvariantCulture) == pureUrl)
							context.Session.Remove("RedirectAfterLogin");
						else
							context.Session.SetString("RedirectAfterLogin", pureUrl);

						context.Response.Redirect(context.Request.PathBase + "/login/logon");
						return;
					}
					else
						ShowErrorStaticHtml(context, 403);
				}
				else
					ShowErrorStaticHtml(context, 403, pureUrl);
				return;
			}
			try
			{
				// Reflection wraps thrown exceptions in TargetInvocationException, which is why
				// the inner exception is checked below.
				action.Invoke(controller, parameters);
			}
			catch (Exception ex)
			{
				// An exact AlraNixWebException type, thrown directly or wrapped by the
				// reflection call, becomes its own status page; subclasses do not match.
				if (ex.GetType() == typeof(AlraNixWebException))
				{
					int statusCode = ((AlraNixWebException)ex).StatusCode;
					ShowErrorStaticHtml(context, statusCode);
					return;
				}

				if (ex.InnerException != null && ex.InnerException.GetType() == typeof(AlraNixWebException))
				{
					int statusCode = ((AlraNixWebException)ex.InnerException).StatusCode;
					ShowErrorStaticHtml(context, statusCode);
					return;
				}

				// Any other failure writes the 601 page and is rethrown.
				if (ex.GetType() != typeof(ThreadAbortException))
					ShowErrorStaticHtml(context, 601);

				throw;
			}
		}

		/// <summary>
		/// Every SecurityAttribute must accept the user; a member with none passes, since All over
		/// an empty set is true.
		/// </summary>
		private static bool CheckSecurity(MemberInfo member, IAlraNixIdentity user) =>
			member.GetCustomAttributes(typeof(SecurityAttribute), true)
			      .Cast<SecurityAttribute>()
			      .All(attr => attr.IsOK(user));

		private static void ShowErrorStaticHtml(HttpContext context, int errorCode, string redirectAfterLoginUrl = null)
		{
			// Code 404 reads ContentRoot/wwwroot/errors/404.htm; if the file is absent only the
			// status code is set.
			string path = Path.Combine(AppServicesHelper.HostingEnvironment.ContentRootPath,
			                           "wwwroot", $"errors/{errorCode}.htm");

			string content = "";
			if (File.Exists(path))
			{
				StreamReader reader = new(path, Encoding.UTF8);
				content = reader.ReadToEnd();
				content = content.Replace("%MainPageUrl%", $"{context.Request.Scheme}://{context.Request.Host}{context.Request.PathBase}/Task?reset=true");
				reader.Close();
			}
			ShowError(context, errorCode, content, redirectAfterLoginUrl);
		}

		private static void ShowError(HttpContext context, int errorCode, string errorMessage, string redirectAfterLoginUrl)
		{
			context.Response.StatusCode = errorCode;
			if (!string.IsNullOrEmpty(errorMessage))
			{
				context.Response.WriteAsync(errorMessage).Wait();
			}
		}

		/// <summary>
		/// Path is relative to the content root, with leading "~", "/" and "\" removed and slashes
		/// turned into the platform separator.
		/// </summary>
		public static string MapPath(string filePath) =>
			Path.Combine(AppServicesHelper.HostingEnvironment.ContentRootPath, (filePath ?? "").TrimStart('~').TrimStart('/').TrimStart('\\').Replace('/', Path.DirectorySeparatorChar));
	}
}

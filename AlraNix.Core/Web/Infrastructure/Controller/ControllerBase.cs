using AlraNix.Common;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Helpers;
using AlraNix.Helpers;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.View;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Claims;
using System.Text;
using System.Threading;

namespace AlraNix.Web.Infrastructure.Controller
{
	/// <summary>
	/// Each instance binds to the current request when constructed, so it is meant to be created
	/// once per request by ControllerFactory.
	/// </summary>
	public class ControllerBase : IController, IInitController
	{
		#region Свойства

		private readonly HttpContext _context;

		private bool _redirected;

		public string Name { get; protected set; }

		public string Action { get; protected set; }

		public HttpContext Context => _context;

		private readonly ISession _session;

		public ISession Session => _session;

		public HttpRequest Request => _context?.Request;

		public HttpResponse Response => _context?.Response;

		public ConcurrentDictionary<string, object> Application => AppServicesHelper.Application;

		public string TemplatePath { get; set; }

		public string LayoutPath { get; set; }

		public string BasePath { get; set; }

		public string Language => Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName.ToLower();

		private readonly ViewData _viewData;

		public ViewData ViewData => _viewData;

		public string MapPath(string filePath)
		{
			// Static asset folders live under wwwroot, so "~/js/a.js" maps to
			// ContentRoot/wwwroot/js/a.js; other paths map directly under the content root.
			if (new List<string> {"~/xml/",
			                      "~/js/",
			                      "~/css/",
			                      "~/img/",
			                      "~/help/",
			                      "~/tempfiles/"
			                     }.Any(s => (filePath ?? "").ToLower().StartsWith(s)))
				filePath = "wwwroot" + filePath.TrimStart('~');

			return Path.Combine(AppServicesHelper.HostingEnvironment.ContentRootPath, (filePath ?? "").TrimStart('~').TrimStart('/'));
		}

		// Получения ссылки на текущего пользователя
		public IAlraNixPrincipal Principal => _context.User as IAlraNixPrincipal;

		// Получения ссылки на текущую учетную запись
		public IAlraNixIdentity Identity => Principal?.Identity as IAlraNixIdentity;

		// Признак активной интеграции с ATC
		public bool IsAsteriskIntegrationEnabledOnClient
		{
			get
			{
				// One cookie per host, with ":" replaced so a port fits the name, e.g.
				// "ASTERISK_host_8080".
				string cookieName = $"ASTERISK_{_context.Request.Host}".Replace(":", "_");
				object cookieValue = _context.Request.Cookies[cookieName];

				if (cookieValue != null)
				{
					bool flag;
					// The value is written as "asterisk-integration=True"; stripping the prefix
					// and "=" leaves a bool to parse. An unparseable value counts as disabled.
					if (bool.TryParse(cookieValue.ToString().Replace("asterisk-integration", "").Replace("=", ""), out flag))
						return flag;
				}
				return false;
			}
		}

		#endregion Свойства

		public ControllerBase()
		{
			_context = AppServicesHelper.HttpContext_Current;
			_viewData = new ViewData();
			// Without a request or session, only empty ViewData is set up; Name, Action and the
			// Base URL remain unset.
			if (_context is null || _context.Session is null)
				return;

			_session = _context.Session;
			// Writes a value into an empty session so it holds at least one key.
			if (AppServicesHelper.HttpContext_Current.Session != null && AppServicesHelper.HttpContext_Current.Session.Keys.Count() == 0)
				AppServicesHelper.HttpContext_Current.Session.SetString("logged", "true");

			List<string> url = _context.Request.Path.Value.ToLower().Split('/').ToList();
			Name = GetType().Name.Replace("Controller", "").ToLower();
			// Action defaults to the last path segment, but the segment right after "{name}.ivp"
			// wins when present. Example: "/user.ivp/edit/5" gives Name "user", Action "edit".
			Action = url.Last().ToLower();
			int controllerIdx = url.IndexOf(Name + ".ivp");
			if (controllerIdx != -1 && url.Count > controllerIdx + 1)
				Action = url[controllerIdx + 1];

			_viewData["Base"] = string.Format(@"{0}://{1}{2}/", _context.Request.Scheme, Context.Request.Host,
											Context.Request.PathBase);
			_viewData["Controller"] = Name;
			_viewData["Action"] = Action;
			_viewData["AsteriskIntegration"] = IsAsteriskIntegrationEnabledOnClient;

			// Each application-wide value is exposed to templates as "Application" plus its key.
			foreach (string key in Application.Keys)
				ViewData["Application" + key] = Application[key];
		}

		/// <summary>
		/// Рендерит объект в формате JSon 
		/// </summary>
		/// <param name="obj">Объект для рендеринга</param>
		public void RenderJson(object obj)
		{
			string result;
			try
			{
				using (MemoryStream stream = new())
				{
					// DataContract serialization is tried first; any failure falls back to
					// Json.NET with MaxDepth 10.
					new DataContractJsonSerializer(obj.GetType()).WriteObject(stream, obj);
					result = Encoding.UTF8.GetString(stream.ToArray());
				}
			}
			catch
			{
				var settings = new JsonSerializerSettings {
						MaxDepth = 10
				};
				// A lazy proxy that loops back (role -> permissions -> role) goes out without its navigations.
				try { result = JsonConvert.SerializeObject(obj, settings); }
				catch (JsonSerializationException) { settings.ContractResolver = new SessionHelper.NoNavigations(); result = JsonConvert.SerializeObject(obj, settings); }
			}

			Response.WriteAsync(result).Wait();
		}

		public void RenderJson<TEntity>(object obj)
		{
			string result;
			try
			{
				using (MemoryStream stream = new())
				{
					new DataContractJsonSerializer(typeof(TEntity)).WriteObject(stream, obj);

					result = Encoding.UTF8.GetString(stream.ToArray());
				}
			}
			catch
			{
				// The fallback serializes via DerivedClassContractResolver built with TEntity and
				// true.
				result = JsonConvert.SerializeObject(obj, new JsonSerializerSettings {
						ContractResolver = new DerivedClassContractResolver(typeof(TEntity), true)
				});
			}

			Response.WriteAsync(result).Wait();
		}

		public void RenderXml(object obj)
		{
			string result;
			using (MemoryStream stream = new())
			{
				new System.Runtime.Serialization.DataContractSerializer(obj.GetType()).WriteObject(stream, obj);
				result = Encoding.UTF8.GetString(stream.ToArray());
			}

			Response.ContentType = "text/xml";
			Response.WriteAsync(result).Wait();
		}

		/// <summary>
		/// Рендерит представление по умолчанию для данных действий и контроллера
		/// </summary>
		public void RenderView() => RenderView(TemplatePath, LayoutPath, BasePath);

		/// <summary>
		///  Рендерит указанное представление 
		/// </summary>
		/// <param name="template">Путь к файлу с представлением</param>
		/// <param name="layout">Путь к файлу с макетом</param>
		public void RenderView(string template, string layout) => RenderView(template, layout, null);

		/// <summary>
		/// Рендерит указанное представление 
		/// </summary>
		/// <param name="template">Путь к файлу с представлением</param>
		/// <param name="layout">Путь к файлу с макетом</param>
		/// <param name="basePath"></param>
		public void RenderView(string template, string layout, string basePath)
		{
			// Layout "none" or a "nolayout" request value renders the template without a layout
			// and tells the template so.
			if (layout == "none" || !string.IsNullOrEmpty(RequestHelper.QueryForm(Request, "nolayout")))
			{
				layout = null;
				ViewData["nolayout"] = true;
			}
			_viewData["Language"] = Language;
			StringBuilder sb = new();
			try
			{
				NHaml.Template tpl = ViewFactory.GetView(this, ViewData, template, layout, basePath);

				StringWriter writer = new(sb);
				tpl.Render(writer);
			}
			catch (Exception) { throw; }
			Response.ContentType = "text/html; charset=utf-8";
			Response.WriteAsync(sb.ToString()).Wait();
		}

		public string RenderViewToString(string template)
		{
			ViewData["nolayout"] = true;
			_viewData["Language"] = Language;
			NHaml.Template tpl = ViewFactory.GetView(this, ViewData, template, null, BasePath);
			StringBuilder sb = new();
			StringWriter writer = new(sb);
			tpl.Render(writer);
			return sb.ToString();
		}

		/// <summary>
		/// Устанавливает редирект на указанное действие
		/// </summary>
		/// <param name="controllerName">Имя контроллера, к которому будет осуществлен редирект</param>
		/// <param name="actionName">Имя действия, к которому будет осуществлен редирект</param>
		/// <param name="parameters">Список параметров, передаваемых действию</param>
		public void RedirectToAction(string controllerName, string actionName, string[] parameters)
		{
			// Only the first redirect per controller instance takes effect; later calls are
			// ignored.
			if (_redirected)
				return;
			_redirected = true;
			// Task uses "Task/" while others use "Name.ivp/". Example: ("user","edit",["5"]) gives
			// "{Base}user.ivp/edit/5".
			string url = _viewData["Base"]?.ToString() + controllerName + (controllerName.ToLower() == "task" ? "/" : ".ivp/") + actionName;
			if (parameters != null)
				url = parameters.Aggregate(url, (current, param) => current + ("/" + param));

			List<string> queryParams = new();
			// closeaftersave is carried into the target URL so the next page keeps that behaviour.
			if (ViewData.ContainsKey("closeaftersave"))
				queryParams.Add("closeaftersave=" + ViewData["closeaftersave"]?.ToString());

			if (queryParams.Any())
				url = url + "?" + string.Join("&", queryParams);

			Response.Redirect(url);
		}

		/// <summary>
		/// Переопределенный метод, редиректит на действие внутри текущего контроллера
		/// </summary>
		/// <param name="actionName">Имя действия в текущем контроллере</param>
		/// <param name="parameters">Параметры, которые будут переданы в действие</param>
		public void RedirectToAction(string actionName, string[] parameters) => RedirectToAction(Name, actionName, parameters);

		/// <summary>
		/// Переопределенный метод, редиректит на действие внутри текущего контроллера
		/// </summary>
		/// <param name="actionName">Имя действия в текущем контроллере</param>
		public void RedirectToAction(string actionName) => RedirectToAction(Name, actionName, null);

		/// <summary>
		/// Устанавливает видимость и порядок следования переданных скриптов, в
		/// случае если путь к скрипту не "полный", сгенерированный код будет
		/// подгружать скрипт в папке скриптов
		/// </summary>
		public void RegisterScript(params string[] scripts)
		{
			List<string> l = new();
			if (ViewData.ContainsKey("scripts"))
				l = ViewData["scripts"] as List<string> ?? new List<string>();

			l.AddRange(scripts);

			// Keeps registration order and drops duplicates, so the first occurrence fixes a
			// script's position.
			ViewData["scripts"] = l.DistinctBy(s => s).ToList();
		}

		/// <summary>
		/// Удаляет упоминания переданных скриптов из страницы
		/// </summary>
		public void UnregisterScript(params string[] scripts)
		{
			List<string> l = new();
			if (ViewData.ContainsKey("scripts"))
				l = ViewData["scripts"] as List<string> ?? new List<string>();

			l = l.Except(scripts).ToList();

			ViewData["scripts"] = l.DistinctBy(s => s).ToList();
		}

		/// <summary>
		/// Устанавливает видимость и порядок следования переданных "полных" скриптов.
		/// Код, сгенерированный по составляемому таким образом списку, будет делать include
		/// в указанном порядке
		/// </summary>
		public void RegisterFullPathScripts(params string[] scripts)
		{
			List<string> scriptList;
			if (ViewData.ContainsKey("fpscripts"))
				scriptList = ViewData["fpscripts"] as List<string>;
			else
				scriptList = new List<string>();

			// A "fpscripts" value that is not a List<string> makes this call do nothing.
			if (scriptList is null)
				return;

			scriptList.AddRange(scripts);
			ViewData["fpscripts"] = scriptList;
		}

		/// <summary>
		/// Устанавливает видимость и порядок следования переданных стилей
		/// </summary>
		public void RegisterStylesheet(params string[] styles)
		{
			List<string> styleList;
			if (ViewData.ContainsKey("styles"))
				styleList = ViewData["styles"] as List<string>;
			else
				styleList = new List<string>();

			// A "styles" value that is not a List<string> makes this call do nothing; duplicates
			// are kept.
			if (styleList is null)
				return;

			styleList.AddRange(styles);
			ViewData["styles"] = styleList;
		}

		/// <summary>
		/// Устанавливает куки, определяющие состояние интеграции с ATC
		/// </summary>
		/// <param name="isEnabled">Признак состояния интеграции с ATC. Если true - интеграция активна</param>
		protected void SetAsteriskIntergrationCookie(bool isEnabled) =>
				// Устанавливаем новый cookie со значением
				Response.Cookies.Append(string.Format("ASTERISK_{0}", Request.Host.ToString().Replace(":", "_")),
				                        "asterisk-integration=" + isEnabled);

		/// <summary>
		/// Compiles the list view with the page layout ahead of time so that first rendering is
		/// faster; errors, such as a missing view, are ignored.
		/// </summary>
		void IInitController.InitView()
		{
			try
			{
				// Пытаемся отрендерить HAML-ы, пусть их сначала скомпилит.
				ViewFactory.GetView(this, ViewData, "~/views/" + GetType().Name.ToLower().Replace("controller", "") + "/list.haml", "~/views/layouts/page.haml", BasePath);
			}
			catch (Exception) { }
		}
	}
}

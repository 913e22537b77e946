/*
 * Boots the web application. On start it builds the Autofac container and registers areas,
 * filters, a Razor-only view engine, routes, bundles, message handlers, model binders and the
 * controller factory. It then applies SignalR timeouts from app settings. On each request it
 * reloads settings, runs a one-time first-request setup, strips the Server header, applies
 * localization and gives API calls session state; profiling stops at request end.
 */
namespace AlraNix
{
    using System;
    using System.Collections.Generic;
    using System.Web;
    using System.Web.Configuration;
    using System.Web.Http;
    using System.Web.Mvc;
    using System.Web.Optimization;
    using System.Web.Routing;

    using AlraNix.API.Toolkit.GlobalFilters;
    using AlraNix.App_Start;
    using AlraNix.Configuration;
    using AlraNix.Domain;
    using AlraNix.Domain.Binders;
    using AlraNix.Domain.Helpers;
    using AlraNix.Mvc.Infrastructure;
    using AlraNix.Mvc.Infrastructure.Attributes;
    using Microsoft.AspNet.SignalR;
    using Common;

    using StackExchange.Profiling;

    public class MvcApplication : System.Web.HttpApplication
    {
        /// <summary>
        /// Holds the container that BootStrapper.ConfigureApplication returns; it is assigned once,
        /// in Application_Start.
        /// </summary>
        public static Autofac.IContainer Container;

        protected void Application_Start()
        {
            var appVersion = ResourceHelper.GeneralResource("Common.Version");

            // The container is built before anything else is registered, so every later step runs
            // with it already in place.
            Container = BootStrapper.ConfigureApplication();

            AreaRegistration.RegisterAllAreas();

            GlobalConfiguration.Configuration.Filters.Add(new VersionFilter(appVersion));

            FilterConfig.RegisterGlobalFilters(GlobalFilters.Filters);

            MvcHandler.DisableMvcResponseHeader = true;

            // Clearing the engines leaves Razor as the only view engine. Views are then found only
            // under ~/RazorViews, with {1} as the controller name and {0} as the view name, tried
            // in the listed order.
            ViewEngines.Engines.Clear();
            ViewEngines.Engines.Add(new RazorViewEngine()
            {
                ViewLocationFormats = new[]
                {
                    "~/RazorViews/{1}/{0}.cshtml",
                    "~/RazorViews/CustomTaskTypes/{1}/{0}.cshtml",
                    "~/RazorViews/Shared/{0}.cshtml",
                    "~/RazorViews/Shared/_EntityFormAttributeGroup/{1}/{0}.cshtml",
                    "~/RazorViews/Shared/_EntityFormAttributeGroup/{0}.cshtml",
                    "~/RazorViews/Shared/Task/{0}.cshtml",
                    "~/RazorViews/Shared/TaskType/{0}.cshtml"
                },
                PartialViewLocationFormats = new[]
                {
                    "~/RazorViews/{1}/{0}.cshtml",
                    "~/RazorViews/CustomTaskTypes/{1}/{0}.cshtml",
                    "~/RazorViews/Shared/{0}.cshtml",
                    "~/RazorViews/Shared/_EntityFormAttributeGroup/{1}/{0}.cshtml",
                    "~/RazorViews/Shared/_EntityFormAttributeGroup/{0}.cshtml",
                    "~/RazorViews/Shared/Task/{0}.cshtml",
                    "~/RazorViews/Shared/TaskType/{0}.cshtml"
                },
                MasterLocationFormats = new[]
                {
                    "~/RazorViews/{1}/{0}.cshtml",
                    "~/RazorViews/CustomTaskTypes/{1}/{0}.cshtml",
                    "~/RazorViews/Shared/{0}.cshtml",
                    "~/RazorViews/Shared/_EntityFormAttributeGroup/{1}/{0}.cshtml",
                    "~/RazorViews/Shared/_EntityFormAttributeGroup/{0}.cshtml",
                    "~/RazorViews/Shared/Task/{0}.cshtml",
                    "~/RazorViews/Shared/TaskType/{0}.cshtml"
                },
            });

            WebApiConfig.Register(GlobalConfiguration.Configuration);
            RouteConfig.RegisterRoutes(RouteTable.Routes);
            GlobalBundleConfig.RegisterBundles(BundleTable.Bundles);

            HandlerConfig.RegisterHandlers(GlobalConfiguration.Configuration.MessageHandlers);

            //Models bindering
            ModelBinders.Binders.Add(typeof(DateTime), new DateTimeModelBinder());
            // Binders are looked up by exact type, so each nullable type needs its own
            // registration.
            ModelBinders.Binders.Add(typeof(DateTime?), new DateTimeModelBinder());
            ModelBinders.Binders.Add(typeof(decimal), new DecimalModelBinder());
            ModelBinders.Binders.Add(typeof(decimal?), new DecimalModelBinder());
            ModelBinders.Binders.Add(typeof(Security.IAlraNixIdentity), new Domain.Binders.AlraNixIdentityModelBinder());
            ModelBinders.Binders.Add(typeof(Security.IAlraNixPrincipal), new Domain.Binders.AlraNixPrincipalModelBinder());

            //Models bindering for service API
            GlobalConfiguration.Configuration.BindParameter(
                typeof(Security.IAlraNixPrincipal),
                new API.Toolkit.Binders.AlraNixPrincipalModelBinder());
            // Web API controllers bind parameters separately from MVC, so the principal and
            // identity get API-side binders as well.
            GlobalConfiguration.Configuration.BindParameter(
                typeof(Security.IAlraNixIdentity),
                new API.Toolkit.Binders.AlraNixIdentityModelBinder());

            ControllerBuilder.Current.SetControllerFactory(new Mvc.Infrastructure.SessionStateControllerFactory());
            ModelMetadataProviders.Current = new MyLocalizationProvider();

            //Signalr config

            int clientTimeOutInSec;
            // A missing or non-numeric setting gives 10 seconds.
            if (!int.TryParse(
                WebConfigurationManager.AppSettings["hubConfig_ConnectionTimeout"],
                out clientTimeOutInSec))
            {
                clientTimeOutInSec = 10;
            }

            GlobalHost.Configuration.ConnectionTimeout = TimeSpan.FromSeconds(clientTimeOutInSec);

            int serverTimeOutInSec;
            // Defaults to 6 seconds when missing or non-numeric; smaller values, for example 3,
            // are raised to 6.
            if (!int.TryParse(
                WebConfigurationManager.AppSettings["hubConfig_DisconnectTimeout"],
                out serverTimeOutInSec))
            {
                serverTimeOutInSec = 6;
            }

            if (serverTimeOutInSec < 6)
            {
                serverTimeOutInSec = 6; //server cannot has less default value
            }

            GlobalHost.Configuration.DisconnectTimeout = TimeSpan.FromSeconds(serverTimeOutInSec);

            int keepAliveTimeoutInSec;
            // KeepAlive is overridden only when the setting parses. It is set after
            // DisconnectTimeout because setting DisconnectTimeout also resets KeepAlive to a third
            // of that value.
            if (int.TryParse(
                WebConfigurationManager.AppSettings["hubConfig_KeepAlive"],
                out keepAliveTimeoutInSec))
            {
                GlobalHost.Configuration.KeepAlive = TimeSpan.FromSeconds(keepAliveTimeoutInSec);
            }

            // Finalizes the Web API configuration once every route, filter, handler and binder
            // above is in place.
            GlobalConfiguration.Configuration.EnsureInitialized();
        }

        protected void Application_BeginRequest(object sender, EventArgs e)
        {
            // Settings and custom controllers are read on every request, before the first-request
            // setup runs.
            BootStrapper.ReadSettings(HttpContext.Current);
            BootStrapper.ReadCustomControllers(HttpContext.Current);

            //Throw to first request only
            if (!FirstRequestInitialization.SInitializedAlready)
            {
                // Runs here rather than in Application_Start because the setup takes the request's
                // HttpContext.
                FirstRequestInitialization.Initialize(((HttpApplication)sender).Context);
            }
        }

        protected void Application_AcquireRequestState(object sender, EventArgs e)
        {
            var context = HttpContext.Current;

            // The MVC version header is disabled at start; here the Server header is dropped from
            // each response as well.
            HttpContext.Current.Response.Headers.Remove("Server");

            // Localization runs at this stage because session state is available from
            // AcquireRequestState onward.
            BootStrapper.Localization(context);
        }

        protected void Session_Start(object sender, EventArgs e)
        {
            ReinitUserPermission.Init();
            BootStrapper.LocalizationOnSessionStart(HttpContext.Current);
        }

        protected void Application_EndRequest()
        {
            MiniProfiler.Stop();
        }

        protected void Application_PostAuthorizeRequest()
        {
            // Web API requests get no session by default; marking paths under ~/api as Required
            // gives them one. This has to happen here, because PostAuthorizeRequest comes before
            // AcquireRequestState.
            if (HttpContext.Current.Request.AppRelativeCurrentExecutionFilePath.StartsWith("~/api"))
            {
                HttpContext.Current.SetSessionStateBehavior(System.Web.SessionState.SessionStateBehavior.Required);
            }
        }
    }

    /// <summary>
    /// Guards the first-request setup with a static flag and a lock.
    /// </summary>
    public static class FirstRequestInitialization
    {
        /// <summary>
        /// Set to true inside the lock before Windows authentication is configured, so later
        /// requests skip Initialize.
        /// </summary>
        public static bool SInitializedAlready = false;

        private static readonly object SLock = new Object();

        // Initialize only on the first request
        public static void Initialize(HttpContext context)
        {
            lock (SLock)
            {
                SInitializedAlready = true;
                BootStrapper.ConfigureWindowsAuthentication(context);
            }
        }
    }
}

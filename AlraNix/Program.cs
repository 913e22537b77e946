using System;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using AlraNix.API.Domain.Security;
using AlraNix.API.Domain.Serializers;
using AlraNix.Bot.Telegram.Controllers;
using AlraNix.Common.Exceptions;
using AlraNix.Configuration;
using AlraNix.Domain.Binders;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Hubs;
using AlraNix.Domain.Middleware;
using AlraNix.Domain.Security;
using AlraNix.Domain.Services;
using AlraNix.Helpers;
using AlraNix.Mvc.Handlers;
using AlraNix.Mvc.Infrastructure.Attributes;
using AlraNix.Web.Infrastructure;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Serialization;

// The web program's start: what Global.asax.cs and App_Start/* (Startup, RouteConfig, WebApiConfig,
// HandlerConfig, FilterConfig) did under System.Web.
var builder = WebApplication.CreateBuilder(args);
ConfigurationHelper.Init(builder.Configuration, builder.Environment.ApplicationName, "/");

var services = builder.Services;
services.AddHttpContextAccessor();
services.AddMemoryCache();
services.AddDistributedMemoryCache();
services.AddSession();
services.AddSignalR();
services.AddAutoMapper(cfg => cfg.AddProfile<DomainMappingProfile>());
AutofacConfig.Configure(services);
WebApiAutofacConfig.Configure(services);

services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
    .AddCookie(o =>
    {
        o.LoginPath = "/Login/LogOn";
        o.LogoutPath = "/Login/Logout";
        o.Cookie.Name = ConfigurationHelper.AppSettings["FormsCookieName"] ?? ".ALRANIXAUTH";
        // A refused page gets the access-denied page, as on the .ivp pages; the API keeps its bare 403.
        o.Events.OnRedirectToAccessDenied = c =>
        {
            if (c.Request.Path.StartsWithSegments("/api")) c.Response.StatusCode = 403;
            else HandleErrorFilterAttribute.ShowErrorStaticHtml(c.HttpContext, 403);
            return System.Threading.Tasks.Task.CompletedTask;
        };
    });
services.AddOptions<CookieAuthenticationOptions>(CookieAuthenticationDefaults.AuthenticationScheme)
    .Configure<TicketStoreWrapper>((o, store) => o.SessionStore = store);
services.AddAuthorization();

var viewLocations = new[]
{
    "/RazorViews/{1}/{0}.cshtml", "/RazorViews/CustomTaskTypes/{1}/{0}.cshtml", "/RazorViews/Shared/{0}.cshtml",
    "/RazorViews/Shared/_EntityFormAttributeGroup/{1}/{0}.cshtml", "/RazorViews/Shared/_EntityFormAttributeGroup/{0}.cshtml",
    "/RazorViews/Shared/Task/{0}.cshtml", "/RazorViews/Shared/TaskType/{0}.cshtml"
};
services.AddControllersWithViews(o =>
    {
        o.ModelBinderProviders.Insert(0, new ModelBinderProvider());
        o.InputFormatters.Insert(0, new TelegramUpdateInputFormatter());
        o.Filters.Add(new HandleErrorFilterAttribute());
        o.Filters.Add(new PermissionAuthorizeAttribute());
        o.CacheProfiles.Add("NoStore", new CacheProfile { NoStore = true, Location = ResponseCacheLocation.None });
    })
    .ConfigureApplicationPartManager(m =>
    {
        // The .ivp controllers are served by the .ivp handler only, not as MVC controllers.
        m.FeatureProviders.Remove(m.FeatureProviders.OfType<ControllerFeatureProvider>().Single());
        m.FeatureProviders.Add(new IvpControllerFeatureProvider());
    })
    .AddRazorOptions(o =>
    {
        o.ViewLocationFormats.Clear();
        foreach (var l in viewLocations) o.ViewLocationFormats.Add(l);
    })
    .AddNewtonsoftJson(o => o.SerializerSettings.ContractResolver = new DefaultContractResolver())
    .AddMvcOptions(o => o.OutputFormatters.Add(new XmlSerializersOutputFormatter()));

var app = builder.Build();
AppServicesHelper.Services = app.Services;
ReinitUserPermission.InitSettings();

// Custom actions of the task form: static methods marked [CustomAction] on ITaskFormSubmitedData types.
foreach (var type in AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => { try { return a.GetTypes(); } catch { return Type.EmptyTypes; } })
             .Where(t => typeof(ITaskFormSubmitedData).IsAssignableFrom(t)))
{
    foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.Static)
                 .Where(p => p.GetCustomAttributes(typeof(TaskFormSubmitedData.CustomActionAttribute), true).Any()))
    {
        method.Invoke(null, null);
    }
}

app.UseStaticFiles();
app.UseRouting();
app.UseSession();
app.Use((c, next) => { LanguageHelper.Localization(c); return next(); });
// The language switch is an .ivp controller: /Language/Change?lang=xx reaches it as language.ivp/change/xx.
app.Use((c, next) => { if (c.Request.Path.Equals("/Language/Change", StringComparison.OrdinalIgnoreCase)) c.Request.Path = "/language.ivp/change/" + c.Request.Query["lang"]; return next(); });
HttpExceptionMiddleware.UseHttpException(app);
app.UseAuthentication();
app.UseWhen(c => c.Request.Path.StartsWithSegments("/api") || c.Request.Path.StartsWithSegments("/asterisk"), api =>
{
    api.UseMiddleware<RequestApiLoggingMiddleware>();
    api.UseMiddleware<BasicAuthenticationMiddleware>();
});
app.UseAuthorization();
var ivpPath = new Regex(@"\.ivp(/|$)", RegexOptions.IgnoreCase);
app.MapWhen(c => ivpPath.IsMatch(c.Request.Path.Value ?? ""), b => AlraNixIVPHandler.UseIVPHandler(b));
app.MapControllerRoute("firebase-messaging-sw", "firebase-messaging-sw.js", new { controller = "CustomFile", action = "get" });
app.MapControllerRoute("Sqleditor", "Sqleditor/{action}/{id?}", new { controller = "Sqleditor", action = "Index" });
RouteConfig.Configure(app);
app.Run();

public partial class Program { }

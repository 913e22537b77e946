/*
 * Registers the web app's endpoints: three SignalR hubs, then conventional MVC routes. The routes'
 * registration order sets their priority, with the catch-all Default route and the api route last.
 */
using AlraNix.Domain.Hubs;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;

namespace AlraNix.Configuration
{
    public class RouteConfig
    {
        public static void Configure(IEndpointRouteBuilder endpoints)
        {
            endpoints.MapHub<TaskFormHub>("/taskformhub", options =>
            {
                // Limits this hub to WebSockets with long-polling fallback, so a client that
                // offers only server-sent events cannot connect. The other two hubs set the same
                // two transports.
                options.Transports = Microsoft.AspNetCore.Http.Connections.HttpTransportType.WebSockets | Microsoft.AspNetCore.Http.Connections.HttpTransportType.LongPolling;
            });
            endpoints.MapHub<PushNotifyHub>("/pushnotify", options =>
            {
                options.Transports = Microsoft.AspNetCore.Http.Connections.HttpTransportType.WebSockets | Microsoft.AspNetCore.Http.Connections.HttpTransportType.LongPolling;

            });
            endpoints.MapHub<API.Domain.Hubs.AsteriskHub>("/asterisk", options =>
            {
                options.Transports = Microsoft.AspNetCore.Http.Connections.HttpTransportType.WebSockets | Microsoft.AspNetCore.Http.Connections.HttpTransportType.LongPolling;
            });
            // Maps the literal path CheckSite.aspx, which takes no parameters, to the CheckSite
            // action of the Aspx controller.
            endpoints.MapControllerRoute(
                "CheckSite.aspx", "CheckSite.aspx",
                new
                {
                    controller = "Aspx",
                    action = "CheckSite"
                }
            );
            // These per-controller routes come before Default, so a bare "/Task" resolves to
            // Task/Index here rather than to Task/LogOn, which Default's action default would
            // give.
            endpoints.MapControllerRoute(
                    name: "Task",
                    pattern: "Task/{action}/{id?}",
                    defaults: new { controller = "Task", action = "Index" });
            endpoints.MapControllerRoute(
                "TaskType", "TaskType/{action}/{id?}",
                new { controller = "TaskType", action = "Index" }
            );
            endpoints.MapControllerRoute(
                "SystemInfo", "SystemInfo/{action}/{id?}",
                new { controller = "SystemInfo", action = "Index" }
            );
            endpoints.MapControllerRoute(
                "TaskTypeStandart", "TaskTypeStandart/{action}/{id?}",
                new { controller = "TaskTypeStandart", action = "Index" }
            );
            // ExecutorGroup and Category default to List instead, so "/Category" reaches
            // Category/List.
            endpoints.MapControllerRoute(
                name: "ExecutorGroup",
                pattern: "ExecutorGroup/{action}/{id?}",
                defaults: new { controller = "ExecutorGroup", action = "List" });

            endpoints.MapControllerRoute(
                name: "Category",
                pattern: "Category/{action}/{id?}",
                defaults: new { controller = "Category", action = "List" });

            // This is the catch-all route, and an empty path "/" falls through to Login/LogOn.
            endpoints.MapControllerRoute(
                "Default", "{controller}/{action}/{id?}",
                new { controller = "Login", action = "LogOn" }
            );

            // An omitted action defaults to get, so "api/Company" targets the Company controller's
            // get action.
            endpoints.MapControllerRoute("api", "api/{controller}/{action=get}/{id?}");

        }
    }
}

/*
 * Sets up MVC URL routing. It first excludes handler, page, icon, image and static-folder requests
 * from routing, then maps one fixed script URL and several per-controller routes, and ends with
 * the catch-all Default route. Routes match in registration order, so the catch-all must stay
 * last.
 */
using System;
using System.Web;
using System.Web.Mvc;
using System.Web.Mvc.Routing;
using System.Web.Routing;

namespace AlraNix.App_Start
{
    public class RouteConfig
    {
        public static void RegisterRoutes(RouteCollection routes)
        {
            // A request that matches an ignore rule is left to other handlers. The .aspx
            // constraint below matches anywhere in the path, for example Reports/View.aspx/extra.
            routes.IgnoreRoute("{resource}.axd/{*pathInfo}");
            routes.IgnoreRoute("{resource}.ivp/{*pathInfo}");
            routes.IgnoreRoute("{*allaspx}", new { allaspx = @".*\.aspx(/.*)?" });
            routes.IgnoreRoute("{*favicon}", new { favicon = @"(.*/)?favicon.ico(/.*)?" });
            routes.IgnoreRoute("{file}.jpg");
            routes.IgnoreRoute("{file}.gif");
            routes.IgnoreRoute("img/{*pathInfo}");
            routes.IgnoreRoute("js/{*pathInfo}");
            routes.IgnoreRoute("css/{*pathInfo}");

            // Maps the exact URL firebase-messaging-sw.js to CustomFile.get. It must precede
            // Default, which would otherwise take the file name as a controller name.
            routes.MapRoute(
                "firebase-messaging-sw",
                "firebase-messaging-sw.js",
                new { controller = "CustomFile", action = "get" });

            routes.MapRoute(
                name: "Task",
                url: "Task/{action}/{id}",
                defaults: new { controller = "Task", action = "Index", id = UrlParameter.Optional }
            );


            routes.MapRoute(
                name: "TaskType",
                url: "TaskType/{action}/{id}",
                defaults: new { controller = "TaskType", action = "Index", id = UrlParameter.Optional }
            );

            routes.MapRoute(
                name: "SystemInfo",
                url: "SystemInfo/{action}/{id}",
                defaults: new { controller = "SystemInfo", action = "Index", id = UrlParameter.Optional }
            );

            routes.MapRoute(
                name: "TaskTypeStandart",
                url: "TaskTypeStandart/{action}/{id}",
                defaults: new { controller = "TaskTypeStandart", action = "Index", id = UrlParameter.Optional }
            );

            routes.MapRoute(
                name: "Sqleditor",
                url: "Sqleditor/{action}/{id}",
                defaults: new { controller = "Sqleditor", action = "Index", id = UrlParameter.Optional }
            );

            // ExecutorGroup and Category default to List, so /ExecutorGroup opens List, not the
            // Index action that Default would pick.
            routes.MapRoute(
                name: "ExecutorGroup",
                url: "ExecutorGroup/{action}/{id}",
                defaults: new { controller = "ExecutorGroup", action = "List", id = UrlParameter.Optional }
            );

            routes.MapRoute(
                name: "Category",
                url: "Category/{action}/{id}",
                defaults: new { controller = "Category", action = "List", id = UrlParameter.Optional }
            );

            // An empty path resolves to Login/LogOn.
            routes.MapRoute(
                name: "Default",
                url: "{controller}/{action}/{id}",
                defaults: new { controller = "Login", action = "LogOn", id = UrlParameter.Optional }
            );
        }
    }
}

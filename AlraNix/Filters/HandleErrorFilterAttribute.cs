/*
 * Turns unhandled MVC action exceptions into static error pages. An AlraNixFilterException gets
 * page 602. An AlraNixWebException, thrown directly or as the immediate inner exception, gets its
 * own StatusCode. Any other exception, when debugging is off, is logged through NLog with user and
 * request details and then shown as 601. With debugging on, it falls through to the base
 * HandleErrorAttribute handling.
 */
using System.Web.Mvc;
using NLog;
using System;
using System.Web;
using AlraNix.Configuration;
using AlraNix.Security;

namespace AlraNix.Filters
{
    using AlraNix.Common.Exceptions;

    public class HandleErrorFilterAttribute : HandleErrorAttribute
    {
        private readonly Logger logger;

        public HandleErrorFilterAttribute()
        {
            // The NLog logger for the declaring class is obtained once per filter instance.
            logger = LogManager.GetCurrentClassLogger();
        }

        public override void OnException(ExceptionContext filterContext)
        {
            if (filterContext == null)
            {
                throw new ArgumentNullException("filterContext");
            }
          
            // Child actions and exceptions already marked handled are left alone, so the outer
            // request or an earlier handler decides the response.
            if (filterContext.IsChildAction || filterContext.ExceptionHandled)
            {
                return;
            }

            Exception ex = filterContext.Exception;
            // The checks below compare exact types, so a subclass of either exception does not
            // match and falls to the generic branch.
            Type exType = filterContext.Exception.GetType();

            var context = HttpContext.Current;

            if (exType == typeof(AlraNixFilterException))
            {
                filterContext.ExceptionHandled = true;
                // TrySkipIisCustomErrors keeps IIS from replacing the page written by
                // ShowErrorStaticHtml with its own error page.
                filterContext.HttpContext.Response.TrySkipIisCustomErrors = true;
                BootStrapper.ShowErrorStaticHtml(context, 602);
                return;
            }

            if (exType == typeof(AlraNixWebException))
            {
                filterContext.ExceptionHandled = true;
                filterContext.HttpContext.Response.TrySkipIisCustomErrors = true;
                BootStrapper.ShowErrorStaticHtml(context, ((AlraNixWebException)ex).StatusCode);
                return;
            }

            // Only one level of wrapping is inspected, so an AlraNixWebException nested two levels
            // deep is treated as a generic error.
            if (ex.InnerException != null && ex.InnerException.GetType() == typeof(AlraNixWebException))
            {
                filterContext.ExceptionHandled = true;
                filterContext.HttpContext.Response.TrySkipIisCustomErrors = true;
                BootStrapper.ShowErrorStaticHtml(context, ((AlraNixWebException)ex.InnerException).StatusCode);
                return;
            }

            if (!HttpContext.Current.IsDebuggingEnabled)
            {
                var identity = context.User != null ? context.User.Identity as IAlraNixIdentity : null;
                // userId stays null for anonymous users or for identities that are not
                // IAlraNixIdentity.
                object userId = identity != null ? (object)identity.Id : null;

                var logInfo = new LogEventInfo()
                {
                    Level = LogLevel.Info,
                    Properties =
                    {
                        {"TypeId", 1},
                        {"UserId", userId},
                        {"CurrentUrl", context.Request.RawUrl},
                        {"Timestamp", DateTime.Now},
                        {"Message", ex.Message},
                        {"InnerExceptionMessage", ex.InnerException != null?ex.InnerException.Message: string.Empty},
                        {"StackTrace", ex.StackTrace},
                    }
                };

                logger.Log(logInfo);

                filterContext.ExceptionHandled = true;
                filterContext.HttpContext.Response.TrySkipIisCustomErrors = true;

                BootStrapper.ShowErrorStaticHtml(context, 601);
                return;
            }

            // With debugging enabled, nothing is logged here.
            base.OnException(filterContext);
        }
    }
}

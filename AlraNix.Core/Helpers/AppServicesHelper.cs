/*
 * Static service locator: once the host assigns Services, the request context, hosting
 * environment, memory cache and signed-in user are resolved from that provider on every read.
 * Nothing is captured per request, so each value follows whichever request the accessor currently
 * holds.
 */
using System;
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace AlraNix.Helpers
{
    public static class AppServicesHelper
    {
        private static IServiceProvider _services = null;
        /// <summary>
        /// Created once per process, so AppGuid changes on every restart.
        /// </summary>
        private static Guid _guid = Guid.NewGuid();
        public static Guid AppGuid => _guid;

        // IService Container
        public static IServiceProvider Services
        {
            get => _services;
            // A second non-null assignment throws, but assigning null leaves the property
            // settable.
            set
            {
                if (_services != null)
                {
                    throw new Exception("Can't set once a value has already been set.");
                }

                _services = value;
            }
        }

        // Static replacement of AspNet HttpContext.Current
        // Given out by the IService Container:
        // https://docs.microsoft.com/en-us/aspnet/core/fundamentals/servicelocator?view=aspnetcore-2.1
        public static HttpContext HttpContext_Current => (_services?.GetRequiredService(typeof(IHttpContextAccessor)) as IHttpContextAccessor)?.HttpContext;
        
        //
        // Summary:
        //     Static reference to the hosting IService for the current application.
        public static IHostEnvironment HostingEnvironment => _services?.GetService(typeof(IHostEnvironment)) as IHostEnvironment;

        /// <summary>
        /// The context argument is not used, and Services must already be set or this throws
        /// NullReferenceException.
        /// </summary>
        public static IMemoryCache Cache(this HttpContext context)
        {  
            return _services.GetService<IMemoryCache>();
        }


        /// <summary>
        /// Returns false instead of throwing when the request, user or identity is missing.
        /// </summary>
        public static bool IsAuthenticated => HttpContext_Current?.User?.Identity?.IsAuthenticated == true;

        /// <summary>Id of the signed-in user of the current request, 0 without one; the context is not needed.</summary>
        public static int CurrentUserID(object dc = null) => (HttpContext_Current?.User?.Identity as AlraNix.Security.IAlraNixIdentity)?.Id ?? 0;

        /// <summary>
        /// Process-wide store shared by all requests and threads.
        /// </summary>
        public static ConcurrentDictionary<string, object> Application = new ConcurrentDictionary<string, object>();

        /// <summary>
        /// Returns an empty string when there is no request or header, or when reading the header
        /// throws.
        /// </summary>
        public static string GetDbNameFromXHeader()
        {
            try
            {
                return AppServicesHelper.HttpContext_Current?.Request?.Headers["X-free-dbname"].ToString() ?? "";
            }
            catch { }

            return "";
        }
    }
}

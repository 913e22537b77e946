/*
 * Appends CorsMessageHandler to the Web API delegating-handler list; the handlers run in list
 * order before controller dispatch.
 */
using System.Web;
using AlraNix.Handlers;

namespace AlraNix.App_Start
{
    public class HandlerConfig
    {
        public static void RegisterHandlers(System.Collections.ObjectModel.Collection<System.Net.Http.DelegatingHandler> handlers)
        {
            handlers.Add(new CorsMessageHandler());
        }
    }
}

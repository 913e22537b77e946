/*
 * Configures the OWIN pipeline. It builds a SignalR hub configuration from app settings, passes
 * the FireBaseWebConfigFile setting to WebNotification and maps SignalR. It then runs startup
 * hooks: every public static method marked with TaskFormSubmitedData.CustomActionAttribute on a
 * type that implements ITaskFormSubmitedData. Only assemblies already loaded into the AppDomain at
 * this moment are scanned.
 */
namespace AlraNix.App_Start
{
    using System;
    using Microsoft.AspNet.SignalR;
    using System.Web.Configuration;
    using Domain.Hubs;
    using Owin;
    using System.Linq;
    using Domain.Notifications;

    public class Startup
    {
        public void Configuration(IAppBuilder app)
        {
            var hubConfiguration = new HubConfiguration();

            // A missing setting yields null and leaves detailed errors off, while "true" in any
            // casing turns them on.
            if (WebConfigurationManager.AppSettings["hubConfig_EnableDetailedErrors"]
                    ?.ToLowerInvariant() == "true")
            {
                hubConfiguration.EnableDetailedErrors = true;
            }

            WebNotification.FireBaseWebConfigFile = WebConfigurationManager.AppSettings["FireBaseWebConfigFile"];

            app.MapSignalR(hubConfiguration);

            foreach (var currAssembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                // If GetTypes fails or an invoked hook throws, the empty catch below skips the
                // rest of that assembly and moves on to the next one.
                try
                {

                    foreach (var currType in currAssembly.GetTypes())
                    {
                        try
                        {
                            if (!currType.GetInterfaces().Contains(typeof(ITaskFormSubmitedData)))
                            {
                                continue;
                            }
                        }
                        catch
                        {
                            continue;
                        }

                        foreach (var currMethod in currType.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
                            .Where(p => p.GetCustomAttributes(typeof(TaskFormSubmitedData.CustomActionAttribute), true).Any()))
                        {
                            // The hook is invoked with no target and no arguments, so a marked
                            // method that takes parameters throws here and ends the scan of its
                            // assembly.
                            currMethod.Invoke(null, null);
                        }
                    }
                }
                catch { }
            }
        }
    }
}

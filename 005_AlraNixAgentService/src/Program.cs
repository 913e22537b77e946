using AlraNix.Helpers;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace AlraNix.Agent.Service
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            // Runs the workers on the generic host until it is stopped, with the web program's
            // connection string and settings (appsettings.json).
            var builder = Host.CreateApplicationBuilder(args);
            ConfigurationHelper.Init(builder.Configuration, "AlraNixAgent", "/");
            builder.Services.AddMemoryCache();
            var host = builder.Build();
            AppServicesHelper.Services = host.Services;
            host.Run();
        }
    }
}

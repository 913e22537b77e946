using System.ServiceProcess;

namespace AlraNix.Agent.Service
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            // Registers the single service instance; ServiceBase.Run blocks until the service
            // control manager stops it.
            var servicesToRun = new ServiceBase[] { new AlraNixAgentService() };
            ServiceBase.Run(servicesToRun);
        }
    }
}

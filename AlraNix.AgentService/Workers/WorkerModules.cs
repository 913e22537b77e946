using AlraNix.Agent.Service.Modules;
using AlraNix.Agent.Services;

namespace AlraNix.Agent.Service.Workers
{
    /// <summary>
    /// Runs the plug-in modules (IModule in the dlls beside the agent) against every database, each
    /// once per its Period.
    /// </summary>
    public class WorkerModules : AlraNixAgentServiceWorkerRunJobs<WorkerModules>
    {
        public WorkerModules(ILogger<WorkerModules> logger, IEventLogger eventLogger) : base(logger, eventLogger) { }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            ModuleHelpers.LoadModules();
            var modules = ModuleHelpers.GetAllInterfaceImplementations().ToList();
            var lastRuns = modules.ToDictionary(m => m.GetType().Name, m => DateTime.MinValue);
            while (!stoppingToken.IsCancellationRequested && modules.Any())
            {
                foreach (var module in modules.Where(m => DateTime.Now - lastRuns[m.GetType().Name] >= m.Period))
                {
                    lastRuns[module.GetType().Name] = DateTime.Now;
                    foreach (var connectionString in _connectionStrings)
                    {
                        try { await Task.Run(() => module.Main(connectionString), stoppingToken); }
                        catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
                        {
                            await LogRunJob("ошибка модуля " + module.GetType().Name, $"{connectionString}\n{ex}");
                        }
                    }
                }
                await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken);
            }
        }
    }
}

/*
 * Provides a base hosted worker that keeps one MonitoringJobService per connection string, each
 * created with the worker's TypeJob, in a dictionary that lives as long as the worker. About every
 * ten seconds RunJobs starts the jobs that are new or no longer active, all sharing one
 * cancellation token, and waits until one of them finishes or five seconds pass. If a pass throws,
 * the shared token is cancelled so every started job is signalled, and a fresh source is used for
 * later passes.
 */
using AlraNix.Agent.Services;
using System.Collections.Concurrent;
using static AlraNix.Agent.Services.MonitoringJobService;
using AlraNix.Domain;
using AlraNix.Domain.Models;
using System;

namespace AlraNix.Agent.Service.Workers
{
    public abstract class WorkerRunJobs<TWorker> : AlraNixAgentServiceWorkerRunJobs<TWorker> where TWorker : class
    {
        protected TypeJobEnum TypeJob { get; private set; }
        /// <summary>
        /// Not linked to stoppingToken; it is cancelled and replaced only after a failed pass in
        /// RunJobs.
        /// </summary>
        private CancellationTokenSource cts = new();

        private readonly ConcurrentDictionary<string, MonitoringJobService> jobs = new();

        public WorkerRunJobs(ILogger<TWorker> logger, TypeJobEnum typeJob, IEventLogger eventLogger) : base(logger, eventLogger)
        {
            TypeJob = typeJob;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    await RunJobs(stoppingToken);

                    await Task.Delay(10000, stoppingToken);
                }
                catch (Exception ex)
                {
                    // The nested try keeps a failure in logging from ending the loop; once
                    // stoppingToken is cancelled, the delay throws into this catch and the while
                    // condition then exits.
                    try
                    {
                        _logger.LogError(ex, ex.Message);
                        await LogRunJob("ошибка", $"{GetType().Name}\n error:{ex.Message},\n stack:{ex.StackTrace}");

                        continue;
                    }
                    catch { continue; }
                }
            }
        }

        private async Task RunJobs(CancellationToken stoppingToken)
        {
            List<Task> tasks = new();
            CancellationToken cancellationToken = cts.Token;

            try
            {
                int count = 0;
                var jobKeys = jobs.Keys.ToList();
                for (int i = 0; i < _connectionStrings.Count; i++)
                {
                    if (jobKeys.Contains(_connectionStrings[i]))
                    {
                        var job = jobs[_connectionStrings[i]];
                        // Only jobs that report themselves inactive are started again; active ones
                        // are left running as they are.
                        if (!job.IsActive)
                        {
                            tasks.Add(job.StartMonitoring(cancellationToken));
                            count++;
                        }
                    }
                    else
                    {
                        MonitoringJobService monitoringJobService = new MonitoringJobService(_connectionStrings[i], _logger, _eventLogger, _appSettings, TypeJob);
                        jobs.TryAdd(_connectionStrings[i], monitoringJobService);
                        tasks.Add(monitoringJobService.StartMonitoring(cancellationToken));
                        count++;
                    }

                    // Stops after 51 jobs have been started in one pass; for example, 120 new
                    // databases start as 51, 51 and 18 over three passes while the earlier jobs
                    // stay active.
                    if (count > 50)
                    {
                        break;
                    }
                }
                // The five-second idle task bounds the wait and keeps the list non-empty, since
                // Task.WhenAny throws on an empty collection when no job needed starting.
                tasks.Add(IdleTask());
                await Task.WhenAny(tasks);
            }
            catch (Exception ex)
            {
                await LogRunJob("ошибка", $"{GetType().Name}\n error:{ex.Message},\n stack:{ex.StackTrace}");

                // Cancelling signals every job started with the old token, and the new source
                // gives the next pass a token that is not already cancelled.
                cts.Cancel();
                cts = new CancellationTokenSource();
            }
        }

        private async Task IdleTask()
        {
            await Task.Delay(5000);
        }
    }
}

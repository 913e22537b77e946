using System.Collections.Concurrent;
using AlraNix.Agent.Services;
using AlraNix.Agent.Services.Impl.Mail;
using AlraNix.Domain.Models;
using Microsoft.EntityFrameworkCore;

namespace AlraNix.Agent.Service.Workers
{
    /// <summary>
    /// Mail import: one MailWatcher per enabled import account of every database. Every minute new
    /// accounts are started, watchers that ended (account disabled or deleted) are dropped, and the
    /// debug log is written.
    /// </summary>
    public class WorkerImportMails : AlraNixAgentServiceWorkerRunJobs<WorkerImportMails>
    {
        private readonly ConcurrentDictionary<(string, int), Task> _watchers = new();

        public WorkerImportMails(ILogger<WorkerImportMails> logger, IEventLogger eventLogger) : base(logger, eventLogger) { }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            var useMsg = (_appSettings["UseMsgForImportMails"] ?? "").ToLower() == "true";
            while (!stoppingToken.IsCancellationRequested)
            {
                foreach (var connectionString in _connectionStrings)
                {
                    try
                    {
                        using var dc = new AlraNixDataContext(connectionString);
                        var accountIds = await dc.ImportMailAccounts.Where(a => !a.Disable).Select(a => a.Id).ToListAsync(stoppingToken);
                        foreach (var id in accountIds)
                        {
                            var key = (connectionString, id);
                            if (_watchers.TryGetValue(key, out var running) && !running.IsCompleted) continue;
                            var watcher = new MailWatcher(connectionString, _logger, _eventLogger, _appSettings, stoppingToken);
                            _watchers[key] = Task.Run(async () => { using (watcher) await watcher.StartWatching(id, useMsg); }, stoppingToken);
                        }
                    }
                    catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
                    {
                        SendErrorEmail(ex.Message, connectionString, "import mails");
                    }
                }
                _eventLogger.SendDebugLog();
                await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken);
            }
        }
    }
}

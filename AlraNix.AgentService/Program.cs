/*
 * Starts a generic host whose hosted services are the agent's workers and scheduled jobs.
 * Configuration is layered first, with built-in defaults at the lowest priority, and is then
 * handed to ConfigurationHelper. The cache, the logger and the hosted services are registered
 * next. The built provider is published through AppServicesHelper before Run starts everything.
 */
using AlraNix.Agent.Service.Workers;
using AlraNix.Agent.Service.Workers.Jobs;
using AlraNix.Agent.Services;
using AlraNix.Agent.Services.Impl;
using AlraNix.Helpers;

using Microsoft.Extensions.Configuration.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace AlraNix.Agent.Service
{
    internal class Program
    {
        /// <summary>Schedules of the old service (app.config), under any AppSettings of appsettings.json.</summary>
        private static readonly Dictionary<string, string> Defaults = new()
        {
            ["AutomaticStatusChange_Time"] = "60", ["CheckAutomaticEscalation_Time"] = "1", ["SendReactionAndResolutionNotification_Time"] = "1",
            ["SendNotificationOfClosedTaskTime"] = "1", ["ADSync_Time"] = "1", ["ZabbixSync_Time"] = "1",
            ["SendNotifications_Time"] = "10", ["SendPushNotifications_Time"] = "60", ["SendSubscribeNotification_Time"] = "60",
            ["GenerateRepeatTasks_Time"] = "1", ["GeneretaRepeatTasks_Time"] = "1",
            ["ClearNotificationTime"] = "1", ["ClearNotificationsOlder"] = "90", ["ClearLogTime"] = "1", ["ClearLogOlder"] = "90",
            ["ClearImportMailsTime"] = "1", ["ClearImportMailsOlder"] = "90", ["ClearTaskFileTime"] = "1", ["ClearTaskFileOlder"] = "90",
            ["ClearTaskRemindTime"] = "1", ["ClearTaskRemindOlder"] = "90",
            ["ServiceMaintenancePeriod"] = "", ["ServiceMaintenanceDelay"] = "60", ["ServiceMaintenanceTimeout"] = "300",
            ["GlobalDelay"] = "1000", ["MinorDelay"] = "100", ["LocalDelay"] = "100", ["MaxCycleDuration"] = "0",
            ["OldMail_Time"] = "3", ["EmailTimeout"] = "20000", ["UpdateTime"] = "10", ["OldNotification_Time"] = "3",
            ["CountOfFailedMailConnections"] = "0", ["SleepTime"] = "0", ["NotificationErrorsSendTime"] = "09:00",
            ["EmailWarningCount"] = "0", ["EmailWarningCountType"] = "1", ["PushTaskDeleteDelay"] = "25",
            ["FilterNotificationSendTime"] = "09:00", ["useAD"] = "false", ["Debug"] = "false"
        };

        private static void Main(string[] args)
        {
            // Runs the workers on the generic host until it is stopped, with the web program's
            // connection string and settings (appsettings.json).
            // The settings file (the web program's appsettings.json) is copied beside the program.
            var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { Args = args, ContentRootPath = AppContext.BaseDirectory });
            // Inserting at index 0 puts the defaults before every source the builder has already
            // added, and later sources win, so appsettings.json, environment variables or
            // arguments override them. The AppSettings: prefix places each key in that section;
            // for example, GlobalDelay becomes AppSettings:GlobalDelay = 1000 unless another
            // source sets that key.
            builder.Configuration.Sources.Insert(0, new MemoryConfigurationSource { InitialData = Defaults.ToDictionary(d => "AppSettings:" + d.Key, d => (string?)d.Value) });
            // This call comes before ConfigurationHelper.AppSettings is read for the logger below,
            // so keep that order.
            ConfigurationHelper.Init(builder.Configuration, "AlraNixAgent", "/");
            builder.Services.AddMemoryCache();
            // A worker that fails stops alone; the others go on.
            builder.Services.Configure<HostOptions>(o => o.BackgroundServiceExceptionBehavior = BackgroundServiceExceptionBehavior.Ignore);
            // The logger is built once from the AlraNixConnectionString connection string. Debug
            // mode is on only when the Debug value equals true in any letter case, and a missing
            // value leaves it off.
            builder.Services.AddSingleton<IEventLogger>(new EventLogger(builder.Configuration.GetConnectionString("AlraNixConnectionString"),
                ConfigurationHelper.AppSettings["Debug"]?.ToLower() == "true"));
            // Each line adds one hosted service, and the host starts them in this order when Run
            // is called.
            builder.Services.AddHostedService<WorkerImportMails>();
            builder.Services.AddHostedService<WorkerSendNotifications>();
            builder.Services.AddHostedService<WorkerPushNotifications>();
            builder.Services.AddHostedService<WorkerTasksSubscriptions>();
            builder.Services.AddHostedService<WorkerServiceMaintenance>();
            builder.Services.AddHostedService<WorkerNotificationErrors>();
            builder.Services.AddHostedService<WorkerModules>();
            builder.Services.AddHostedService<AutomaticStatusChangeJob>();
            builder.Services.AddHostedService<CheckReactionResolutionJob>();
            builder.Services.AddHostedService<CheckAutomaticEscalationJob>();
            builder.Services.AddHostedService<SendNotificationOfClosedTaskTimeJob>();
            builder.Services.AddHostedService<SynchronizeWithActiveDirectoryJob>();
            builder.Services.AddHostedService<ZabbixSyncJob>();
            var host = builder.Build();
            // This is set after Build, once the provider exists, and before Run, so the hosted
            // services can reach it as soon as they start.
            AppServicesHelper.Services = host.Services;
            // Blocks until the host shuts down.
            host.Run();
        }
    }
}

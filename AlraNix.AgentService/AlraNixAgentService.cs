/*
 * Runs as a Windows service that checks for other running agents using the same databases and, if
 * there are none, starts seven background threads that call agent operations against the
 * configured databases. OnStart loads app settings and connection strings into fields that every
 * thread reads. StartThreads hands one shared ManualResetEvent to every thread, and StopThreads
 * sets that event and joins the threads. Most loops visit one database per pass in
 * connection-string order, keep per-database last-run times by the same index, and sleep
 * MinorDelay between databases and GlobalDelay after a full round. Failures go to the Windows
 * event log or a rolling file, and most loops also mail them through SendErrorEmail.
 */
using CsvLogger;

using AlraNix.Agent.Service.Modules;
using AlraNix.Domain;
using AlraNix.Domain.Exceptions;
using AlraNix.Domain.Models;

using Microsoft.Win32;

using Serilog;
using Serilog.Core;

using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Security.Authentication;
using System.ServiceProcess;
using System.Threading;

using Logger = Serilog.Core.Logger;
using Task = System.Threading.Tasks.Task;
using EventLog = System.Diagnostics.EventLog;

namespace AlraNix.Agent.Service {
    public class AlraNixAgentService : ServiceBase {
        /// <summary>
        /// Configured in InitializeComponent with a log and source name built from _version. Every
        /// other event-log write in this class uses it directly or copies its Source into a new
        /// EventLog.
        /// </summary>
        private EventLog _systemEventLog;
        /// <summary>
        /// One field per background thread. All seven are created and started together in
        /// StartThreads and joined in StopThreads, so a new worker has to be added in both places
        /// or it will not be waited for on stop.
        /// </summary>
        private Thread _jobThread;
        private Thread _importMailThread;
        private Thread _sendNotifications;
        private Thread _sendNotificationErrors;
        private Thread _pushNotifications;
        private Thread _repeatTasksSubscriptions;
        private Thread _serviceMaintenanceThread;
        /// <summary>
        /// Assigned only in OnStart, before any thread starts, and only read after that. Many
        /// settings are converted again on every use, so each loop reads the value held in this
        /// collection at that moment.
        /// </summary>
        private System.Collections.Specialized.NameValueCollection _appSettings;
        private ConnectionStringSettingsCollection _connectionStrings;
        /// <summary>
        /// Stays null until StartThreads passes the duplicate check. StopThreads treats null as "no
        /// threads were started" and returns at once.
        /// </summary>
        private ManualResetEvent _shutdownEvent;
        /// <summary>
        /// Set in InitializeComponent and reused in the event log, service and log-file names, the
        /// CSV logger setup and every mail subject.
        /// </summary>
        private string _version = "";

        /// <summary>
        /// Only the exception handler and the names are set up here. Configuration is not read
        /// until OnStart, so nothing in this constructor depends on app settings.
        /// </summary>
        public AlraNixAgentService() {
            AppDomain.CurrentDomain.UnhandledException += LoggerHandler;
            InitializeComponent();
        }

        /// <summary>
        /// Process-wide handler for unhandled exceptions: it writes the message, stack and inner
        /// message to the service's event log, creating the source first if needed.
        /// </summary>
        private void LoggerHandler(object sender, UnhandledExceptionEventArgs args) {
            Exception e = (Exception)args.ExceptionObject;

            // The source is registered under the service's own log name when it is missing. The
            // same check-and-create step appears in each loop's inner error handler before a new
            // EventLog is built for the entry.
            if (!EventLog.SourceExists(_systemEventLog.Source)) {
                EventLog.CreateEventSource(_systemEventLog.Source, _systemEventLog.Log);
            }

            // This is a separate EventLog instance with only Source set. Its entries go to
            // whichever log that source is registered under, which is the service log registered
            // just above.
            EventLog eventLog = new EventLog();
            eventLog.Source = _systemEventLog.Source;

            // Only the inner exception's message is included, not its stack. When there is no
            // inner exception the text reads "none".
            string errorMsg = $"Exception: {e.Message} \n\nStack: {e.StackTrace} \n\nInnerException: {(e.InnerException != null ? e.InnerException.Message : "none")}";

            eventLog.WriteEntry(errorMsg, EventLogEntryType.Error);
        }

        /// <summary>
        /// Every name is built from _version with its dots turned into underscores. For 4.61.0 the
        /// log is IS_4_61_0_Agent, the source is IS_4_61_0_AgentSource, and the service name ends
        /// in 4_61_0. Agents of different versions therefore get different service and log names.
        /// The BeginInit/EndInit pair brackets the property setup of the event log component.
        /// </summary>
        private void InitializeComponent() {
            _systemEventLog = new System.Diagnostics.EventLog();
            ((System.ComponentModel.ISupportInitialize)(_systemEventLog)).BeginInit();
            _version = "4.61.0";
            string versionForSql = _version.Replace('.', '_');
            this._systemEventLog.Log = String.Format("IS_{0}_Agent", versionForSql);
            this._systemEventLog.Source = String.Format("IS_{0}_AgentSource", versionForSql);
            ServiceName = String.Format("AlraNixAgent{0}", versionForSql);
            ((System.ComponentModel.ISupportInitialize)(_systemEventLog)).EndInit();
        }

        /// <summary>
        /// StartThreads must run after both fields are set, because CheckAnotherServices and every
        /// worker thread read them. Only configuration errors are caught here; they are logged and
        /// the service stays started with no worker threads. Any other exception from StartThreads
        /// passes on to ServiceBase.
        /// </summary>
        protected override void OnStart(string[] args) {
            try {
                _appSettings = ConfigurationManager.AppSettings;
                _connectionStrings = ConfigurationManager.ConnectionStrings;
                StartThreads();
            } catch (ConfigurationErrorsException e) {
                // The log entry starts with a Russian prefix saying the configuration file has an
                // error, followed by the full exception text.
                _systemEventLog.WriteEntry("Ошибка в конфигурационном файле:" + e, EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Hands off to StopThreads, which returns at once when no threads were started.
        /// </summary>
        protected override void OnStop() {
            StopThreads();
        }

        private void StartThreads() {
            try {
                // Any exception from the duplicate check aborts startup, not only a matching
                // connection string. This includes registry or configuration errors raised while
                // reading another service.
                CheckAnotherServices();
            } catch (Exception ex) {
                _systemEventLog.WriteEntry(ex.Message, EventLogEntryType.Error);
                // Stop() asks the service controller to stop this service from within OnStart's
                // call chain. The return below leaves every thread field unassigned.
                Stop();

                return;
            }

            // The event is created only after the duplicate check passes. If the check fails,
            // Stop() is called and StopThreads then runs with no event or threads set.
            _shutdownEvent = new ManualResetEvent(false);
            _systemEventLog.WriteEntry("Сервис запущен", EventLogEntryType.Information);

            // Every thread gets the same event object as its start parameter. Each loop checks it
            // with "is ManualResetEvent" and returns at once if it is anything else. The threads
            // keep the default IsBackground false, so they are foreground threads and the process
            // stays up while one is still running.
            _jobThread = new Thread(RunJobs);
            _jobThread.Start(_shutdownEvent);

            _serviceMaintenanceThread = new Thread(RunServiceMaintenance);
            _serviceMaintenanceThread.Start(_shutdownEvent);

            _importMailThread = new Thread(ImportMails);
            _importMailThread.Start(_shutdownEvent);

            _sendNotificationErrors = new Thread(SendNotificationErrors);
            _sendNotificationErrors.Start(_shutdownEvent);

            _sendNotifications = new Thread(SendNotifications);
            _sendNotifications.Start(_shutdownEvent);

            _pushNotifications = new Thread(SendPushNotifications);
            _pushNotifications.Start(_shutdownEvent);

            _repeatTasksSubscriptions = new Thread(RepeatTasksSubscriptions);
            _repeatTasksSubscriptions.Start(_shutdownEvent);
        }

        /// <summary>
        /// Shutdown is cooperative: setting the event does not interrupt a Thread.Sleep or a
        /// database call. A thread that misses its 120-second Join keeps running after OnStop
        /// returns.
        /// </summary>
        private void StopThreads() {
            if (_shutdownEvent == null) {
                return;
            }

            // Setting the event makes each loop's WaitOne return true, so a loop ends at its next
            // check; a thread sleeping inside a step only sees it when it wakes.
            _shutdownEvent.Set();
            _systemEventLog.WriteEntry("Сервис остановлен", EventLogEntryType.Information);

            // Each thread gets up to 120 seconds, one after another, so stopping can take up to 14
            // minutes.
            _jobThread.Join(120000);
            _serviceMaintenanceThread.Join(120000);
            _importMailThread.Join(120000);
            _sendNotifications.Join(120000);
            _sendNotificationErrors.Join(120000);
            _pushNotifications.Join(120000);
            _repeatTasksSubscriptions.Join(120000);
        }

        /// <summary>
        /// Throws when another agent service on this machine shares any connection string with this
        /// one. StartThreads catches the throw and stops the service, so two agents never work
        /// against the same database.
        /// </summary>
        private void CheckAnotherServices() {
            // Other running or starting services whose names begin with "AlraNix", excluding this
            // one and any whose name contains this service's name.
            var detectDoubleServices = System.ServiceProcess.ServiceController.GetServices().Where(x => x.ServiceName.StartsWith("AlraNix") && !x.ServiceName.Contains(this.ServiceName) && (x.Status.Equals(ServiceControllerStatus.Running) || x.Status.Equals(ServiceControllerStatus.StartPending)));
            // Each other agent's configuration file is loaded, and every one of its connection
            // strings is compared with every one of ours. The first match throws.
            foreach (ServiceController service in detectDoubleServices) {//Если найден второй сервис, сверяем подключения, запущен этот сервис с службе для предупрежения коллизий с одни бд
                // The service ImagePath holds the executable path, possibly quoted; the quotes are
                // removed before the path's configuration file is opened.
                var conf = ConfigurationManager.OpenExeConfiguration(GetImagePath(service.ServiceName).Replace("\\", "\\\\").Replace("\"", ""));
                foreach (var currentConnection in _connectionStrings) {
                    foreach (var serviceConnection in conf.ConnectionStrings.ConnectionStrings) {
                        // ToString of ConnectionStringSettings returns the connection string, so
                        // an exact text match with another running agent stops this service from
                        // starting.
                        if (currentConnection.ToString() == serviceConnection.ToString()) {
                            throw new Exception($"There is equal connection string\"{serviceConnection}\" in another service \"{service.ServiceName}\"");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the service's ImagePath from the registry and expands environment variables. A
        /// missing key or value throws a NullReferenceException.
        /// </summary>
        public string GetImagePath(string serviceName) {
            // The service's key is opened under HKEY_LOCAL_MACHINE by its service name, for
            // example SYSTEM\CurrentControlSet\Services\<name>.
            string registryPath = "SYSTEM\\CurrentControlSet\\Services\\" + serviceName;
            RegistryKey serviceKey = Registry.LocalMachine.OpenSubKey(registryPath);
            string imagePath = serviceKey.GetValue("ImagePath").ToString();
            serviceKey.Close();
            // ExpandEnvironmentVariables replaces %NAME% tokens that exist in the environment and
            // leaves unknown ones as they are.
            return Environment.ExpandEnvironmentVariables(imagePath);
        }

        /// <summary>
        /// Main job loop: works on one database per pass, in config order, and wraps around after
        /// the last one.
        /// </summary>
        private void RunJobs(object shutdownEvent) {
            // DateTime.MinValue marks the first pass; the loop condition tests it so the first
            // pass skips the shutdown wait.
            DateTime lastStartTime = new DateTime();

            if (!(shutdownEvent is ManualResetEvent)) {
                return;
            }

            // Both start at the first connection string. currentConnectionString keeps its last
            // value so the outer catch can report which database failed.
            string currentConnectionString = string.Empty;
            int currentNumberOfConnectionString = 0;
            System.Collections.ObjectModel.Collection<UpdateDates> updateDates = new System.Collections.ObjectModel.Collection<UpdateDates>();

            Dictionary<string, Dictionary<string, DateTime>> syncDatesDict = new Dictionary<string, Dictionary<string, DateTime>>();

            // Modules are loaded once, when this thread starts and before any database is touched.
            ModuleHelpers.LoadModules();

            // A single CSV logger is shared by every agent object built in this loop and is
            // flushed to disk only at the end of each full round. Convert.ToBoolean turns a
            // missing Debug key into false. A present value that is not true or false throws here,
            // before the loop starts.
            var logger = new CsvLogger.Logger(Convert.ToBoolean(_appSettings["Debug"]), Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), _version, "jobThread");

            // This is a rolling daily file in the service folder under Logs\RunJobs_Daily. Serilog
            // inserts the date after the trailing hyphen, keeps five files and caps each file at
            // 1024*1024*1024 bytes (1 GiB).
            var logerJobThread = new LoggerConfiguration()
      .WriteTo.File($@"{AppDomain.CurrentDomain.BaseDirectory}\Logs\RunJobs_Daily\AlraNixAgent_{_version}_runJobs_log-.txt", rollingInterval: RollingInterval.Day, retainedFileCountLimit: 5, fileSizeLimitBytes: 1024 * 1024 * 1024).CreateLogger();

            // Marks the start of the current round. It is reset after each GlobalDelay pause, so
            // the pause itself is not counted toward MaxCycleDuration.
            var cycleDurationStartTime = DateTime.Now;

            // int.Parse throws on a missing or non-numeric MaxCycleDuration. Nothing here catches
            // that, so the thread ends before its loop starts.
            var maxCycleDuration = int.Parse(_appSettings["MaxCycleDuration"]);

            // TextFileLogging controls only the Serilog step messages in this thread. A missing or
            // invalid value leaves it false.
            bool debugLogging = false;
            bool.TryParse(_appSettings["TextFileLogging"], out debugLogging);

            // One UpdateDates entry per connection string, indexed in the same order; every "last
            // run" time starts at DateTime.MinValue, so each job runs on the first pass.
            for (int i = 0; i < _connectionStrings.Count; i++) {
                updateDates.Add(new UpdateDates {
                    LastAutomaticStatusChangeTime = new DateTime(),
                    LastUpdateReactionAndResolutionOverdueTime = new DateTime(),
                    LastClearNotificationTime = new DateTime(),
                    LastClearLogTime = new DateTime(),
                    LastSiteCheckTime = new DateTime(),
                    LastSendSubscribeNotificationTime = new DateTime(),
                    LastClearImportMailsTime = new DateTime(),
                    LastNotificationErrorsTime = new DateTime(),
                });
            }

            logerJobThread.Information("Start Run Jobs thread");

            while (true) {
                // The first pass skips the wait. After that, each pass waits 100 ms on the
                // shutdown event and exits the loop once it is set.
                if (lastStartTime == DateTime.MinValue || (!(shutdownEvent as ManualResetEvent).WaitOne(100, true))) {
                    lastStartTime = DateTime.Now;
                    try {
                        // The index stays in range because finally resets it to 0 when it reaches
                        // Count. Each pass therefore handles exactly one database.
                        currentConnectionString = _connectionStrings[currentNumberOfConnectionString].ConnectionString;
                        // The "Initial Catalog=..." part of the connection string, used only as a
                        // label in the logs.
                        var databaseName = _connectionStrings[currentNumberOfConnectionString].ConnectionString.Split(';').FirstOrDefault(x => x.Contains("Initial Catalog")) ?? "Initial Catalog UNDEFINED";

                        if (debugLogging) {
                            logerJobThread.Information($@"============================ Start {databaseName} ===========================");
                        }

                        var auth = _appSettings["useAD"].ToUpper() == "TRUE";

                        // Each pass builds and disposes one agent for the current database, so
                        // nothing held by the agent carries over between databases or passes. Step
                        // failures go to the inner catch, so one failing step skips only the
                        // remaining steps for this database on this pass.
                        using (var alraNixAgent = new AlraNixAgent(currentConnectionString, logger)) {
                            try {
                                if (debugLogging) {
                                    logerJobThread.Information("connection to DB is success.");
                                }

                                if (alraNixAgent.SendNotificationOfClosedTaskTime > 0) {
                                    // SendNotificationOfClosedTaskTime is a number of days.
                                    // LastNotificationOfClosedTask starts at DateTime.MinValue, so
                                    // the first pass always runs the job.
                                    if ((DateTime.Now - updateDates[currentNumberOfConnectionString].LastNotificationOfClosedTask).TotalDays >= alraNixAgent.SendNotificationOfClosedTaskTime) {
                                        var startSendNotificationOfClosedTaskProcessing = DateTime.Now;
                                        if (debugLogging) {
                                            logerJobThread.Information($@"start SendNotificationsOfClosedTask");
                                        }

                                        alraNixAgent.SendNotificationsOfClosedTask();
                                        var endSendNotificationOfClosedTaskProcessing = DateTime.Now;

                                        updateDates[currentNumberOfConnectionString].LastNotificationOfClosedTask = DateTime.Now;

                                        if (debugLogging) {
                                            logerJobThread.Information($@"end SendNotificationsOfClosedTask");
                                            var duraction = endSendNotificationOfClosedTaskProcessing - startSendNotificationOfClosedTaskProcessing;

                                            // A step that runs longer than 10 seconds is logged as
                                            // a warning. The dd\.hh\:mm\:ss format shows 12
                                            // seconds as 00.00:00:12, even though the text says
                                            // "days".
                                            if (duraction.TotalSeconds > 10) {
                                                logerJobThread.Warning($"Duration {duraction.ToString(@"dd\.hh\:mm\:ss")} days.");
                                            } else {
                                                logerJobThread.Information($"Duration {duraction.ToString(@"dd\.hh\:mm\:ss")} days.");
                                            }
                                        }
                                    }
                                }

                                // LocalDelay (ms) is the pause between steps against the same
                                // database.
                                Thread.Sleep(new TimeSpan(0, 0, 0, 0, Convert.ToInt32(_appSettings["LocalDelay"])));

                                // With AutomaticStatusChange_Time 60, the step runs when at least
                                // 60 seconds have passed since its last run for this database. A
                                // value of 0 or a missing key, which converts to 0, turns the step
                                // off.
                                if (Convert.ToInt32(_appSettings["AutomaticStatusChange_Time"]) > 0) {
                                    // AutomaticStatusChange_Time is in seconds; the
                                    // CheckReactionResolutionDate and CheckAutomaticEscalation
                                    // intervals below are in minutes.
                                    if ((DateTime.Now - updateDates[currentNumberOfConnectionString].LastAutomaticStatusChangeTime).TotalSeconds >= Convert.ToInt32(_appSettings["AutomaticStatusChange_Time"])) {
                                        var startAutomaticStatusChangeProcessing = DateTime.Now;
                                        if (debugLogging) {
                                            logerJobThread.Information($@"start AutomaticStatusChange");
                                        }

                                        alraNixAgent.AutomaticStatusChange();
                                        var endAutomaticStatusChangeProcessing = DateTime.Now;

                                        // The last-run time is stored only after the step returns.
                                        // A step that throws is retried on the next visit to this
                                        // database, and the interval counts from the end of a run,
                                        // not its start.
                                        updateDates[currentNumberOfConnectionString].LastAutomaticStatusChangeTime = DateTime.Now;

                                        if (debugLogging) {
                                            logerJobThread.Information($@"end AutomaticStatusChange");
                                            var duraction = endAutomaticStatusChangeProcessing - startAutomaticStatusChangeProcessing;

                                            if (duraction.TotalSeconds > 10) {
                                                logerJobThread.Warning($"Duration {duraction.ToString(@"dd\.hh\:mm\:ss")} days.");
                                            } else {
                                                logerJobThread.Information($"Duration {duraction.ToString(@"dd\.hh\:mm\:ss")} days.");
                                            }
                                        }
                                    }
                                }

                                // A missing LocalDelay converts to 0, so each of these sleeps then
                                // only yields the thread.
                                Thread.Sleep(new TimeSpan(0, 0, 0, 0, Convert.ToInt32(_appSettings["LocalDelay"])));

                                if (Convert.ToInt32(_appSettings["SendReactionAndResolutionNotification_Time"]) > 0) {
                                    // With SendReactionAndResolutionNotification_Time 15,
                                    // CheckReactionResolutionDate runs at most once every 15
                                    // minutes per database. The per-database times in updateDates
                                    // keep each database's schedule separate.
                                    if ((DateTime.Now - updateDates[currentNumberOfConnectionString].LastUpdateReactionAndResolutionOverdueTime).TotalMinutes >= Convert.ToInt32(_appSettings["SendReactionAndResolutionNotification_Time"])) {
                                        var startSendReactionAndResolutionNotificationProcessing = DateTime.Now;
                                        if (debugLogging) {
                                            logerJobThread.Information($@"start CheckReactionResolutionDate");
                                        }

                                        alraNixAgent.CheckReactionResolutionDate();
                                        var endSendReactionAndResolutionNotificationProcessing = DateTime.Now;

                                        updateDates[currentNumberOfConnectionString].LastUpdateReactionAndResolutionOverdueTime = DateTime.Now;

                                        if (debugLogging) {
                                            logerJobThread.Information($@"end CheckReactionResolutionDate");
                                            var duraction = endSendReactionAndResolutionNotificationProcessing - startSendReactionAndResolutionNotificationProcessing;

                                            if (duraction.TotalSeconds > 10) {
                                                logerJobThread.Warning($"Duration {duraction.ToString(@"dd\.hh\:mm\:ss")} days.");
                                            } else {
                                                logerJobThread.Information($"Duration {duraction.ToString(@"dd\.hh\:mm\:ss")} days.");
                                            }
                                        }
                                    }
                                }

                                Thread.Sleep(new TimeSpan(0, 0, 0, 0, Convert.ToInt32(_appSettings["LocalDelay"])));

                                // The escalation interval is in minutes. A value of 0 or a missing
                                // key skips the step, and the time recorded afterwards works the
                                // same way as in the steps above.
                                if (Convert.ToInt32(_appSettings["CheckAutomaticEscalation_Time"]) > 0) {
                                    if ((DateTime.Now - updateDates[currentNumberOfConnectionString].LastAutomaticEscalationTime).TotalMinutes >= Convert.ToInt32(_appSettings["CheckAutomaticEscalation_Time"])) {
                                        var startCheckAutomaticEscalationProcessing = DateTime.Now;
                                        if (debugLogging) {
                                            logerJobThread.Information($@"start CheckAutomaticEscalation");
                                        }

                                        alraNixAgent.CheckAutomaticEscalation();
                                        var endCheckAutomaticEscalationProcessing = DateTime.Now;

                                        updateDates[currentNumberOfConnectionString].LastAutomaticEscalationTime = DateTime.Now;

                                        if (debugLogging) {
                                            logerJobThread.Information($@"end CheckAutomaticEscalation");
                                            var duraction = endCheckAutomaticEscalationProcessing - startCheckAutomaticEscalationProcessing;

                                            if (duraction.TotalSeconds > 10) {
                                                logerJobThread.Warning($"Duration {duraction.ToString(@"dd\.hh\:mm\:ss")} days.");
                                            } else {
                                                logerJobThread.Information($"Duration {duraction.ToString(@"dd\.hh\:mm\:ss")} days.");
                                            }
                                        }
                                    }
                                }

                                Thread.Sleep(new TimeSpan(0, 0, 0, 0, Convert.ToInt32(_appSettings["LocalDelay"])));


                                // The directory sync and the monitoring sync are timed only when
                                // TextFileLogging is on; both are called with false.
                                var startSynkActiveDirectoryProcessing = DateTime.Now;
                                if (debugLogging) {
                                    logerJobThread.Information($@"start SynchronizeWithActiveDirectory");
                                }

                                // Directory and monitoring sync run on every pass, with no
                                // interval of their own.
                                alraNixAgent.SynchronizeWithActiveDirectory(false);
                                var endSynkActiveDirectoryProcessing = DateTime.Now;

                                if (debugLogging) {
                                    logerJobThread.Information($@"end SynchronizeWithActiveDirectory");
                                    var duraction = endSynkActiveDirectoryProcessing - startSynkActiveDirectoryProcessing;

                                    if (duraction.TotalSeconds > 10) {
                                        logerJobThread.Warning($"Duration {duraction.ToString(@"dd\.hh\:mm\:ss")} days.");
                                    } else {
                                        logerJobThread.Information($"Duration {duraction.ToString(@"dd\.hh\:mm\:ss")} days.");
                                    }
                                }

                                var startZabbixSyncProcessing = DateTime.Now;
                                if (debugLogging) {
                                    logerJobThread.Information($@"start ZabbixSync");
                                }

                                // This call runs only if the directory sync above returned without
                                // throwing. Otherwise the inner catch is reached first and the
                                // monitoring sync is skipped for this database on this pass.
                                alraNixAgent.ZabbixSync(false);
                                var endZabbixSyncProcessing = DateTime.Now;

                                if (debugLogging) {
                                    logerJobThread.Information($@"end ZabbixSync");
                                    var duraction = endZabbixSyncProcessing - startZabbixSyncProcessing;

                                    if (duraction.TotalSeconds > 10) {
                                        logerJobThread.Warning($"Duration {duraction.ToString(@"dd\.hh\:mm\:ss")} days.");
                                    } else {
                                        logerJobThread.Information($"Duration {duraction.ToString(@"dd\.hh\:mm\:ss")} days.");
                                    }
                                }
                            } catch (Exception ex) {
                                // The inner catch writes an event-log entry and a Serilog error,
                                // then lets the loop go on. It has no error mail and no one-minute
                                // pause, unlike the outer catch.
                                if (!EventLog.SourceExists(_systemEventLog.Source)) {
                                    EventLog.CreateEventSource(_systemEventLog.Source, _systemEventLog.Log);
                                }

                                EventLog eventLog = new EventLog {
                                    Source = _systemEventLog.Source
                                };

                                string errorMsg = $"ConnectionString: {currentConnectionString} \n\nException: {ex.Message} \n\nStack: {ex.StackTrace}";

                                eventLog.WriteEntry(errorMsg, EventLogEntryType.Error);
                                logerJobThread.Error($"Exception in run jobs processing. DB: {databaseName}. Exception: {ex.Message}. STACK TRACE: {ex.StackTrace}");
                            } finally {
                                if (debugLogging) {
                                    logerJobThread.Information("Finally dispose.");
                                }
                            }
                        }
                    } catch (Exception ex) {
                        // The outer catch gets failures outside the step block, such as building
                        // the agent, reading the useAD key or the inner catch's own logging. It
                        // logs, mails, waits one minute and then lets finally move on to the next
                        // database.
                        _systemEventLog.WriteEntry("Database access error: " + currentConnectionString + " Error: " + ex, EventLogEntryType.Error);
                        SendErrorEmail(ex.Message, _connectionStrings[currentNumberOfConnectionString], "general");

                        logerJobThread.Error($"Global exception on run jobs. ConnectionString: {currentConnectionString}. Exception: {ex.Message}. STACK TRACE: {ex.StackTrace}");

                        // This one-minute pause comes on top of the MinorDelay or GlobalDelay
                        // sleep in finally.
                        Thread.Sleep(new TimeSpan(0, 1, 0));
                    } finally {
                        // Advancing in finally means a database that fails is skipped for this
                        // round instead of being retried right away.
                        ++currentNumberOfConnectionString;
                        if (debugLogging) {
                            logerJobThread.Information("=============================================The end of processing DB====================================");
                        }

                        // After the last database: check the round length against MaxCycleDuration
                        // (minutes; 0 disables), flush the CSV log, then wait GlobalDelay ms.
                        // Between databases it waits only MinorDelay ms.
                        if (currentNumberOfConnectionString == _connectionStrings.Count) {//Если прошли по всем базам, пишем лог на диск и обнуляем счетчик
                            if (maxCycleDuration > 0) {
                                // Worked example: with MaxCycleDuration 30, a round that started
                                // at 10:00 and reaches this point at 10:31 sends a "general" error
                                // mail with no database attached. With a null connection setting,
                                // SendErrorEmail skips its per-database check.
                                if ((DateTime.Now - cycleDurationStartTime).TotalMinutes > maxCycleDuration) {
                                    SendErrorEmail($"Cycle execution time more than {maxCycleDuration} minutes", null, "general");
                                }
                            }

                            currentNumberOfConnectionString = 0;

                            try {
                                // The CSV log is flushed once per round. A flush failure is logged
                                // as a warning and does not stop the loop.
                                logger.WriteToFile();
                            } catch (Exception ex) {
                                _systemEventLog.WriteEntry("Logger error: " + ex.Message, EventLogEntryType.Warning);
                            }

                            Thread.Sleep(new TimeSpan(0, 0, 0, 0, Convert.ToInt32(_appSettings["GlobalDelay"])));
                            cycleDurationStartTime = DateTime.Now;
                        } else {
                            // GlobalDelay and MinorDelay are read on each use. A missing key
                            // converts to 0 and gives no pause between databases or rounds.
                            Thread.Sleep(new TimeSpan(0, 0, 0, 0, Convert.ToInt32(_appSettings["MinorDelay"])));
                        }
                    }
                } else {
                    // Reached only when the 100 ms wait returns true, which means StopThreads has
                    // set the event.
                    break;
                }
            }
        }

        /// <summary>
        /// Table-cleanup loop: runs only inside the configured maintenance window, one database per
        /// pass.
        /// </summary>
        private void RunServiceMaintenance(object shutdownEvent) {
            // Follows the same one-database-per-pass scheme and round timer as RunJobs, but each
            // pass first checks the optional daily window. Outside the window the thread only
            // sleeps.
            DateTime lastStartTime = new DateTime();

            if (!(shutdownEvent is ManualResetEvent)) {
                return;
            }

            string currentConnectionString = string.Empty;
            int currentNumberOfConnectionString = 0;
            System.Collections.ObjectModel.Collection<UpdateDates> updateDates = new System.Collections.ObjectModel.Collection<UpdateDates>();

            // Debug is used both for the CSV logger and for the event-log trace entries in this
            // thread. A non-boolean value throws here, before the loop starts.
            var debugLogging = Convert.ToBoolean(_appSettings["Debug"]);

            var logger = new CsvLogger.Logger(debugLogging, Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), _version, "serviceMaintenanceThread");

            var cycleDurationStartTime = DateTime.Now;

            var maxCycleDuration = int.Parse(_appSettings["MaxCycleDuration"]);

            // Only the five cleanup times are set. Each starts at DateTime.MinValue, so each
            // enabled cleanup runs on its first visit to a database inside the window.
            for (int i = 0; i < _connectionStrings.Count; i++) {
                updateDates.Add(new UpdateDates {
                    LastClearNotificationTime = new DateTime(),
                    LastClearLogTime = new DateTime(),
                    LastClearImportMailsTime = new DateTime(),
                    LastClearTaskFileTime = new DateTime(),
                    LastClearTaskRemindTime = new DateTime(),
                });
            }

            // Trace entries are written through this instance, which shares the service's event
            // source.
            var el = new EventLog();
            el.Source = _systemEventLog.Source;

            if (debugLogging) {
                el.WriteEntry($"start maintenance thread for", EventLogEntryType.Information);
            }

            // A missing setting becomes an empty string, which skips the parsing below.
            var sleepPeriod = _appSettings["ServiceMaintenancePeriod"] ?? "";

            // Defaults: with no valid ServiceMaintenancePeriod, isWorkZone stays false and
            // maintenance runs at every hour. startTime and endTime only bound the two halves of a
            // window that wraps midnight.
            var maintenanceStart = new TimeSpan(); var maintenanceEnd = new TimeSpan(); var startTime = new TimeSpan(0, 0, 0); var endTime = new TimeSpan(24, 0, 0); bool instantly = false; bool isWorkZone = false;
            if (!string.IsNullOrEmpty(sleepPeriod)) {
                // The value must have exactly two non-empty parts around '-', e.g. "01:00-05:00";
                // anything else, or a part that TimeSpan cannot parse, leaves the window unset.
                if (sleepPeriod.Split('-').Where(x => !string.IsNullOrEmpty(x.Trim())).Count() == 2) {
                    // The value is split again without filtering, so indexes 0 and 1 hold the two
                    // times. Each part is trimmed, so " 01:00 - 05:00 " parses the same as
                    // "01:00-05:00".
                    var timeRawList = sleepPeriod.Split('-').Select(x => x.Trim()).ToArray();
                    if (TimeSpan.TryParse(timeRawList[0], out maintenanceStart) && TimeSpan.TryParse(timeRawList[1], out maintenanceEnd)) {
                        isWorkZone = true;
                        // A window whose end is earlier than its start wraps midnight, e.g.
                        // 22:00-03:00.
                        instantly = maintenanceEnd < maintenanceStart;
                    }
                }
            }

            if (debugLogging) {
                el.WriteEntry($"define maintenance period: " + isWorkZone.ToString(), EventLogEntryType.Information);
                if (isWorkZone) {
                    el.WriteEntry($"maintenance period: start = " + maintenanceStart + " end = " + maintenanceEnd, EventLogEntryType.Information);
                }
            }

            // Script timeout default is 30. A value that is present but cannot be parsed gives 0,
            // because TryParse overwrites the default.
            var serviceTimeoutRaw = 30;

            if (_appSettings["ServiceMaintenanceTimeout"] != null) {
                int.TryParse(_appSettings["ServiceMaintenanceTimeout"], out serviceTimeoutRaw);
            }

            if (debugLogging) {
                el.WriteEntry($"define maintenance script timeout: " + serviceTimeoutRaw, EventLogEntryType.Information);
            }

            while (true) {
                // The first pass skips the wait, like in the other loops, and the window check
                // then runs on every pass.
                if (lastStartTime == DateTime.MinValue || (!(shutdownEvent as ManualResetEvent).WaitOne(100, true))) {
                    lastStartTime = DateTime.Now;
                    // Time of day is taken to whole seconds so the inclusive end bound matches a
                    // full second such as 05:00:00.
                    var timeOfDay = new TimeSpan(lastStartTime.Hour, lastStartTime.Minute, lastStartTime.Second);
                    // Runs when no window is configured (isWorkZone false), or when the current
                    // time falls inside the window. A normal window like 01:00-05:00 is inclusive
                    // at both ends. A window that wraps midnight like 22:00-03:00 (instantly true)
                    // is split into 22:00..24:00 and 00:00..03:00.
                    if (!isWorkZone || (((!instantly) && (maintenanceStart <= timeOfDay && timeOfDay <= maintenanceEnd)) || (instantly && ((maintenanceStart <= timeOfDay && timeOfDay < endTime) || (startTime <= timeOfDay && timeOfDay <= maintenanceEnd)))))//Если есть зона обслуживания и попали в зону обслуживания
                    {
                        // Inside the window, one database is processed per pass. With a
                        // 22:00-03:00 window, 23:30 matches the first half and 02:59:59 matches
                        // the second, while 12:00 matches neither and sends the thread into the
                        // else branch.
                        try {
                            if (debugLogging) {
                                el.WriteEntry($"start service maintenance for db = " + currentConnectionString, EventLogEntryType.Information);
                            }

                            currentConnectionString = _connectionStrings[currentNumberOfConnectionString].ConnectionString;

                            // The agent is disposed at the end of each pass.
                            // StartClearTableProcedure also receives the connection string and the
                            // script timeout directly.
                            using (AlraNixAgent alraNixAgent = new AlraNixAgent(currentConnectionString, logger)) {
                                try {

                                    if (Convert.ToInt32(_appSettings["ClearNotificationTime"]) > 0) {
                                        // The Clear*Time settings are intervals in days; the
                                        // Clear*Older settings are passed through unchanged as the
                                        // age limit.
                                        if ((DateTime.Now - updateDates[currentNumberOfConnectionString].LastClearNotificationTime).TotalDays >= Convert.ToInt32(_appSettings["ClearNotificationTime"])) {
                                            if (debugLogging) {
                                                el.WriteEntry($"start clear notifications", EventLogEntryType.Information);
                                            }

                                            var clearNotifOlderValue = Convert.ToInt32(_appSettings["ClearNotificationsOlder"]);
                                            // Notification and Utilization are cleared together,
                                            // with the same age limit.
                                            alraNixAgent.StartClearTableProcedure(ClearTable.Notification, clearNotifOlderValue, currentConnectionString, serviceTimeoutRaw);
                                            alraNixAgent.StartClearTableProcedure(ClearTable.Utilization, clearNotifOlderValue, currentConnectionString, serviceTimeoutRaw);

                                            updateDates[currentNumberOfConnectionString].LastClearNotificationTime = DateTime.Now;
                                        }
                                    }

                                    Thread.Sleep(new TimeSpan(0, 0, 0, 0, Convert.ToInt32(_appSettings["LocalDelay"])));

                                    if (Convert.ToInt32(_appSettings["ClearLogTime"]) > 0) {
                                        // Worked example: with ClearLogTime 7 and ClearLogOlder
                                        // 30, the event-log table is cleared with limit 30 at most
                                        // once every 7 days per database, and only on passes
                                        // inside the window.
                                        if ((DateTime.Now - updateDates[currentNumberOfConnectionString].LastClearLogTime).TotalDays >= Convert.ToInt32(_appSettings["ClearLogTime"])) {
                                            if (debugLogging) {
                                                el.WriteEntry($"start clear eventlog", EventLogEntryType.Information);
                                            }

                                            alraNixAgent.StartClearTableProcedure(ClearTable.EventLog, Convert.ToInt32(_appSettings["ClearLogOlder"]), currentConnectionString, serviceTimeoutRaw);

                                            updateDates[currentNumberOfConnectionString].LastClearLogTime = DateTime.Now;
                                        }
                                    }

                                    Thread.Sleep(new TimeSpan(0, 0, 0, 0, Convert.ToInt32(_appSettings["LocalDelay"])));

                                    if (Convert.ToInt32(_appSettings["ClearImportMailsTime"]) > 0) {
                                        if ((DateTime.Now - updateDates[currentNumberOfConnectionString].LastClearImportMailsTime).TotalDays >= Convert.ToInt32(_appSettings["ClearImportMailsTime"])) {
                                            if (debugLogging) {
                                                el.WriteEntry($"start clear importmails", EventLogEntryType.Information);
                                            }

                                            alraNixAgent.StartClearTableProcedure(ClearTable.ImportMail, Convert.ToInt32(_appSettings["ClearImportMailsOlder"]), currentConnectionString, serviceTimeoutRaw);
                                            // As in the other cleanups, the time is stored only
                                            // after the call returns, so a failed cleanup is
                                            // attempted again on the next visit.
                                            updateDates[currentNumberOfConnectionString].LastClearImportMailsTime = DateTime.Now;
                                        }
                                    }


                                    Thread.Sleep(new TimeSpan(0, 0, 0, 0, Convert.ToInt32(_appSettings["LocalDelay"])));


                                    if (Convert.ToInt32(_appSettings["ClearTaskFileTime"]) > 0) {
                                        if ((DateTime.Now - updateDates[currentNumberOfConnectionString].LastClearTaskFileTime).TotalDays >= Convert.ToInt32(_appSettings["ClearTaskFileTime"])) {
                                            if (debugLogging) {
                                                el.WriteEntry($"start clear taskfile", EventLogEntryType.Information);
                                            }

                                            alraNixAgent.StartClearTableProcedure(ClearTable.TaskFile, Convert.ToInt32(_appSettings["ClearTaskFileOlder"]), currentConnectionString, serviceTimeoutRaw);

                                            updateDates[currentNumberOfConnectionString].LastClearTaskFileTime = DateTime.Now;
                                        }
                                    }


                                    // This step is turned on by ClearTaskRemindOlder, while the
                                    // interval comes from ClearTaskRemindTime.
                                    if (Convert.ToInt32(_appSettings["ClearTaskRemindOlder"]) > 0) {
                                        // A missing ClearTaskRemindTime converts to 0. While
                                        // ClearTaskRemindOlder is positive, this step then runs on
                                        // every visit inside the window.
                                        if ((DateTime.Now - updateDates[currentNumberOfConnectionString].LastClearTaskRemindTime).TotalDays >= Convert.ToInt32(_appSettings["ClearTaskRemindTime"])) {
                                            if (debugLogging) {
                                                el.WriteEntry($"start clear taskremind", EventLogEntryType.Information);
                                            }

                                            alraNixAgent.StartClearTableProcedure(ClearTable.TaskRemind, Convert.ToInt32(_appSettings["ClearTaskRemindOlder"]), currentConnectionString, serviceTimeoutRaw);

                                            updateDates[currentNumberOfConnectionString].LastClearTaskRemindTime = DateTime.Now;
                                        }
                                    }
                                } catch (Exception ex) {
                                    // An error in any cleanup step goes only to the event log,
                                    // without mail. The later steps for this database are skipped
                                    // until its next visit.
                                    if (!EventLog.SourceExists(_systemEventLog.Source)) {
                                        EventLog.CreateEventSource(_systemEventLog.Source, _systemEventLog.Log);
                                    }

                                    EventLog eventLog = new EventLog {
                                        Source = _systemEventLog.Source
                                    };

                                    string errorMsg = $"ConnectionString: {currentConnectionString} \n\nException: {ex.Message} \n\nStack: {ex.StackTrace}";

                                    eventLog.WriteEntry(errorMsg, EventLogEntryType.Error);
                                }
                            }
                        } catch (Exception ex) {
                            // This outer catch covers failures such as building the agent. It
                            // logs, mails with the "service maintenance" label and waits one
                            // minute before finally advances the index.
                            _systemEventLog.WriteEntry("Database: " + currentConnectionString + " service maintenance error: " + ex.Message, EventLogEntryType.Error);
                            SendErrorEmail(ex.Message, _connectionStrings[currentNumberOfConnectionString], "service maintenance");
                            Thread.Sleep(new TimeSpan(0, 1, 0));
                        } finally {
                            ++currentNumberOfConnectionString;

                            if (currentNumberOfConnectionString == _connectionStrings.Count) {//Если прошли по всем базам, пишем лог на диск и обнуляем счетчик
                                if (maxCycleDuration > 0) {
                                    if ((DateTime.Now - cycleDurationStartTime).TotalMinutes > maxCycleDuration) {
                                        SendErrorEmail($"Cycle execution time more than {maxCycleDuration} minutes", null, "serviceNaintenance");
                                    }
                                }
                                currentNumberOfConnectionString = 0;

                                try {
                                    logger.WriteToFile();
                                } catch (Exception ex) {
                                    _systemEventLog.WriteEntry("Logger error: " + ex.Message, EventLogEntryType.Warning);
                                }

                                // ServiceMaintenanceDelay is in minutes here, while the other
                                // delays are in milliseconds.
                                Thread.Sleep(new TimeSpan(0, Convert.ToInt32(_appSettings["ServiceMaintenanceDelay"]), 0));
                                // The round timer restarts after the pause, so MaxCycleDuration
                                // measures only the work of one round. For example,
                                // ServiceMaintenanceDelay 60 pauses one hour between rounds.
                                cycleDurationStartTime = DateTime.Now;
                            } else {
                                Thread.Sleep(new TimeSpan(0, 0, 0, 0, Convert.ToInt32(_appSettings["MinorDelay"])));
                            }
                        }
                    } else//Если настройки есть но сейчас вне интервала, пережидаем время
                      {
                        if (debugLogging) {
                            el.WriteEntry($"sleep maintenance thread because time has not yet come", EventLogEntryType.Information);
                        }

                        // Outside the window, the thread sleeps ServiceMaintenanceDelay minutes
                        // and then checks again; the database index is kept.
                        Thread.Sleep(new TimeSpan(0, Convert.ToInt32(_appSettings["ServiceMaintenanceDelay"]), 0));
                        // Resetting the timer here means time spent waiting outside the window
                        // never counts toward MaxCycleDuration.
                        cycleDurationStartTime = DateTime.Now;
                    }
                } else {
                    break;
                }
            }
        }

        /// <summary>
        /// Unlike the round-robin loops, each pass imports mail for every database at once through
        /// Parallel.For, then sleeps GlobalDelay. There is no per-database index or last-run state.
        /// </summary>
        private void ImportMails(object shutdownEvent) {
            DateTime lastStartTime = new DateTime();
            if (!(shutdownEvent is ManualResetEvent)) {
                return;
            }

            while (true) {
                if (lastStartTime == DateTime.MinValue || (!(shutdownEvent as ManualResetEvent).WaitOne(100, true))) {
                    lastStartTime = DateTime.Now;
                    try {
                        // All databases are imported in parallel, and each loop pass waits until
                        // every database has finished.
                        System.Threading.Tasks.Parallel.For(0, _connectionStrings.Count, index => {
                            // Each parallel body reads its own connection string by index and
                            // opens its own data context. The bodies share only the settings
                            // collection, the event log and the mail helper.
                            string connectionString = _connectionStrings[index].ConnectionString;
                            try {
                                using (AlraNixDataContext context = new AlraNixDataContext(connectionString)) {

                                    int days;
                                    // int.TryParse leaves 0 when a key is missing or invalid, and
                                    // 0 selects the defaults used in the call below.
                                    int.TryParse(_appSettings["OldMail_Time"], out days);
                                    int timeout;
                                    int.TryParse(_appSettings["EmailTimeout"], out timeout);

                                    // Defaults: mail older than 3 days when OldMail_Time is
                                    // missing or not positive, and a 20000 timeout when
                                    // EmailTimeout is 0 or invalid. A missing
                                    // UseThreadsOnMailAccounts throws on ToLower.
                                    AlraNixAgent.CreateAndUpdateTasksFromEmailsAsync(Convert.ToInt32(_appSettings["UpdateTime"]), days <= 0 ? 3 : days, timeout == 0 ? 20000 : timeout, context, _appSettings["UseThreadsOnMailAccounts"].ToLower() == "true");
                                }
                            } catch (AggregateException aggr) {
                                // Only an AggregateException is handled per database. Any other
                                // exception leaves the parallel body; Parallel.For gathers it and
                                // throws to the outer catch after the other bodies finish.
                                foreach (var ex in aggr.Flatten().InnerExceptions) {
                                    _systemEventLog.WriteEntry("Database: " + connectionString + " Import mail error: " + ex.Message, EventLogEntryType.Error);
                                    SendErrorEmail(ex.Message, _connectionStrings[index], "import mails");
                                }
                                // This one-minute pause runs inside the failing database's
                                // parallel body, so it holds up the end of the whole Parallel.For
                                // and the start of the next pass.
                                Thread.Sleep(new TimeSpan(0, 1, 0));
                            }
                        });
                    } catch (Exception ex) {
                        // Written without an entry type, so it is logged as Information.
                        _systemEventLog.WriteEntry("Cannot create Thread: " + ex.Message);
                    } finally {
                        // GlobalDelay runs after every pass, including failed ones. There is no
                        // MinorDelay here because all databases are handled in a single pass.
                        Thread.Sleep(new TimeSpan(0, 0, 0, 0, Convert.ToInt32(_appSettings["GlobalDelay"])));
                    }
                } else {
                    break;
                }
            }
        }

        /// <summary>
        /// Sends push notifications to one database per pass on the same round-robin and
        /// round-timer scheme as RunJobs. The last send time for each database is kept in a list
        /// indexed like the connection strings.
        /// </summary>
        private void SendPushNotifications(object shutdownEvent) {
            DateTime lastStartTime = new DateTime();

            if (!(shutdownEvent is ManualResetEvent)) {
                return;
            }

            // currentConnectionString keeps the last database used, so the catch blocks can report
            // it.
            string currentConnectionString = string.Empty;
            int currentNumberOfConnectionString = 0;
            // One last-send time per connection string, all starting at MinValue, so the first
            // pass sends push notifications.
            var sendPushNotificationsDateArray = _connectionStrings.Cast<object>().Select(t => new DateTime()).ToList();

            var logger = new CsvLogger.Logger(Convert.ToBoolean(_appSettings["Debug"]), Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), _version, "sendPushNotificationsThread");

            var cycleDurationStartTime = DateTime.Now;

            var maxCycleDuration = int.Parse(_appSettings["MaxCycleDuration"]);

            while (true) {

                if (lastStartTime == DateTime.MinValue || (!(shutdownEvent as ManualResetEvent).WaitOne(100, true))) {
                    lastStartTime = DateTime.Now;
                    try {
                        currentConnectionString = _connectionStrings[currentNumberOfConnectionString].ConnectionString;

                        using (AlraNixAgent alraNixAgent = new AlraNixAgent(currentConnectionString, logger)) {
                            try {
                                if (Convert.ToInt32(_appSettings["SendPushNotifications_Time"]) > 0) {
                                    // With SendPushNotifications_Time 30, each database is sent at
                                    // most once every 30 seconds, counted from the end of its
                                    // previous send. A value of 0 or a missing key turns the job
                                    // off.
                                    if ((DateTime.Now - sendPushNotificationsDateArray[currentNumberOfConnectionString]).TotalSeconds >= Convert.ToInt32(_appSettings["SendPushNotifications_Time"])) {
                                        int time;
                                        int.TryParse(_appSettings["PushTaskDeleteDelay"], out time);

                                        // PushTaskDeleteDelay defaults to 25 when it is missing or
                                        // not positive.
                                        alraNixAgent.SendPushNotifications(time <= 0 ? 25 : time, _appSettings["certificate"], _appSettings["senderAuthToken"], _appSettings["FireBaseAndroidConfigFile"], _appSettings["FireBaseWebConfigFile"]);
                                        // The time is stored only when the call returns, so a
                                        // throw leaves the old time and the next visit tries
                                        // again. The certificate, token and config-file settings
                                        // passed above are null when their keys are missing.
                                        sendPushNotificationsDateArray[currentNumberOfConnectionString] = DateTime.Now;
                                    }
                                }
                            } catch (Exception ex) {
                                // Send failures go only to the event log; the loop continues with
                                // the next database after MinorDelay.
                                if (!EventLog.SourceExists(_systemEventLog.Source)) {
                                    EventLog.CreateEventSource(_systemEventLog.Source, _systemEventLog.Log);
                                }

                                EventLog eventLog = new EventLog {
                                    Source = _systemEventLog.Source
                                };

                                string errorMsg = $"ConnectionString: {currentConnectionString} \n\nException: {ex.Message} \n\nStack: {ex.StackTrace}";

                                eventLog.WriteEntry(errorMsg, EventLogEntryType.Error);
                            }
                        }
                    } catch (Exception ex) {
                        // The outer catch mails with the "send notifications" label and pauses one
                        // minute before finally advances the index.
                        _systemEventLog.WriteEntry("Database: " + currentConnectionString + " send notification error: " + ex.Message, EventLogEntryType.Error);
                        SendErrorEmail(ex.Message, _connectionStrings[currentNumberOfConnectionString], "send notifications");
                        Thread.Sleep(new TimeSpan(0, 1, 0));
                    } finally {
                        ++currentNumberOfConnectionString;

                        if (currentNumberOfConnectionString == _connectionStrings.Count) {//Если прошли по всем базам, пишем лог на диск и обнуляем счетчик
                            if (maxCycleDuration > 0) {
                                if ((DateTime.Now - cycleDurationStartTime).TotalMinutes > maxCycleDuration) {
                                    SendErrorEmail($"Cycle execution time more than {maxCycleDuration} minutes", null, "general");
                                }
                            }
                            currentNumberOfConnectionString = 0;

                            try {
                                logger.WriteToFile();
                            } catch (Exception ex) {
                                _systemEventLog.WriteEntry("Logger error: " + ex.Message, EventLogEntryType.Warning);
                            }

                            Thread.Sleep(new TimeSpan(0, 0, 0, 0, Convert.ToInt32(_appSettings["GlobalDelay"])));
                            cycleDurationStartTime = DateTime.Now;
                        } else {
                            Thread.Sleep(new TimeSpan(0, 0, 0, 0, Convert.ToInt32(_appSettings["MinorDelay"])));
                        }
                    }

                } else {
                    break;
                }
            }
        }


        /// <summary>
        /// Once a day, near NotificationErrorsSendTime (default 09:00), asks the agent whether the
        /// error count is over the threshold and mails EmailWarning if it is. Only the first
        /// connection string is used, because the index is never advanced.
        /// </summary>
        private void SendNotificationErrors(object shutdownEvent) {
            // A non-event start parameter ends the thread before its logger or settings are set
            // up.
            if (!(shutdownEvent is ManualResetEvent)) {
                return;
            }

            DateTime lastStartTime = new DateTime();

            // Starts five minutes in the past so the first pass that falls into the window can
            // send.
            DateTime lastSendNotifErrorsTime = DateTime.Now.AddMinutes(-5);

            // Rolling daily file under Logs\SendNotificationsError_Daily, with the same five-file
            // and 1 GiB limits as the other Serilog files.
            Logger errorNotifLog = new LoggerConfiguration()
          .WriteTo.File($@"{AppDomain.CurrentDomain.BaseDirectory}\Logs\SendNotificationsError_Daily\AlraNixAgent_{_version}_log-.txt", rollingInterval: RollingInterval.Day, retainedFileCountLimit: 5, fileSizeLimitBytes: 1024 * 1024 * 1024).CreateLogger();

            // A missing key gives null, which selects the 09:00 default below.
            var timeString = _appSettings["NotificationErrorsSendTime"];
            var timeHours = 0;
            var timeMinutes = 0;

            int currentNumberOfConnectionString = 0;

            // NotificationErrorsSendTime is read by fixed position as "HH:mm": characters 0-1 are
            // hours and 3-4 are minutes. A shorter or differently shaped value throws here, before
            // the loop starts.
            if (!string.IsNullOrEmpty(timeString)) {
                // For "18:30", characters 0-1 give 18 hours and characters 3-4 give 30 minutes.
                // The separator character is never checked.
                timeHours = int.Parse(timeString.Substring(0, 2));
                timeMinutes = int.Parse(timeString.Substring(3, 2));
            } else {
                timeHours = 9;
                timeMinutes = 0;
            }

            var logger = new CsvLogger.Logger(Convert.ToBoolean(_appSettings["Debug"]), Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), _version, "sendNotificationErrors");
            int parseCount = 0;
            int parseDateType = 0;

            // Both default to 0 when missing or invalid and are passed unchanged to the agent's
            // error-count check.
            int.TryParse(_appSettings["EmailWarningCount"], out parseCount);
            int.TryParse(_appSettings["EmailWarningCountType"], out parseDateType);

            errorNotifLog.Information("Старт отправок ошибок из лога");

            while (true) {
                if (lastStartTime == DateTime.MinValue || (!(shutdownEvent as ManualResetEvent).WaitOne(100, true))) {
                    lastStartTime = DateTime.Now;
                    try {
                        // The index stays 0, so every pass uses the first configured connection.
                        var connection = _connectionStrings[currentNumberOfConnectionString];

                        var connectionString = connection.ConnectionString;

                        try {
                            var dateTimeNow = DateTime.Now;

                            // The test is strict at the lower end and inclusive at the upper end.
                            // With 09:00 configured, a pass at 08:45 has range 08:30..09:00 and
                            // matches, while a pass at exactly 09:15 has range 09:00..09:30 and
                            // does not.
                            DateTime fromInterval = dateTimeNow.AddMinutes(-15);
                            DateTime toInterval = dateTimeNow.AddMinutes(15);

                            var todaySendTime = DateTime.Now;
                            // The send time is rebuilt from today's date on every pass. A time
                            // such as 00:05 therefore matches only from 00:00 to 00:19:59, because
                            // passes before midnight compare against the current day's 00:05.
                            todaySendTime = todaySendTime.Date;
                            todaySendTime = todaySendTime.AddHours(timeHours);

                            DateTime initTimeToday = todaySendTime.AddMinutes(timeMinutes);

                            // The sending time counts as reached while it is within the last 15
                            // minutes or the next 15 minutes of now. With the default 09:00 this
                            // is 08:45..09:15.
                            if (fromInterval < initTimeToday && initTimeToday <= toInterval) {
                                // Together with the 20-hour hold set below, this lets the warning
                                // check run at most once per day, even though the 30-minute window
                                // is hit on many loop passes.
                                if (lastSendNotifErrorsTime < DateTime.Now) {
                                    using (AlraNixAgent alraNixAgent = new AlraNixAgent(connectionString, logger)) {
                                        // The warning is mailed only when the agent reports true.
                                        // Either way the 20-hour hold is set afterwards, so a
                                        // false result also waits until the next day.
                                        if (alraNixAgent.SendNotificationErrors(parseCount, parseDateType)) {
                                            try {
                                                var email = _appSettings["EmailWarning"];

                                                if (string.IsNullOrEmpty(email)) {
                                                    errorNotifLog.Error("Не настроена почта для рассылки");
                                                    // break leaves the whole while loop, so this thread
                                                    // ends when no EmailWarning address is set; the
                                                    // finally below still runs once before the thread
                                                    // exits.
                                                    break;
                                                }

                                                // The address comes straight from EmailWarning.
                                                // MailAddressCollection.Add accepts several
                                                // addresses separated by commas.
                                                var mail = new System.Net.Mail.MailMessage();
                                                mail.To.Add(email);
                                                // Subject placeholders: {0} is the machine name, {1}
                                                // is " with connection <name>" or empty, and {2} is
                                                // the version.
                                                mail.Subject = mail.Subject = String.Format("Warning from AlraNix Agent v.{2} thread on server {0}{1}", Environment.MachineName, connection != null ? $" with connection {connection.Name}" : "", _version);
                                                mail.Body = "В логе событий обнаружено большое количество сообщений об ошибках. Это может говорить о проблемах в системе. Проверьте системный лог, при необходимости обратитесь в поддержку.";
                                                // An SmtpClient built with no arguments takes its
                                                // host and credentials from the application's
                                                // system.net mailSettings configuration.
                                                var smtpClient = new System.Net.Mail.SmtpClient();
                                                smtpClient.Send(mail);
                                                errorNotifLog.Information($"Ошибки из лога были отправлены: {_appSettings["EmailWarning"]}");
                                            } catch (Exception ex) {
                                                // A send failure is only written to the file log. It
                                                // still counts as today's attempt, because the hold
                                                // below is set after this catch.
                                                errorNotifLog.Error($"Ошибока при отправки  писем на почту {_appSettings["EmailWarning"]}, {ex.Message} stackTrace:{ex.StackTrace}");
                                            }
                                        } else {
                                            errorNotifLog.Information($"Ошибок было недостаточно, что бы отправить их на почту {_appSettings["EmailWarning"]} ");
                                        }

                                        lastSendNotifErrorsTime = DateTime.Now;
                                        // The hold is 20 hours rather than 24 so a slightly
                                        // earlier pass on the next day still lands inside the
                                        // window.
                                        lastSendNotifErrorsTime = lastSendNotifErrorsTime.AddHours(20);
                                    }
                                }
                            }
                        } catch (AggregateException aggr) {
                            // Only an AggregateException is handled here. Other exceptions reach
                            // the outer catch, which logs them to the file with its fixed
                            // thread-creation message.
                            foreach (var ex in aggr.Flatten().InnerExceptions) {
                                errorNotifLog.Error("Database: " + connectionString + " send notification error: " + ex.Message);
                            }
                            Thread.Sleep(new TimeSpan(0, 1, 0));
                        }
                    } catch (Exception ex) {
                        errorNotifLog.Error("Cannot create Thread: " + ex.Message);
                    } finally {
                        // Sets the polling rate for the window check. With GlobalDelay 60000 the
                        // window is checked about once a minute, roughly 30 times inside the
                        // 30-minute range, and the hold lets only the first check act.
                        Thread.Sleep(new TimeSpan(0, 0, 0, 0, Convert.ToInt32(_appSettings["GlobalDelay"])));
                    }
                } else {
                    break;
                }
            }
        }

        /// <summary>
        /// Mail, SMS and reminder loop. With SleepTime above 0, databases that have nothing to send
        /// are put to sleep for a randomised time.
        /// </summary>
        private void SendNotifications(object shutdownEvent) {
            // Also keeps, per database, the last send time, the next reminder time and an optional
            // active or asleep state. These decide whether a database is contacted at all on a
            // pass.
            DateTime lastStartTime = new DateTime();

            if (!(shutdownEvent is ManualResetEvent)) {
                return;
            }

            Logger sendNotificationsLogger = new LoggerConfiguration()
          .WriteTo.File($@"{AppDomain.CurrentDomain.BaseDirectory}\Logs\SendNotifications_Daily\AlraNixAgent_{_version}_log-.txt", rollingInterval: RollingInterval.Day, retainedFileCountLimit: 5, fileSizeLimitBytes: 1024 * 1024 * 1024).CreateLogger();

            string currentConnectionString = string.Empty;
            int currentNumberOfConnectionString = 0;


            // One state entry per connection string, in the same order. IsActive starts unset
            // (null), and that unset state is treated as active by the gate below.
            System.Collections.ObjectModel.Collection<UpdateDateNotification> updateDateNotifications = new System.Collections.ObjectModel.Collection<UpdateDateNotification>();

            var logger = new CsvLogger.Logger(Convert.ToBoolean(_appSettings["Debug"]), Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), _version, "sendNotificationsThread");

            var cycleDurationStartTime = DateTime.Now;

            var maxCycleDuration = int.Parse(_appSettings["MaxCycleDuration"]);

            int sleepTimeSeconds = 0;
            bool LogCyclePhases = false;

            // SleepTime is in seconds. A missing or invalid value gives 0, which turns the sleep
            // logic off entirely, so every database is contacted on each visit.
            int.TryParse(_appSettings["SleepTime"], out sleepTimeSeconds);
            // SleepTime_Logging controls the per-pass summary lines that are collected in logData.
            bool.TryParse(_appSettings["SleepTime_Logging"], out LogCyclePhases);

            for (int i = 0; i < _connectionStrings.Count; i++) {
                updateDateNotifications.Add(new UpdateDateNotification {
                    LastNotificationSendTime = new DateTime(),
                    LastReminderSendTime = new DateTime(),
                }); ;
            }

            // Number of 30-minute slots already past since midnight at thread start. At 10:47 it
            // is 647 / 30 = 21.57.
            var TimeFromLastExecFrame = DateTime.Now.TimeOfDay.TotalMinutes / 30;

            // Convert.ToInt32 rounds to nearest rather than truncating, so 21.57 becomes 22 and
            // approachingTime is 22*30+30 = 690 minutes (11:30). Values with a fraction below .5
            // round down, so 10:05 gives 20*30+30 = 630 (10:30).
            int approachingTime = (Convert.ToInt32(TimeFromLastExecFrame) * 30) + 30;

            // Interval between reminder runs for a database, measured from the end of the previous
            // reminder.
            var remindTimeSpan = new TimeSpan(0, 0, 30, 0, 0);

            sendNotificationsLogger.Information($"Start cycle of NotificationSend thread. SleepTime = {sleepTimeSeconds}");

            while (true) {
                if (lastStartTime == DateTime.MinValue || (!(shutdownEvent as ManualResetEvent).WaitOne(100, true))) {
                    lastStartTime = DateTime.Now;
                    // The label is built before the try block from the current index. It starts
                    // every summary and error line for this pass.
                    var logData = _connectionStrings[currentNumberOfConnectionString].ConnectionString.Split(';').FirstOrDefault(x => x.Contains("Initial Catalog")) ?? "Initial Catalog UNDEFINED";
                    logData += ". ";
                    try {
                        // The gate to send: always when SleepTime is 0; otherwise when the
                        // database has no state yet (IsActive null), is active, or is asleep and
                        // past DateForWakeUp.
                        if (sleepTimeSeconds == 0 || (updateDateNotifications[currentNumberOfConnectionString].IsActive == null || updateDateNotifications[currentNumberOfConnectionString].IsActive == true || (updateDateNotifications[currentNumberOfConnectionString].IsActive == false && DateTime.Now > updateDateNotifications[currentNumberOfConnectionString].DateForWakeUp))) {
                            currentConnectionString = _connectionStrings[currentNumberOfConnectionString].ConnectionString;
                            logData += "Send messages... ";
                            using (AlraNixAgent alraNixAgent = new AlraNixAgent(currentConnectionString, logger)) {
                                try {
                                    // A value of 0 or a missing key skips both mail and SMS, but
                                    // the summary line is still written when LogCyclePhases is on.
                                    if (Convert.ToInt32(_appSettings["SendNotifications_Time"]) > 0) {
                                        var timeFromLastSend = DateTime.Now - updateDateNotifications[currentNumberOfConnectionString].LastNotificationSendTime;
                                        // The first reminder time for each database is today plus
                                        // approachingTime minutes, which can be past midnight when
                                        // the thread starts late in the evening.
                                        if (updateDateNotifications[currentNumberOfConnectionString].LastReminderSendTime == default(DateTime)) {
                                            // The first reminder time is set once per database, on
                                            // its first visit, and later only moved forward after
                                            // a reminder runs.
                                            updateDateNotifications[currentNumberOfConnectionString].LastReminderSendTime = DateTime.Now.Date.Add(TimeSpan.FromMinutes(approachingTime));
                                        }
                                        bool fireReminderIsRight = false;
                                        // fireReminderIsRight is worked out on every visit but
                                        // only acted on when the send interval below has also
                                        // passed.
                                        if (updateDateNotifications[currentNumberOfConnectionString].LastReminderSendTime <= DateTime.Now) {
                                            fireReminderIsRight = true;
                                        }
                                        // With SendNotifications_Time 20, mail and SMS are tried
                                        // for a database at most once every 20 seconds, counted
                                        // from the end of the previous try.
                                        if (timeFromLastSend.TotalSeconds >= Convert.ToInt32(_appSettings["SendNotifications_Time"])) {
                                            int time;
                                            int.TryParse(_appSettings["OldNotification_Time"], out time);

                                            var mailResult = false;
                                            try {
                                                int count;
                                                int.TryParse(_appSettings["CountOfFailedMailConnections"], out count);
                                                // OldNotification_Time defaults to 3. A
                                                // CountOfFailedMailConnections value that is not
                                                // positive is passed as null.
                                                mailResult = alraNixAgent.SendNotificationAndRemind(time <= 0 ? 3 : time, count <= 0 ? null : (int?)count, fireReminderIsRight);

                                                // The reminder time moves forward only when a
                                                // reminder was due and the send call returned
                                                // without throwing.
                                                if (fireReminderIsRight) {
                                                    var nextTimeRemind = DateTime.Now.Add(remindTimeSpan);
                                                    // Seconds are dropped so the next reminder time
                                                    // keeps a whole-minute alignment; milliseconds are
                                                    // kept.
                                                    nextTimeRemind = nextTimeRemind.AddSeconds(-nextTimeRemind.Second);//Убираем секунды, что бы запуск осуществлялся раз в 30 минут, а не раз в 30 минут и n секунд

                                                    // Worked example: a reminder run at 10:30:47.250
                                                    // gives 11:00:47.250, and dropping the seconds
                                                    // stores 11:00:00.250.
                                                    updateDateNotifications[currentNumberOfConnectionString].LastReminderSendTime = nextTimeRemind;
                                                }
                                            } catch (CountOfFailedConnectionsException countException) {
                                                // A failed-connection count becomes a warning mail,
                                                // and processing continues to the SMS step with
                                                // mailResult still false.
                                                SendWarningEmail(countException.Message, _connectionStrings[currentNumberOfConnectionString], "SendNotifications");
                                            } catch (Exception ex) {
                                                // Any other exception goes to the inner catch, which
                                                // skips SMS and keeps the old send time for this
                                                // database.
                                                throw ex;
                                            }

                                            // SMS uses the same OldNotification_Time value, with
                                            // the same default of 3.
                                            var smsResult = alraNixAgent.SendSmsNotification(time <= 0 ? 3 : time);
                                            // The send time is recorded only after both mail and
                                            // SMS finish; an exception here keeps the old time, so
                                            // the next pass retries.
                                            updateDateNotifications[currentNumberOfConnectionString].LastNotificationSendTime = DateTime.Now;

                                            // The active or asleep state is updated only when
                                            // sleeping is enabled and a send attempt has just
                                            // finished.
                                            if (sleepTimeSeconds != 0) {
                                                if (mailResult || smsResult) {
                                                    updateDateNotifications[currentNumberOfConnectionString].IsActive = true;
                                                    updateDateNotifications[currentNumberOfConnectionString].DateForWakeUp = null;
                                                    // A database that sent something stays active;
                                                    // DateForNextCheck is set one day ahead.
                                                    var nextCheckDate = DateTime.Now.AddDays(1);
                                                    updateDateNotifications[currentNumberOfConnectionString].DateForNextCheck = nextCheckDate;
                                                    logData += $"Were sent. DateForNextCheck= {nextCheckDate.ToString("dd.MM.yyyy hh:mm:ss")}. ";
                                                } else {
                                                    // A database where neither call returned true is put
                                                    // to sleep for a random number of seconds.
                                                    Random rand = new Random();
                                                    // Sleep length in seconds. First idle result
                                                    // (IsActive null): SleepTime + Next(SleepTime,
                                                    // 2*SleepTime), so with SleepTime 60 it is 120..179.
                                                    // Later idle results: SleepTime + Next(SleepTime),
                                                    // so 60..119. The random spread keeps databases from
                                                    // waking at the same moment.
                                                    var SleepTime = updateDateNotifications[currentNumberOfConnectionString].IsActive == null ? (sleepTimeSeconds + rand.Next(sleepTimeSeconds, sleepTimeSeconds * 2)) : (sleepTimeSeconds + rand.Next(sleepTimeSeconds));

                                                    // From now until DateForWakeUp, the gate above skips
                                                    // this database and no agent is created for it.
                                                    updateDateNotifications[currentNumberOfConnectionString].IsActive = false;
                                                    var nextCheckDate = DateTime.Now.AddSeconds(SleepTime);
                                                    updateDateNotifications[currentNumberOfConnectionString].DateForWakeUp = nextCheckDate;
                                                    updateDateNotifications[currentNumberOfConnectionString].DateForNextCheck = null;

                                                    logData += $"Weren't sent. DateForWakeUp= {nextCheckDate.ToString("dd.MM.yyyy hh:mm:ss")}. Seconds for shift = {SleepTime}. ";
                                                }
                                            }
                                        }
                                    }
                                    // The summary line is written only on passes that got past the
                                    // gate, so it reports what this pass did for the database.
                                    if (LogCyclePhases) {
                                        sendNotificationsLogger.Information(logData);
                                    }
                                } catch (Exception ex) {
                                    // A send error is logged to both the event log and the Serilog
                                    // file. The database's state is left unchanged, so the next
                                    // visit tries again.
                                    if (!EventLog.SourceExists(_systemEventLog.Source)) {
                                        EventLog.CreateEventSource(_systemEventLog.Source, _systemEventLog.Log);
                                    }

                                    EventLog eventLog = new EventLog {
                                        Source = _systemEventLog.Source
                                    };

                                    string errorMsg = $"ConnectionString: {currentConnectionString} \n\nException: {ex.Message} \n\nStack: {ex.StackTrace}";

                                    eventLog.WriteEntry(errorMsg, EventLogEntryType.Error);
                                    sendNotificationsLogger.Error(logData + $"Exception in sending: {ex.Message}. STACK TRACE: {ex.StackTrace}");
                                }
                            }
                        } else {
                            // A database that is asleep is skipped without creating an agent. The
                            // index still advances in finally, and MinorDelay still applies.
                            logData += "Miss sending messages. ";

                            if (LogCyclePhases) {
                                sendNotificationsLogger.Information(logData);
                            }
                        }
                    } catch (Exception ex) {
                        // The outer catch mails with the "send notifications" label and pauses one
                        // minute, as the other round-robin loops do.
                        _systemEventLog.WriteEntry("Database: " + currentConnectionString + " send notification error: " + ex.Message, EventLogEntryType.Error);
                        SendErrorEmail(ex.Message, _connectionStrings[currentNumberOfConnectionString], "send notifications");
                        sendNotificationsLogger.Error(logData + $" Common Exception in sending: {ex.Message}. STACK TRACE: {ex.StackTrace}");
                        Thread.Sleep(new TimeSpan(0, 1, 0));
                    } finally {
                        ++currentNumberOfConnectionString;

                        if (currentNumberOfConnectionString == _connectionStrings.Count) {//Если прошли по всем базам, пишем лог на диск и обнуляем счетчик
                            if (maxCycleDuration > 0) {
                                if ((DateTime.Now - cycleDurationStartTime).TotalMinutes > maxCycleDuration) {
                                    SendErrorEmail($"Cycle execution time more than {maxCycleDuration} minutes", null, "general");
                                }
                            }

                            currentNumberOfConnectionString = 0;

                            try {
                                logger.WriteToFile();
                            } catch (Exception ex) {
                                _systemEventLog.WriteEntry("Logger error: " + ex.Message, EventLogEntryType.Warning);
                            }

                            Thread.Sleep(new TimeSpan(0, 0, 0, 0, Convert.ToInt32(_appSettings["GlobalDelay"])));
                            cycleDurationStartTime = DateTime.Now;
                        } else {
                            Thread.Sleep(new TimeSpan(0, 0, 0, 0, Convert.ToInt32(_appSettings["MinorDelay"])));
                        }
                    }
                } else {
                    break;
                }
            }
        }

        /// <summary>
        /// Generates repeated tasks and subscription notifications for one database per pass, using
        /// the round-robin and round-timer scheme of RunJobs.
        /// </summary>
        private void RepeatTasksSubscriptions(object shutdownEvent) {
            DateTime lastStartTime = new DateTime();

            if (!(shutdownEvent is ManualResetEvent)) {
                return;
            }

            string currentConnectionString = string.Empty;
            int currentNumberOfConnectionString = 0;
            System.Collections.ObjectModel.Collection<UpdateDates> updateDates = new System.Collections.ObjectModel.Collection<UpdateDates>();

            Dictionary<string, Dictionary<string, DateTime>> syncDatesDict = new Dictionary<string, Dictionary<string, DateTime>>();

            // A single CSV logger is shared by every agent object built in this loop and is
            // flushed once per round.
            var logger = new CsvLogger.Logger(Convert.ToBoolean(_appSettings["Debug"]), Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), _version, "repeatAndFilterThread");

            var cycleDurationStartTime = DateTime.Now;

            var maxCycleDuration = int.Parse(_appSettings["MaxCycleDuration"]);

            // Only the subscription time is set here. The repeated-task time starts from the
            // default that UpdateDates itself gives it.
            for (int i = 0; i < _connectionStrings.Count; i++) {
                updateDates.Add(new UpdateDates {
                    LastSendSubscribeNotificationTime = new DateTime()
                });
            }

            while (true) {
                if (lastStartTime == DateTime.MinValue || (!(shutdownEvent as ManualResetEvent).WaitOne(100, true))) {
                    lastStartTime = DateTime.Now;
                    try {
                        currentConnectionString = _connectionStrings[currentNumberOfConnectionString].ConnectionString;

                        // useAD is read again on every pass and decides which credentials are
                        // passed below. A missing key makes ToUpper throw, and that exception
                        // reaches the outer catch.
                        var auth = _appSettings["useAD"].ToUpper() == "TRUE";

                        using (AlraNixAgent alraNixAgent = new AlraNixAgent(currentConnectionString, logger)) {
                            try {
                                if (Convert.ToInt32(_appSettings["GenerateRepeatTasks_Time"]) > 0) {
                                    // The gate reads GenerateRepeatTasks_Time, but the interval
                                    // reads GeneretaRepeatTasks_Time. When the second key is
                                    // missing, it converts to 0 and the job runs on every pass.
                                    if ((DateTime.Now - updateDates[currentNumberOfConnectionString].LastGenerateRepeatedTaskTime).TotalMinutes >= Convert.ToInt32(_appSettings["GeneretaRepeatTasks_Time"])) {
                                        // The generation time is stored only after
                                        // GenerateRepeatedTasks returns, so a throw leaves the old
                                        // time and the next visit tries again.
                                        alraNixAgent.GenerateRepeatedTasks();
                                        updateDates[currentNumberOfConnectionString].LastGenerateRepeatedTaskTime = DateTime.Now;
                                    }
                                }

                                Thread.Sleep(new TimeSpan(0, 0, 0, 0, Convert.ToInt32(_appSettings["LocalDelay"])));

                                if (Convert.ToInt32(_appSettings["SendSubscribeNotification_Time"]) > 0) {
                                    // With SendSubscribeNotification_Time 10, subscription
                                    // notifications are built for each database at most once every
                                    // 10 minutes.
                                    if ((DateTime.Now - updateDates[currentNumberOfConnectionString].LastSendSubscribeNotificationTime).TotalMinutes >= Convert.ToInt32(_appSettings["SendSubscribeNotification_Time"])) {
                                        // With useAD true, the configured username, domain and
                                        // password are passed on; otherwise empty strings are
                                        // used.
                                        if (auth) {
                                            // FilterNotificationSendTime is passed as the raw
                                            // setting string, and the last argument is false in
                                            // both branches.
                                            alraNixAgent.GenerateSubscribeNotifications(_appSettings["FilterNotificationSendTime"], true, _appSettings["username"], _appSettings["domain"], _appSettings["password"], false);
                                        } else {
                                            alraNixAgent.GenerateSubscribeNotifications(_appSettings["FilterNotificationSendTime"], false, "", "", "", false);
                                        }

                                        updateDates[currentNumberOfConnectionString].LastSendSubscribeNotificationTime = DateTime.Now;
                                    }
                                }

                                Thread.Sleep(new TimeSpan(0, 0, 0, 0, Convert.ToInt32(_appSettings["LocalDelay"])));
                            } catch (Exception ex) {
                                // Errors from either job go only to the event log. The loop then
                                // carries on with the next database after MinorDelay.
                                if (!EventLog.SourceExists(_systemEventLog.Source)) {
                                    EventLog.CreateEventSource(_systemEventLog.Source, _systemEventLog.Log);
                                }

                                EventLog eventLog = new EventLog {
                                    Source = _systemEventLog.Source
                                };

                                string errorMsg = $"ConnectionString: {currentConnectionString} \n\nException: {ex.Message} \n\nStack: {ex.StackTrace}";

                                eventLog.WriteEntry(errorMsg, EventLogEntryType.Error);
                            }
                        }
                    } catch (Exception ex) {
                        // Failures outside the job block, such as building the agent or reading
                        // useAD, are logged with the full exception, mailed and followed by a
                        // one-minute pause.
                        _systemEventLog.WriteEntry("Database access error: " + currentConnectionString + " Error: " + ex, EventLogEntryType.Error);
                        SendErrorEmail(ex.Message, _connectionStrings[currentNumberOfConnectionString], "general");

                        Thread.Sleep(new TimeSpan(0, 1, 0));
                    } finally {
                        ++currentNumberOfConnectionString;

                        if (currentNumberOfConnectionString == _connectionStrings.Count) {//Если прошли по всем базам, пишем лог на диск и обнуляем счетчик
                            if (maxCycleDuration > 0) {
                                if ((DateTime.Now - cycleDurationStartTime).TotalMinutes > maxCycleDuration) {
                                    SendErrorEmail($"Cycle execution time more than {maxCycleDuration} minutes", null, "general");
                                }
                            }

                            currentNumberOfConnectionString = 0;

                            try {
                                logger.WriteToFile();
                            } catch (Exception ex) {
                                _systemEventLog.WriteEntry("Logger error: " + ex.Message, EventLogEntryType.Warning);
                            }

                            Thread.Sleep(new TimeSpan(0, 0, 0, 0, Convert.ToInt32(_appSettings["GlobalDelay"])));
                            cycleDurationStartTime = DateTime.Now;
                        } else {
                            Thread.Sleep(new TimeSpan(0, 0, 0, 0, Convert.ToInt32(_appSettings["MinorDelay"])));
                        }
                    }
                } else {
                    break;
                }
            }
        }

        /// <summary>
        /// Sends best-effort error mail. It returns without sending inside the quiet window, for a
        /// database whose SystemFields has an initinprogress key, or when ErrorEmails is empty. The
        /// whole body sits in a catch-all, so callers in catch blocks never get a second exception
        /// from it.
        /// </summary>
        private void SendErrorEmail(string body, ConnectionStringSettings connectionStringSettings, string threadName) {
            try {
                // At 04:55:00 and at 05:20:59 the mail is suppressed; at 04:54:59 or 05:21:00 it
                // is sent.
                var time = DateTime.Now;
                // Error mails are suppressed from 04:55 to 05:20 each day.
                if ((time.Hour == 04 && time.Minute >= 55) || (time.Hour == 05 && time.Minute <= 20))
                    return;
                if (connectionStringSettings != null) {
                    try {
                        // A new data context is opened for each mail just for this check. When
                        // connectionStringSettings is null, as with the cycle-duration mails, no
                        // check is made.
                        using (var context = new AlraNixDataContext(connectionStringSettings.ConnectionString)) {
                            // A database that reports an "initinprogress" system field sends no
                            // error mails. Errors while checking this are swallowed, and the mail
                            // is then sent.
                            if (context.SystemFields.Any(x => x.Key == "initinprogress")) {
                                return;
                            }
                        }
                    } catch (Exception) {
                    }
                }

                // A missing or empty ErrorEmails setting turns off error mail completely.
                var email = _appSettings["ErrorEmails"];
                if (string.IsNullOrEmpty(email)) {
                    return;
                }

                var mail = new System.Net.Mail.MailMessage();
                // MailAddressCollection.Add accepts a comma-separated list, so ErrorEmails can
                // name several recipients.
                mail.To.Add(email);
                // Subject placeholders: {0} is the machine name, {1} is " with database <name>" or
                // empty, {2} is the version, and {3} is the thread label passed by the caller.
                mail.Subject = String.Format("Critical AlraNix Agent v.{2} error with {3} thread on server {0}{1}", Environment.MachineName, connectionStringSettings != null ? $" with database {connectionStringSettings.Name}" : "", _version, threadName);
                mail.Body = body;
                // Host and credentials come from the application's system.net mailSettings
                // configuration, as with every SmtpClient built in this class.
                var smtpClient = new System.Net.Mail.SmtpClient();
                smtpClient.Send(mail);
            } catch (Exception) {
            }
        }

        /// <summary>
        /// Unlike SendErrorEmail, this method has no quiet window and no per-database check, and a
        /// send failure is written to the event log as a warning instead of being swallowed.
        /// </summary>
        private void SendWarningEmail(string body, ConnectionStringSettings connectionStringSettings, string threadName) {
            try {
                // EmailWarning is shared with SendNotificationErrors. A missing or empty value
                // makes this method return without sending.
                var email = _appSettings["EmailWarning"];
                if (string.IsNullOrEmpty(email)) {
                    return;
                }

                var mail = new System.Net.Mail.MailMessage();
                mail.To.Add(email);
                mail.Subject = String.Format("Warning from AlraNix Agent v.{2} with {3} thread on server {0}{1}", Environment.MachineName, connectionStringSettings != null ? $" with connection {connectionStringSettings.Name}" : "", _version, threadName);
                mail.Body = body;
                var smtpClient = new System.Net.Mail.SmtpClient();
                smtpClient.Send(mail);
            } catch (Exception ex) {
                // Same check-and-create source step as the loop handlers, so the warning entry
                // lands in the service's own log.
                if (!EventLog.SourceExists(_systemEventLog.Source)) {
                    EventLog.CreateEventSource(_systemEventLog.Source, _systemEventLog.Log);
                }

                EventLog eventLog = new EventLog {
                    Source = _systemEventLog.Source
                };

                // connectionStringSettings is dereferenced here without a null check, so a send
                // failure called with null throws from this handler.
                string errorMsg = $"Failed to send warning email on connection {connectionStringSettings.ConnectionString}. \n\nException: {ex.Message} {(ex.InnerException != null ? $"\n\nInnerException: {ex.InnerException.Message}" : "")} \n\nStack: {ex.StackTrace}";

                eventLog.WriteEntry(errorMsg, EventLogEntryType.Warning);
            }
        }

    }
}

/*
 * Runs scheduled clean-up of old rows in several tables, visiting the configured databases one at
 * a time in round-robin order. RunServiceMaintenance parses an optional daily time window once and
 * then loops. Inside the window it opens an AlraNixAgent for the current database and starts each
 * table clean-up whose interval in days has elapsed, using a per-database UpdateDates entry that
 * shares its index with _connectionStrings. The index always advances; after the last database the
 * loop checks the cycle duration, emails if it was exceeded, and sleeps ServiceMaintenanceDelay
 * minutes. Outside the window it only sleeps.
 */
using AlraNix.Agent.Services;
using AlraNix.Domain;
using System.Collections.ObjectModel;

namespace AlraNix.Agent.Service.Workers
{
    public class WorkerServiceMaintenance : AlraNixAgentServiceWorkerRunJobs<WorkerServiceMaintenance>
    {
        public WorkerServiceMaintenance(ILogger<WorkerServiceMaintenance> logger, IEventLogger eventLogger) : base(logger, eventLogger)
        {
        }

        /// <summary>
        /// A throw from RunServiceMaintenance restarts it a second later, which discards the
        /// clean-up timestamps and starts again from the first database.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                _logger.LogInformation("ServiceMaintenance running at: {time}", DateTimeOffset.Now);

                try
                {
                    await RunServiceMaintenance(stoppingToken);
                }
                catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
                {
                    _logger.LogError(ex, "ServiceMaintenance error");
                }

                await Task.Delay(1000, stoppingToken);
            }
        }

        private async Task RunServiceMaintenance(CancellationToken stoppingToken)
        {
            // default(DateTime) equals DateTime.MinValue, so the first iteration skips the 100 ms
            // delay.
            DateTime lastAttemptSync = new();

            string ConnectionString = string.Empty;
            int connectionStringIndex = 0;
            // Holds one entry per database, matched by position; all start at default(DateTime),
            // so every enabled clean-up runs on the first visit to each database.
            Collection<UpdateDates> lastDates = new();

            var cycleStart = DateTime.Now;
            // int.Parse throws on a missing or non-numeric MaxCycleDuration, ending this call
            // before any database is visited.
            var maxCycleDuration = int.Parse(_appSettings["MaxCycleDuration"]);

            for (int i = 0; i < _connectionStrings.Count; i++)
                lastDates.Add(new UpdateDates()
                {
                    LastClearNotificationTime = default,
                    LastClearLogTime = default,
                    LastClearImportMailsTime = default,
                    LastClearTaskFileTime = default,
                    LastClearTaskRemindTime = default
                });

            string maintenancePeriodStr = _appSettings["ServiceMaintenancePeriod"] ?? "";
            TimeSpan start = new(), end = new();
            TimeSpan startOfDay = new(0, 0, 0), endOfDay = new(24, 0, 0);
            bool isTwoDays = false;
            bool useMaintenancePeriod = false;
            if (!string.IsNullOrEmpty(maintenancePeriodStr))
            {
                // The window is used only when splitting on '-' yields exactly two non-empty parts
                // that both parse as TimeSpan; otherwise maintenance runs at any hour.
                if (maintenancePeriodStr.Split('-').Where(x => !string.IsNullOrEmpty(x.Trim())).Count() == 2)
                {
                    var maintenancePeriods = maintenancePeriodStr.Split('-').Select(x => x.Trim()).ToArray();
                    if (
                            TimeSpan.TryParse(maintenancePeriods[0], out start) &&
                            TimeSpan.TryParse(maintenancePeriods[1], out end)
                        )
                    {
                        useMaintenancePeriod = true;
                        // Example: "22:00-06:00" gives an end before the start, so the window
                        // wraps midnight and covers 22:00 to 24:00 plus 00:00 to 06:00, whereas
                        // "01:00-05:00" covers 01:00 to 05:00 of the same day.
                        isTwoDays = end < start;
                    }
                }
            }

            // Defaults to 30 when the setting is absent; a present but non-numeric value makes
            // int.TryParse set it to 0.
            int connectionTimeout = 30;
            if (_appSettings["ServiceMaintenanceTimeout"] != null)
            {
                _ = int.TryParse(_appSettings["ServiceMaintenanceTimeout"], out connectionTimeout);
            }

            while (true)
            {
                if (lastAttemptSync != DateTime.MinValue)
                {
                    await Task.Delay(100, stoppingToken);

                    if (stoppingToken.IsCancellationRequested)
                        break;
                }
                lastAttemptSync = DateTime.Now;
                // Only the time of day, to whole seconds, is compared with the window; both window
                // bounds are inclusive.
                var now = new TimeSpan(lastAttemptSync.Hour, lastAttemptSync.Minute, lastAttemptSync.Second);

                if (!useMaintenancePeriod || (!isTwoDays && start <= now && now <= end) || (isTwoDays && ((start <= now && now < endOfDay) || (startOfDay <= now && now <= end))))
                {
                    try
                    {
                        // _connectionStrings is read by this index here, and lastDates by the same
                        // index below.
                        ConnectionString = _connectionStrings[connectionStringIndex];

                        using (var alraNixAgent = new AlraNixAgent(ConnectionString, _logger))
                        {
                            try
                            {
                                await alraNixAgent.InitAsync();

                                if (Convert.ToInt32(_appSettings["ClearNotificationTime"]) > 0) // если 0 то выключен
                                {
                                    // The Time settings are intervals in days between clean-ups;
                                    // for example, with ClearNotificationTime 7 a visit six days
                                    // after the last clean-up skips, and the first visit from day
                                    // seven runs it again.
                                    if ((DateTime.Now - lastDates[connectionStringIndex].LastClearNotificationTime).TotalDays >= Convert.ToInt32(_appSettings["ClearNotificationTime"]))
                                    {
                                        // Notification and PushNotification clean-ups share the
                                        // ClearNotificationsOlder value.
                                        var olderThenDayNotification = Convert.ToInt32(_appSettings["ClearNotificationsOlder"]);
                                        alraNixAgent.StartClearTableProcedure(ClearTable.Notification, olderThenDayNotification, ConnectionString: ConnectionString, ConnectionTimeout: connectionTimeout);
                                        alraNixAgent.StartClearTableProcedure(ClearTable.PushNotification, olderThenDayNotification, ConnectionString: ConnectionString, ConnectionTimeout: connectionTimeout);

                                        // Recorded per database, so each database keeps its own
                                        // schedule.
                                        lastDates[connectionStringIndex].LastClearNotificationTime = DateTime.Now;
                                    }
                                }

                                // LocalDelay is in milliseconds and spaces out the clean-up steps;
                                // Convert.ToInt32 on a missing setting yields 0, which means no
                                // pause.
                                await Task.Delay(new TimeSpan(0, 0, 0, 0, Convert.ToInt32(_appSettings["LocalDelay"])), stoppingToken);

                                if (Convert.ToInt32(_appSettings["ClearLogTime"]) > 0)
                                {
                                    if ((DateTime.Now - lastDates[connectionStringIndex].LastClearLogTime).TotalDays >= Convert.ToInt32(_appSettings["ClearLogTime"]))
                                    {
                                        alraNixAgent.StartClearTableProcedure(ClearTable.EventLog, Convert.ToInt32(_appSettings["ClearLogOlder"]), ConnectionString: ConnectionString, ConnectionTimeout: connectionTimeout);

                                        lastDates[connectionStringIndex].LastClearLogTime = DateTime.Now;
                                    }
                                }

                                await Task.Delay(new TimeSpan(0, 0, 0, 0, Convert.ToInt32(_appSettings["LocalDelay"])), stoppingToken);

                                if (Convert.ToInt32(_appSettings["ClearImportMailsTime"]) > 0)
                                {
                                    if ((DateTime.Now - lastDates[connectionStringIndex].LastClearImportMailsTime).TotalDays >= Convert.ToInt32(_appSettings["ClearImportMailsTime"]))
                                    {
                                        alraNixAgent.StartClearTableProcedure(ClearTable.ImportMail, Convert.ToInt32(_appSettings["ClearImportMailsOlder"]), ConnectionString: ConnectionString, ConnectionTimeout: connectionTimeout);

                                        lastDates[connectionStringIndex].LastClearImportMailsTime = DateTime.Now;
                                    }
                                }

                                await Task.Delay(new TimeSpan(0, 0, 0, 0, Convert.ToInt32(_appSettings["LocalDelay"])), stoppingToken);

                                if (Convert.ToInt32(_appSettings["ClearTaskFileTime"]) > 0)
                                {
                                    if ((DateTime.Now - lastDates[connectionStringIndex].LastClearTaskFileTime).TotalDays >= Convert.ToInt32(_appSettings["ClearTaskFileTime"]))
                                    {
                                        alraNixAgent.StartClearTableProcedure(ClearTable.TaskFile, Convert.ToInt32(_appSettings["ClearTaskFileOlder"]), ConnectionString: ConnectionString, ConnectionTimeout: connectionTimeout);

                                        lastDates[connectionStringIndex].LastClearTaskFileTime = DateTime.Now;
                                    }
                                }

                                if (Convert.ToInt32(_appSettings["ClearTaskRemindTime"]) > 0)
                                {
                                    if ((DateTime.Now - lastDates[connectionStringIndex].LastClearTaskRemindTime).TotalDays >= Convert.ToInt32(_appSettings["ClearTaskRemindTime"]))
                                    {
                                        alraNixAgent.StartClearTableProcedure(ClearTable.TaskRemind, Convert.ToInt32(_appSettings["ClearTaskRemindOlder"]), ConnectionString: ConnectionString, ConnectionTimeout: connectionTimeout);

                                        lastDates[connectionStringIndex].LastClearTaskRemindTime = DateTime.Now;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // An error in one step skips the remaining steps for this database
                                // only; it is logged without an email, and the index still
                                // advances.
                                string msg = $"Database index: {connectionStringIndex} \n\nException: {ex.Message} \n\nStack: {ex.StackTrace}";
                                _logger.LogError(msg);
                            }
                            finally
                            {
                                alraNixAgent.Dispose();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Reached for failures outside the inner try, such as constructing the
                        // agent; after the email it pauses a minute before the finally moves on.
                        _logger.LogError($"Database index: {connectionStringIndex} service maintenance error: {ex.Message}");
                        SendErrorEmail(ex.Message, _connectionStrings[connectionStringIndex], "service maintenance");
                        await Task.Delay(new TimeSpan(0, 1, 0));
                    }
                    finally
                    {
                        // Advancing in finally means a failing database never blocks the rest of
                        // the list.
                        connectionStringIndex++;
                        if (connectionStringIndex == _connectionStrings.Count)
                        {
                            // A MaxCycleDuration of 0 or less disables the check; for example,
                            // with a setting of 60, a full cycle that took 75 minutes sends a
                            // warning email.
                            if (maxCycleDuration > 0)
                            {
                                if ((DateTime.Now - cycleStart).TotalMinutes > maxCycleDuration)
                                {
                                    SendErrorEmail($"Cycle execution time more than {maxCycleDuration} minutes", null, "serviceNaintenance");
                                }
                            }
                            connectionStringIndex = 0;
                            await Task.Delay(new TimeSpan(0, Convert.ToInt32(_appSettings["ServiceMaintenanceDelay"]), 0));
                            // The cycle clock restarts after the pause, so the
                            // ServiceMaintenanceDelay wait is not counted in the next cycle's
                            // duration.
                            cycleStart = DateTime.Now;
                        }
                        else
                        {
                            // MinorDelay milliseconds separate consecutive databases within a
                            // cycle.
                            await Task.Delay(new TimeSpan(0, 0, 0, 0, Convert.ToInt32(_appSettings["MinorDelay"])));
                        }
                    }
                }
                else
                {
                    // Outside the window the index is left as is, so the next visit resumes with
                    // the same database; resetting cycleStart keeps the waiting time out of the
                    // duration check.
                    await Task.Delay(new TimeSpan(0, Convert.ToInt32(_appSettings["ServiceMaintenanceDelay"]), 0));
                    cycleStart = DateTime.Now;
                }
            }
        }
    }
}

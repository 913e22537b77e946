/*
 * Runs a background loop that sends push notifications for each configured database. ExecuteAsync
 * keeps calling SendPushNotifications, which loops forever in passes over the connection strings,
 * handling up to ten databases at a time. Each database gets an AlraNixAgent that is initialised
 * and then asked to send, but only once SendPushNotifications_Time seconds have passed since its
 * last successful send, as tracked in a per-call dictionary of timestamps. Slow sends and failures
 * are written as EventLog rows to the database named by logRunJobsConnectionString when that
 * setting is present. Failures that escape the per-database handler also trigger an error email,
 * and each pass ends with a one-minute wait.
 */
using AlraNix.Agent.Services;
using AlraNix.Domain.Models;
using AlraNix.Helpers;
using System.Collections.Concurrent;

namespace AlraNix.Agent.Service.Workers
{
    public class WorkerPushNotifications : AlraNixAgentServiceWorkerRunJobs<WorkerPushNotifications>
    {
        public WorkerPushNotifications(ILogger<WorkerPushNotifications> logger, IEventLogger eventLogger) : base(logger, eventLogger)
        {
        }

        /// <summary>
        /// Restarts SendPushNotifications one second after it throws, so the send timestamps it
        /// keeps start over from their defaults; the filter lets exceptions raised during shutdown
        /// propagate instead of being logged.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    await SendPushNotifications(stoppingToken);

                }
                catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
                {
                    _logger.LogError(ex, "PushNotifications error");
                }

                await Task.Delay(1000, stoppingToken);
            }
        }

        private async Task SendPushNotifications(CancellationToken stoppingToken)
        {
            // Starts as default(DateTime), which equals DateTime.MinValue, so the first pass skips
            // the short delay below and every later pass waits 10 ms and checks for cancellation
            // first.
            DateTime lastAttemptSync = new();

            int cnt = 0;
            // Every database starts at default(DateTime), so the first interval check below sees a
            // gap of thousands of years and sends at once.
            Dictionary<string, DateTime> lastDates = _connectionStrings.ToDictionary(s => s, s => default(DateTime));
            var cycleStart = DateTime.Now;
            // int.Parse throws when MaxCycleDuration is missing or not a number, which ends this
            // call before any pass runs and lands in the catch in ExecuteAsync.
            var maxCycleDuration = int.Parse(_appSettings["MaxCycleDuration"]);

            while (true)
            {
                if (lastAttemptSync != DateTime.MinValue)
                {
                    await Task.Delay(10, stoppingToken);

                    if (stoppingToken.IsCancellationRequested)
                        break;
                }
                lastAttemptSync = DateTime.Now;
                DateTime start = DateTime.Now;
                // At most ten databases are processed concurrently, and cancelling stoppingToken
                // stops new iterations from starting.
                ParallelOptions opt = new()
                {
                    CancellationToken = stoppingToken,
                    MaxDegreeOfParallelism = 10
                };


                try
                {
                    cnt++;
                    await Parallel.ForEachAsync(_connectionStrings, opt, async (connectionString, stopingT) =>
                    {
                        try
                        {
                            // Creating the agent sits inside the outer try but outside the inner
                            // one, so a constructor failure goes to the outer catch with its error
                            // email.
                            using var alraNixAgent = new AlraNixAgent(connectionString, _logger);
                            try
                            {
                                await alraNixAgent.InitAsync();

                                // A value of 0 or less disables sending for every database, and a
                                // missing setting converts to 0; the value is read again on each
                                // iteration, so a non-numeric value throws into the inner catch.
                                if (Convert.ToInt32(_appSettings["SendPushNotifications_Time"]) > 0)
                                {
                                    // Example: with SendPushNotifications_Time of 300 and a last
                                    // send at 12:00:00, an iteration at 12:03:00 sees 180 seconds
                                    // and skips; the next send happens on the first pass at or
                                    // after 12:05:00.
                                    var timeSpan = DateTime.Now - lastDates[connectionString];
                                    if (timeSpan.TotalSeconds >= Convert.ToInt32(_appSettings["SendPushNotifications_Time"]))
                                    {
                                        DateTime dt = DateTime.Now;

                                        // A missing or unparsable PushTaskDeleteDelay leaves
                                        // deleteDelay at 0, and any value of 0 or less is replaced
                                        // by 25 in the call below; a setting of 40 is passed
                                        // through as 40.
                                        _ = int.TryParse(_appSettings["PushTaskDeleteDelay"], out var deleteDelay);

                                        await alraNixAgent.SendPushNotifications(deleteDelay <= 0 ? 25 : deleteDelay, _appSettings["certificate"], _appSettings["senderAuthToken"], _appSettings["FirebaseSettings:FireBaseAndroidConfigFile"], _appSettings["FirebaseSettings:FireBaseWebConfigFile"]);
                                        // The timestamp moves only after a send returns normally,
                                        // so a database whose send threw is tried again on the
                                        // next pass.
                                        lastDates[connectionString] = DateTime.Now;
                                        // Sends that took more than 50 seconds are recorded as a
                                        // long-processing event, but only when a log database is
                                        // configured.
                                        if ((DateTime.Now - dt).TotalSeconds > 50)
                                        {
                                            if (!string.IsNullOrWhiteSpace(_appSettings["logRunJobsConnectionString"]))
                                            {
                                                using var logDc = new AlraNixDataContext(_appSettings["logRunJobsConnectionString"], true);
                                                logDc.EventLog.Add(new EventLog()
                                                {
                                                    Date = DateTime.Now,
                                                    Description_RU = $"{GetType().Name}\nDatabase: {connectionString} \n - {(DateTime.Now - dt).TotalSeconds} sec",
                                                    Description_EN = $"{GetType().Name}\nDatabase: {connectionString} \n - {(DateTime.Now - dt).TotalSeconds} sec",
                                                    Name_RU = "Тест работы " + GetType().Name + ", долгая обработка",
                                                    Name_EN = "Тест работы  " + GetType().Name + ", долгая обработка",
                                                    TypeId = 0
                                                });
                                                await logDc.SubmitChangesAsync();
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                var msg = $"ConnectionString: {connectionString} \n\nException: {ex.Message} \n\nStack: {ex.StackTrace}";

                                // Without a log database the exception is not recorded from here
                                // and the iteration ends normally; an exception thrown while
                                // writing the log row escapes to the outer catch, which sends an
                                // email.
                                if (!string.IsNullOrWhiteSpace(_appSettings["logRunJobsConnectionString"]))
                                {
                                    using var logDc = new AlraNixDataContext(_appSettings["logRunJobsConnectionString"], true);

                                    logDc.EventLog.Add(new EventLog()
                                    {
                                        Date = DateTime.Now,
                                        Description_RU = $"{GetType().Name}\nDatabase: {connectionString} \n error:{ex.Message},\n stack:{ex.StackTrace}",
                                        Description_EN = $"{GetType().Name}\nDatabase: {connectionString} \n error:{ex.Message},\n stack:{ex.StackTrace}",
                                        Name_RU = "Тест работы " + GetType().Name + ", ошибка",
                                        Name_EN = "Тест работы  " + GetType().Name + ", ошибка",
                                        TypeId = 0
                                    });
                                    await logDc.SubmitChangesAsync();
                                    return;
                                }
                            }
                            finally
                            {
                                alraNixAgent.Dispose();
                            }
                        }
                        catch (Exception ex)
                        {
                            // Reached for failures outside the inner try, such as constructing the
                            // agent or writing the error row above; the email is sent before the
                            // optional EventLog write.
                            SendErrorEmail(ex.Message, connectionString, "send notifications");
                            if (!string.IsNullOrWhiteSpace(_appSettings["logRunJobsConnectionString"]))
                            {
                                using var logDc = new AlraNixDataContext(_appSettings["logRunJobsConnectionString"], true);

                                logDc.EventLog.Add(new EventLog()
                                {
                                    Date = DateTime.Now,
                                    Description_RU = $"{GetType().Name}\nDatabase: {connectionString} \n error:{ex.Message},\n stack:{ex.StackTrace}",
                                    Description_EN = $"{GetType().Name}\nDatabase: {connectionString} \n error:{ex.Message},\n stack:{ex.StackTrace}",
                                    Name_RU = "Тест работы " + GetType().Name + ", ошибка",
                                    Name_EN = "Тест работы  " + GetType().Name + ", ошибка",
                                    TypeId = 0
                                });
                                await logDc.SubmitChangesAsync();
                            }
                        }
                    });
                }
                catch (Exception ex)
                {
                    // Catches whatever escapes Parallel.ForEachAsync, including the cancellation
                    // raised when stoppingToken fires, and records it through LogRunJob.
                    string logRU = $"ошибка";
                    string logEN = $"{GetType().Name}\n \n error:{ex.Message}\n{ex.InnerException?.Message},\n stack:{ex.StackTrace}";
                    await LogRunJob(logRU, logEN);
                }
                // This pause sets the real granularity of SendPushNotifications_Time: an interval
                // shorter than a minute still sends only once per pass.
                await Task.Delay(new TimeSpan(0, 1, 0), stoppingToken);
            }
        }
    }
}

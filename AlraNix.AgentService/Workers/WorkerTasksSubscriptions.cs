/*
 * Runs a background loop that visits each configured connection string in turn and opens a fresh
 * agent for that database. For each database it generates repeated tasks and sends subscription
 * notifications, each gated by a minutes interval and by last-run timestamps kept per database.
 * ExecuteAsync restarts the rotation after any exception that escapes it, and every restart
 * rebuilds the index, the timestamps and the cycle start. Failures inside the agent work are only
 * written to an event log database when one is configured. Other failures also trigger an error
 * email and a one-minute pause, and a full pass that runs longer than MaxCycleDuration sends an
 * email too.
 */
using AlraNix.Agent.Services;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace AlraNix.Agent.Service.Workers
{
    /// <summary>
    /// _connectionStrings, _appSettings, _logger and SendErrorEmail come from the base class,
    /// because this class does not declare them.
    /// </summary>
    public class WorkerTasksSubscriptions : AlraNixAgentServiceWorkerRunJobs<WorkerTasksSubscriptions>
    {
        public WorkerTasksSubscriptions(ILogger<WorkerTasksSubscriptions> logger, IEventLogger eventLogger) : base(logger, eventLogger) {}
        /// <summary>
        /// Any exception escaping the inner loop is logged and the loop restarts after one
        /// second, which resets all per-database timestamps.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // The when filter lets exceptions raised after cancellation escape instead of
                    // being logged, which ends the service loop.
                    await RepeatTasksSubscriptions(stoppingToken);
                }
                catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
                {
                    _logger.LogError(ex, "TasksSubscriptions error");
                }
                // Once the token is cancelled this delay throws, so the restart pause also ends
                // ExecuteAsync.
                await Task.Delay(1000, stoppingToken);
            }
        }

        private async Task RepeatTasksSubscriptions(CancellationToken stoppingToken)
        {
            // MinValue marks the first iteration, which skips the 100 ms pause at the top of the
            // loop.
            DateTime lastAttemptSync = DateTime.MinValue;
            string connectionString = string.Empty;

            int connectionStringIndex = 0;

            // Holds one entry per connection string, addressed by connectionStringIndex, so each
            // database keeps its own last-run times until the next restart.
            System.Collections.ObjectModel.Collection<UpdateDates> lastDates = new();

            Dictionary<string, Dictionary<string, DateTime>> s = new();

            // Marks the start of a full pass over all databases, for the MaxCycleDuration check.
            DateTime cycleStart = DateTime.Now;
            // Parsed once per restart; a missing or non-numeric setting throws before the loop and
            // is logged by the outer catch.
            int maxCycleDuration = int.Parse(_appSettings["MaxCycleDuration"]);

            for (int x = 0; x < _connectionStrings.Count; x++)
            {
                // Starting at MinValue makes the first visit to each database send notifications
                // at once, because the elapsed minutes are huge.
                lastDates.Add(new UpdateDates { LastSendSubscribeNotificationTime = DateTime.MinValue }); 
            }

            while (true)
            {
                if (lastAttemptSync != DateTime.MinValue) { await Task.Delay(100, stoppingToken); if (stoppingToken.IsCancellationRequested) break; }
                lastAttemptSync = DateTime.Now;

                try
                {
                    try
                    {
                        // Each iteration of the while loop handles exactly one database, chosen by
                        // the rotating index.
                        connectionString = _connectionStrings[connectionStringIndex];

                        // Only a value equal to "TRUE" in any letter case turns on AD credentials;
                        // every other value means false.
                        bool useAd = _appSettings["useAD"].ToUpper() == "TRUE";

                        // The agent is created and disposed on every visit, so no agent state
                        // carries over between databases.
                        using (AlraNixAgent alraNixAgent = new(connectionString, _logger, false))
                        {
                            try
                            {
                                // Initialization must finish before either job below runs on this
                                // agent.
                                await alraNixAgent.InitAsync();

                                if (Convert.ToInt32(_appSettings["GenerateRepeatTasks_Time"]) > 0) // Если время генерации перезапускаемых заявок выбрано как > 0
                                {
                                    if ((DateTime.Now - lastDates[connectionStringIndex].LastGenerateRepeatedTaskTime).TotalMinutes >= Convert.ToInt32(_appSettings["GeneretaRepeatTasks_Time"])) // Если текущее время больше чем время назначенного ранее времени
                                    {
                                        alraNixAgent.GenerateRepeatedTasks();
                                        // The timestamp is stored only after generation returns,
                                        // so a throw leaves the old time and the job retries on
                                        // the next visit.
                                        lastDates[connectionStringIndex].LastGenerateRepeatedTaskTime = DateTime.Now; // Назначаем новое последнее время старта
                                    }
                                }

                                // LocalDelay is in milliseconds and separates the two jobs for the
                                // same database.
                                await Task.Delay(new TimeSpan(0, 0, 0, 0, Convert.ToInt32(_appSettings["LocalDelay"])), stoppingToken);

                                if (Convert.ToInt32(_appSettings["SendSubscribeNotification_Time"]) > 0) // Если время рассылки уведомлений по подпискам выбрано как > 0
                                {
                                    // Example: with SendSubscribeNotification_Time 15 and a last
                                    // send at 10:00, a visit at 10:14 skips (14 < 15) and a visit
                                    // at 10:15 sends and restamps.
                                    if ((DateTime.Now - lastDates[connectionStringIndex].LastSendSubscribeNotificationTime).TotalMinutes >= Convert.ToInt32(_appSettings["SendSubscribeNotification_Time"])) // Если текущее время больше чем время назначенного ранее времени
                                    {
                                        // With AD on, the username, domain and password settings
                                        // are passed; otherwise empty strings are passed with the
                                        // flag false.
                                        if (useAd)
                                        {
                                            await alraNixAgent.GenerateSubscribeNotifications(_appSettings["FilterNotificationSendTime"], true, _appSettings["username"], _appSettings["domain"], _appSettings["password"], false);
                                        }
                                        else
                                        {
                                            await alraNixAgent.GenerateSubscribeNotifications(_appSettings["FilterNotificationSendTime"], false, "", "", "", false);
                                        }

                                        lastDates[connectionStringIndex].LastSendSubscribeNotificationTime = DateTime.Now; // Назначаем новое последнее время старта
                                    }
                                }

                                await Task.Delay(new TimeSpan(0, 0, 0, 0, Convert.ToInt32(_appSettings["LocalDelay"])), stoppingToken);

                            }
                            catch (Exception ex)
                            {
                                var msg = $"ConnectionString: {connectionString} \n\nException: {ex.Message} \n\nStack: {ex.StackTrace}";

                                // Errors from InitAsync or from either job stop here, so they
                                // never reach the outer catch: no email and no one-minute pause.
                                // When logRunJobsConnectionString is blank, they leave no record
                                // at all.
                                if (!string.IsNullOrWhiteSpace(_appSettings["logRunJobsConnectionString"]))
                                {
                                    using (var logDc = new Domain.Models.AlraNixDataContext(_appSettings["logRunJobsConnectionString"]))
                                    {
                                        logDc.EventLog.Add(new Domain.Models.EventLog()
                                        {
                                            Date = DateTime.Now,
                                            Description_RU = $"{this.GetType().Name}\nDatabase: {connectionString} \n error:{ex.Message},\n stack:{ex.StackTrace}",
                                            Description_EN = $"{this.GetType().Name}\nDatabase: {connectionString} \n error:{ex.Message},\n stack:{ex.StackTrace}",
                                            Name_RU = "Тест работы " + this.GetType().Name + ", ошибка",
                                            Name_EN = "Тест работы  " + this.GetType().Name + ", ошибка",
                                            TypeId = (int)Domain.EventLogType.InternalError
                                        });
                                        await logDc.SubmitChangesAsync();
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        // Catches failures outside the agent work, such as reading settings or
                        // creating the agent, and also any failure while writing the event log in
                        // the inner catch.
                        SendErrorEmail(exception.Message, _connectionStrings[connectionStringIndex], "general");

                        if (!string.IsNullOrWhiteSpace(_appSettings["logRunJobsConnectionString"]))
                        {
                            using (var logDc = new Domain.Models.AlraNixDataContext(_appSettings["logRunJobsConnectionString"]))
                            {
                                logDc.EventLog.Add(new Domain.Models.EventLog()
                                {
                                    Date = DateTime.Now,
                                    Description_RU = $"{this.GetType().Name}\nDatabase: {connectionString} \n error:{exception.Message},\n stack:{exception.StackTrace}",
                                    Description_EN = $"{this.GetType().Name}\nDatabase: {connectionString} \n error:{exception.Message},\n stack:{exception.StackTrace}",
                                    Name_RU = "Тест работы " + this.GetType().Name + ", ошибка",
                                    Name_EN = "Тест работы  " + this.GetType().Name + ", ошибка",
                                    TypeId = (int)Domain.EventLogType.InternalError
                                });

                                await logDc.SubmitChangesAsync();
                            }
                        }

                        // Waits one minute before the rotation moves on, so a failing setup does
                        // not repeat at full speed.
                        await Task.Delay(new TimeSpan(0, 1, 0), stoppingToken);
                    }
                }
                finally
                {
                    // Runs after success and failure alike, so one failing database never stalls
                    // the rotation.
                    connectionStringIndex++;

                    // Reaching the count means every database has been visited once in this pass.
                    if (connectionStringIndex == _connectionStrings.Count)
                    {
                        if (maxCycleDuration > 0)
                        {
                            // Example: with MaxCycleDuration 10 and a pass of 12 minutes, an email
                            // is sent. A value of 0 or less disables the check, and GlobalDelay is
                            // not counted because it comes afterward.
                            if ((DateTime.Now - cycleStart).TotalMinutes > maxCycleDuration)
                            {
                                SendErrorEmail($"Cycle execution time more than {maxCycleDuration} minutes", null, "general");
                            }
                        }

                        connectionStringIndex = 0;
                        await Task.Delay(new TimeSpan(0, 0, 0, 0, Convert.ToInt32(_appSettings["GlobalDelay"])), stoppingToken);
                        // Resetting only after GlobalDelay keeps the pause out of the next pass's
                        // measured duration.
                        cycleStart = DateTime.Now;
                    }
                    else
                    {
                        // MinorDelay, in milliseconds, spaces the visits between databases within
                        // one pass.
                        await Task.Delay(new TimeSpan(0, 0, 0, 0, Convert.ToInt32(_appSettings["MinorDelay"])), stoppingToken);
                    }
                }
            }
        }
    }
}

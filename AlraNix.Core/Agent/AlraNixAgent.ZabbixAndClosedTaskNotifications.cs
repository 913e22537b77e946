/*
 * Runs scheduled Zabbix synchronization for each enabled profile and sends reminder notifications
 * for tasks whose status is fixed but not final. ZabbixSync skips a profile unless 24 hours have
 * passed since its last stamped sync or a manual or forced run is requested. It then runs create,
 * update and delete passes for asset types, type fields, assets and software assets. After that,
 * even when errors occur, it records newly seen software names, stamps the sync time and clears
 * the manual flag through a separate context. SendNotificationsOfClosedTaskAsync needs an active
 * SMTP record and a template. DropExecutors and BindExecutors edit a task's executors and its
 * history.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using AlraNix.Zabbix.Helpers;
using Microsoft.Extensions.Logging;
using AlraNix.Domain;
using Microsoft.EntityFrameworkCore;
using LinqKit;

namespace AlraNix.Agent
{
    partial class AlraNixAgent : System.IDisposable
    {
        public void ZabbixSync(bool force = false)
        {
            // The query is deferred and only runs when the loop enumerates it against the shared
            // _context.
            var profiles = _context.AssetZabbixProfiles.Where(p => p.Enabled && p.ScheduleTime != null);
            foreach (var profile in profiles)
            {
                var now = DateTime.Now;
                var manual = profile.ManualSyncRequired || force;
                // LastScheduleSync is stamped at the profile's time of day, not at the moment the
                // sync finished, so this interval is measured from that stamp.
                var dayDifference = now - profile.LastScheduleSync;
                var dayDifferenceMin = new TimeSpan(24, 0, 0);
                // Example: stamped yesterday at 06:00 and now is 05:59, so the difference of 23:59
                // is under 24 hours and the profile is skipped unless a manual or forced run is
                // requested.
                if ((dayDifference < dayDifferenceMin) && !manual)
                    continue;

                Log("Zabbix синхронизация запущена", "Zabbix synchronization is started", "Zabbix синхронизация запущена", "Zabbix synchronization is started", Domain.EventLogType.ZabbixSyncWarning, _connectionString);
                try
                {
                    // The passes run in this order: types, type fields, assets, then software
                    // assets. Each call has its own catch, so a failed Create still lets Update
                    // and Delete run.
                    var assetTypeSync = new AssetTypeSyncCRUDHelper(profile, _connectionString);
                    try { assetTypeSync.Create(); }
                    catch (Exception exc) { LogZabbixError("Ошибка", "Error", $"Ошибка при создании типа актива: {exc}", $"Error creating asset type: {exc}"); }
                    try { assetTypeSync.Update(); }
                    catch (Exception exc) { LogZabbixError("Ошибка", "Error", $"Ошибка при редактировании типа актива: {exc}", $"Error updating asset type: {exc}"); }
                    try { assetTypeSync.Delete(); }
                    catch (Exception exc) { LogZabbixError("Ошибка", "Error", $"Ошибка при удалении типа актива: {exc}", $"Error deleting asset type: {exc}"); }

                    var assetTypeFieldSync = new AssetTypeFieldsCRUDHelper(profile, _connectionString);
                    try { assetTypeFieldSync.Create(); }
                    catch (Exception exc) { LogZabbixError("Ошибка", "Error", $"Ошибка при создании поля типа актива: {exc}", $"Error creating asset type field: {exc}"); }
                    try { assetTypeFieldSync.Update(); }
                    catch (Exception exc) { LogZabbixError("Ошибка", "Error", $"Ошибка при редактировании поля типа актива: {exc}", $"Error updating asset type field: {exc}"); }
                    try { assetTypeFieldSync.Delete(); }
                    catch (Exception exc) { LogZabbixError("Ошибка", "Error", $"Ошибка при удалении поля типа актива: {exc}", $"Error deleting asset type field: {exc}"); }

                    var assetSync = new AssetSyncCRUDHelper(profile, _connectionString);
                    try { assetSync.Create(); }
                    catch (Exception exc) { LogZabbixError("Ошибка", "Error", $"Ошибка при создании актива: {exc}", $"Error creating asset: {exc}"); }
                    try { assetSync.Update(); }
                    catch (Exception exc) { LogZabbixError("Ошибка", "Error", $"Ошибка при редактировании актива: {exc}", $"Error updating asset: {exc}"); }
                    try { assetSync.Delete(); }
                    catch (Exception exc) { LogZabbixError("Ошибка", "Error", $"Ошибка при удалении актива: {exc}", $"Error deleting asset: {exc}"); }

                    var assetSoftwareSync = new AssetSoftwareSyncCRUDHelper(profile, _connectionString);
                    try { assetSoftwareSync.Create(); }
                    catch (Exception exc) { LogZabbixError("Ошибка", "Error", $"Ошибка при создании актива \"Программное обеспечение\": {exc}", $"Error creating \"software\" asset: {exc}"); }
                    try { assetSoftwareSync.Update(); }
                    catch (Exception exc) { LogZabbixError("Ошибка", "Error", $"Ошибка при редактировании актива \"Программное обеспечение\": {exc}", $"Error updating \"software\" asset: {exc}"); }
                    try { assetSoftwareSync.Delete(); }
                    catch (Exception exc) { LogZabbixError("Ошибка", "Error", $"Ошибка при удалении актива \"Программное обеспечение\": {exc}", $"Error deleting \"software\" asset: {exc}"); }
                }
                catch (Exception exc)
                {
                    // This catch is reached only when a helper constructor throws, because every
                    // helper method call is caught on its own.
                    LogZabbixError("Ошибка", "Error", $"Ошибка синхронизации профиля: {exc}", $"Error profile sync: {exc}");
                }
                finally
                {
                    // The block runs whether the sync succeeded or not, so the schedule stamp
                    // advances even after errors.
                    try
                    {
                        // A fresh context is used here instead of the shared _context, and it is
                        // disposed at the end of the try.
                        using var context = new Domain.Models.AlraNixDataContext(_connectionString);
                        foreach (var item in ZabbixModelHelper.GetSoftware(profile))
                        {
                            // Names are cut to 99 characters both in this lookup and in the stored
                            // value. Existence is checked across every profile's software names,
                            // not only this profile's names.
                            if (!context.AssetZabbixProfileSoftwares.Any(ps => ps.ZabbixName == (item.Key.Length > 99 ? item.Key.Substring(0, 99) : item.Key)))
                            {
                                context.AssetZabbixProfileSoftwares.Add(new Domain.Models.AssetZabbixProfileSoftware
                                {
                                    IsAsset = false,
                                    AssetZabbixProfile = context.AssetZabbixProfiles.First(zp => zp.Id == profile.Id),
                                    IsGroup = false,
                                    ZabbixName = item.Key.Length > 99 ? item.Key.Substring(0, 99) : item.Key
                                });
                            }
                        }
                        // Sets the stamp to today's date at the profile's schedule hour and
                        // minute, or 06:00 when none is set. Example: ScheduleTime 03:30 and a run
                        // at 14:10 give today 03:30, so the next scheduled run is allowed from
                        // 03:30 tomorrow.
                        context.AssetZabbixProfiles.First(p => p.Id == profile.Id).LastScheduleSync = new DateTime(now.Year, now.Month, now.Day, context.AssetZabbixProfiles.First(p => p.Id == profile.Id).ScheduleTime.HasValue ? profile.ScheduleTime.Value.Hour : 6, context.AssetZabbixProfiles.First(p => p.Id == profile.Id).ScheduleTime.HasValue ? profile.ScheduleTime.Value.Minute : 0, 0);
                        // Clearing the flag stops a manual request from triggering again on the
                        // next pass.
                        context.AssetZabbixProfiles.First(p => p.Id == profile.Id).ManualSyncRequired = false;
                        context.SubmitChanges();
                    }
                    catch (Exception exc)
                    {
                        // Failures while saving the stamp go only to the logger, not to the event
                        // log.
                        _logger.LogError(exc, exc.Message);
                    }
                }
                Log("Zabbix синхронизация завершена", "Zabbix synchronization is finished", "Zabbix синхронизация завершена", "Zabbix synchronization is finished", Domain.EventLogType.ZabbixSyncWarning, _connectionString);
            }
        }

        /// <summary>
        /// Sends Zabbix failures to the event log under the sync error type.
        /// </summary>
        private void LogZabbixError(string nameRU, string nameEN, string descriptionRU, string descriptionEN)
        {
            Log(nameRU, nameEN, descriptionRU, descriptionEN, Domain.EventLogType.ZabbixSyncError, _connectionString);
        }

        /// <summary>
        /// Уведомление о закрытии задачи
        /// </summary>
        public async Task SendNotificationsOfClosedTaskAsync()
        {
            // Only the first SMTP row is considered. If it is missing or archived, the method
            // exits without logging anything.
            var smtp = _context.Smtps.FirstOrDefault();
            if (smtp == null)
                return;

            if (smtp.IsArchive)
                return;

            // Candidates are tasks in a fixed but not final status. The query is deferred until
            // the loop enumerates it.
            var tasks = _context.Tasks.Where(t => t.Status.IsFixed && !t.Status.IsFinal);

            var templateEmail = _context.NotificationTemplates.FirstOrDefault(nt => nt.TypeId == (int)Domain.Models.TemplateType.TaskMustBeClosed);
            // A missing template is logged once and stops the whole run, before any task is
            // examined.
            if (templateEmail == null)
            {
                Log("Ошибка в модуле SendNotificationsOfClosedTask", "Error in module \"SendNotificationsOfClosedTask\"", $"Отсутствует шаблон уведомления", "NotificationTemplate is null", Domain.EventLogType.NotificationOfClosedTaskError, _connectionString);
                return;
            }

            foreach (var task in tasks)
            {
                // Tasks whose creator is archived are skipped, since the creator is the only
                // recipient.
                if (task.Creator.IsArchive)
                    continue;

                // The status must have been changed at least SendNotificationOfClosedTaskTime days
                // ago. Example: with a setting of 3, a status changed 2 days ago is skipped, and
                // one changed 4 days ago is notified.
                if (task.Status.Changed > DateTime.Now.AddDays(-this.SendNotificationOfClosedTaskTime))
                    continue;

                try
                {
                    var users = new Domain.Models.User[] { task.Creator };
                    // An empty comment and no updated columns are passed, and the template is
                    // passed explicitly for the status-changed event.
                    Domain.Notifications.NotificationSender.ProcessNotification(_context, task, "", 
                        Domain.Notifications.NotificationEvent.StatusChanged, Domain.Notifications.UpdatedColumns.None, 
                        users, templateEmail, true);
                    // Changes are saved per task, so a failure on one task does not undo
                    // notifications already saved for earlier tasks.
                    await _context.SubmitChangesAsync();
                    // Detaching each task after saving stops the shared context from keeping every
                    // processed task tracked.
                    _context.Entry(task).State = EntityState.Detached;
                }
                catch (Exception exc)
                {
                    // The task id goes into the message and the loop moves on to the next task.
                    Log("Ошибка в модуле SendNotificationsOfClosedTask", "Error in module \"SendNotificationsOfClosedTask\"", $"Ошибка генерации уведомления SendNotificationsOfClosedTask, заявка №{task.Id}: {exc.Message}", $"Error generating notification about SendNotificationsOfClosedTask for ticket №{task.Id}: {exc.Message}", Domain.EventLogType.NotificationOfClosedTaskError, _connectionString);
                }
            }
        }

        /// <summary>
        /// Deletes every executor row of the task and saves immediately through the shared context.
        /// </summary>
        private void DropExecutors(int taskId)
        {
            _context.TaskExecutors.RemoveRange(_context.TaskExecutors.Where(te => te.TaskId == taskId));
            _context.SubmitChanges();
        }

        /// <summary>
        /// Adds only those users who are not already executors and leaves existing executors in
        /// place. It also appends a history entry with no editor, and marks that entry non-public
        /// when a comment is given.
        /// </summary>
        private void BindExecutors(Domain.Models.Task task, Domain.Models.User[] users, string comment = null)
        {
            // OldExecutorsIds is captured before any additions. Example: with executors 4 and 7 it
            // becomes "4, 7".
            var taskLifetime = new Domain.Models.TaskLifetime
            {
                RelatedUsersIdsXml = new XElement("data"),
                OldExecutorsIds = string.Join(", ", task.TaskExecutors.Select(t => t.UserId.ToString()).ToArray())
            };

            // Users whose Id is already among the task's executors are filtered out, so executors
            // are not duplicated.
            foreach (var taskExecutor in users.Where(u => !task.TaskExecutors.Select(t => t.UserId).Contains(u.Id)).Select(user => new Domain.Models.TaskExecutor(task, user)))
                task.TaskExecutors.Add(taskExecutor);

            if (!String.IsNullOrEmpty(comment))
            {
                taskLifetime.Comments = comment;
                taskLifetime.IsPublic = false;
            }

            taskLifetime.Date = DateTime.Now;
            taskLifetime.EditorId = null;
            var executorsArray = users.OrderBy(u => u.Name).Select(u => u.Name).ToArray();
            // The text lists only the names of the passed users, sorted by name, not the full
            // resulting executor set. An empty array yields the localized "Removed All Performers"
            // text.
            taskLifetime.Executors = executorsArray.Length > 0 ? String.Join(", ", executorsArray) : ResourceHelper.GeneralResource("Task", "Removed All Performers", "Удалены все исполнители");
            task.TaskLifetimes.Add(taskLifetime);
            // The executor cache is refreshed after the executor list and history have been
            // updated.
            Domain.Helpers.TaskCacheHelper.CacheExecutors(task, _context);
        }
    }
}

/*
 * Delivers queued push notifications to iOS (APNs), web and Android (both Firebase Cloud
 * Messaging) devices and records a delivery status on each task and on each device row. SendAsync
 * first deletes stale unsent tasks, then picks tasks with status 1 or 2 inserted within the last
 * four hours and walks each one through the three platforms in turn. Device rows are saved as 7
 * before any send, then set by the send result. PushAllMessages sends the FCM batches and maps
 * each per-message error to a row status. Every step saves through one shared data context, so
 * each SubmitChangesAsync also saves whatever earlier steps left pending.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Net;
using Npgsql;
using PushSharp;
using System.Text.Json;
using FirebaseAdmin.Messaging;
using AlraNix.Domain;
using AlraNix.Domain.Models;
using AlraNix.Domain.Helpers;
using AlraNix.Security;
using Microsoft.EntityFrameworkCore;
using AppOptions = FirebaseAdmin.AppOptions;
using FirebaseApp = FirebaseAdmin.FirebaseApp;
using System.Collections.Concurrent;
using PushSharp.Apple;
using static ApnsService;
using Notification = FirebaseAdmin.Messaging.Notification;
using Task = System.Threading.Tasks.Task;

namespace AlraNix.Agent.Services
{
    public class PushNotificationService
    {
        /// <summary>
        /// Shared data context for the whole run; each SubmitChangesAsync call saves every tracked
        /// change on it, not only the one just made.
        /// </summary>
        private AlraNixDataContext _dc;
        /// <summary>
        /// Age in minutes after which cleanUpShabbyTasks deletes a task still at status 1.
        /// </summary>
        private int _pushTaskDeleteDelay;

        private string _appleCertificate;
        private string _androidCertificate;
        private string _fireBaseAndroidConfigFile;
        private string _fireBaseWebConfigFile;
        private Object _locker = new Object();

        private bool _allowSaveChanges;

        private string _connectionString;

        /// <summary>
        /// Only stores the settings; Firebase apps and the push broker are built on each SendAsync
        /// run, not here.
        /// </summary>
        public PushNotificationService(AlraNixDataContext dc, string connectionString, int pushTaskDeleteDelay, string appleCertificat, string androidCertificat, string fireBaseAndroidConfigFile, string fireBaseWebConfigFile)
        {
            _dc = dc;
            _pushTaskDeleteDelay = pushTaskDeleteDelay;

            _appleCertificate = appleCertificat;
            _androidCertificate = androidCertificat;
            _fireBaseAndroidConfigFile = fireBaseAndroidConfigFile;
            _fireBaseWebConfigFile = fireBaseWebConfigFile;


            _connectionString = connectionString;

            // Новые версии FCM теперь требуют TLS версии 1.3, так что нужно восстановить все протоколы
            // https://stackoverflow.com/questions/14625252/what-is-the-default-value-of-servicepointmanager-securityprotocol/14737449#14737449
            // https://stackoverflow.com/a/75227826
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;

        }

        /// <summary>
        /// Task status runs 1 → 2 while in progress → 3 once no device row is left at 1. Device
        /// rows run 1 → 7 during the send → a final code. A task that still has rows at 1 after a
        /// run keeps status 2 and is picked up again on the next run, as long as it is under four
        /// hours old.
        /// </summary>
        public async Task SendAsync()
        {
            try
            {
                // Установка задержи, в целях отката изменений из-за exceptions
                _allowSaveChanges = false;

                // удаляем старые таски, которые по каким-то причинам не удалились
                await cleanUpShabbyTasks();

                // Выборка неотправленных PushMessages
                DateTime dt = DateTime.Now.AddHours(-4);

                // The same filter as the loop below; checking with AnyAsync first skips building
                // the broker and Firebase clients when nothing is pending.
                if (await _dc.PushNotifications.Where(x => (x.Status == 1 || x.Status == 2) && x.InsertDate > dt).AnyAsync())
                {
                    var push = new PushBroker();
                    // Apns is always set here, so the iOS branch below runs for every task.
                    push.Apns = new ApnsService();

                    if (!String.IsNullOrEmpty(_fireBaseWebConfigFile))
                    {
                        // GetInstance returns null when no app has that name yet. The app is
                        // created once per process under the name "web" and reused on later runs.
                        // If the config file is missing and no app exists, FcmWeb stays null and
                        // web devices are skipped.
                        var fcmWebApp = FirebaseApp.GetInstance("web");
                        var fcmWebФайл = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _fireBaseWebConfigFile);
                        if (File.Exists(fcmWebФайл))
                        {
                            if (fcmWebApp == null)
                            {
                                fcmWebApp = FirebaseApp.Create(new AppOptions()
                                {
                                    Credential = Google.Apis.Auth.OAuth2.GoogleCredential.FromFile(fcmWebФайл),
                                }, "web");
                            }
                        }
                        if (fcmWebApp != null)
                        {
                            push.FcmWeb = FirebaseMessaging.GetMessaging(fcmWebApp);
                        }
                    }

                    // Same pattern as the web client, under the app name "android", relative to
                    // the application base directory.
                    if (!String.IsNullOrEmpty(_fireBaseAndroidConfigFile))
                    {
                        var fcmAndroidApp = FirebaseApp.GetInstance("android");
                        var fcmAndroidФайл = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _fireBaseAndroidConfigFile);
                        if (File.Exists(fcmAndroidФайл))
                        {
                            if (fcmAndroidApp == null)
                            {
                                fcmAndroidApp = FirebaseApp.Create(new AppOptions()
                                {
                                    Credential = Google.Apis.Auth.OAuth2.GoogleCredential.FromFile(fcmAndroidФайл),
                                }, "android");
                            }
                        }
                        if (fcmAndroidApp != null)
                        {
                            push.FcmAndroid = FirebaseMessaging.GetMessaging(fcmAndroidApp);
                        }
                    }

                    List<PushNotification> patchTasks = new List<PushNotification>();

                    List<Int32> userdeviceIds = new List<Int32>();

                    var saveLock = false;

                    // ToList loads all matching tasks before the loop, so the saves and queries
                    // inside the loop can run on the same context while iterating.
                    foreach (var task in _dc.PushNotifications.Where(x => (x.Status == 1 || x.Status == 2) && x.InsertDate > dt).ToList())
                    {
                        // set in progress
                        task.Status = 2;

                        // Saving status 2 at once marks the task as in progress before any device
                        // is contacted; it also stays selectable by the status-2 branch of the
                        // filter on later runs.
                        await _dc.SubmitChangesAsync();
                        patchTasks.Add(task);

                        // An unexecuted query; each platform block below adds its own filters and
                        // runs it again. Because every block requires Status == 1, rows already
                        // moved to 7 or a final code are not picked up twice.
                        var gcmNoties = _dc.PushNotificationDevices.Where(x => x.PushNotificationId == task.Id);
                        string payload = $"\"alert\":\"{task.Message.Replace("\"", "\\\"")}\"";

                        if (push.Apns != null)
                        {
                            // Only rows at status 1 whose device has a non-empty token and was
                            // never flagged invalid. At most 1000 are taken per task per run; with
                            // 1200 pending iOS rows, 200 stay at 1 and are sent on the next run.
                            var taskGcmNoties = await gcmNoties.Where(x => x.Status == 1 && 
                                        x.UserDevice.IsInvalid == null && x.UserDevice.Token != "" && x.UserDevice.Token != null && x.UserDevice.UserDeviceType == (Byte)UserDeviceTypeEnum.IOS)
                                .Take(1000).ToListAsync();

                            foreach (var gcmNoty in taskGcmNoties)
                            {
                                // отправляется, когда идет пуш, до идет запись в пуш, поэтому  айди еще не проетывается и запись не удаляется 
                                gcmNoty.Status = 7;
                            }

                            // Status 7 is saved before sending, so a run that fails part-way or a
                            // second run does not send these rows again through the Status == 1
                            // filter.
                            await _dc.SubmitChangesAsync();

                            if(!saveLock)
                                if(taskGcmNoties.Where(x => x.Status == 7).Count() > 0)
                                    saveLock = true;

                            foreach (var gcmNoty in taskGcmNoties)
                            {
                                if(gcmNoty.Status != 7)
                                    continue;
                                userdeviceIds.Add(gcmNoty.UserDeviceId);
                                try
                                {
                                    // Result mapping: Success → 2. Invalid device or auth token →
                                    // 3 and the device is flagged IsInvalid. Expired token → 4,
                                    // also flagged. Any other result → 5. An exception from the
                                    // send → 6. A flagged device is excluded from every later
                                    // selection by the IsInvalid == null filters. These statuses
                                    // are saved by the next SubmitChangesAsync on the context.
                                    ApnsResultStatus result = await push.Apns.SendNotificationAsync(gcmNoty.UserDevice.Token, task.Message, task.TaskId);
                                    switch (result)
                                    {
                                        case ApnsResultStatus.Success:
                                            gcmNoty.Status = 2;
                                            break;
                                        case ApnsResultStatus.InvalidDeviceToken:
                                        case ApnsResultStatus.InvalidAuthToken:
                                            gcmNoty.UserDevice.IsInvalid = true;
                                            gcmNoty.Status = 3;
                                            break;
                                        case ApnsResultStatus.ExpiredToken:
                                            gcmNoty.UserDevice.IsInvalid = true;
                                            gcmNoty.Status = 4;
                                            break;
                                        default:
                                            gcmNoty.Status = 5;
                                            break;
                                    }
                                }
                                catch
                                {
                                    gcmNoty.Status = 6;
                                }
                            }
                        }

                        if (push.FcmWeb != null)
                        {

                            // Web rows with a non-empty RegistrationId on an unflagged device, at
                            // most 500 per task per run; the rest stay at 1 for later runs.
                            var taskGcmNoties = await gcmNoties.Where(x =>
                                        x.UserDevice.UserDeviceType == (Byte)UserDeviceTypeEnum.Web && x.Status == 1 &&
                x.UserDevice.IsInvalid == null && x.UserDevice.RegistrationId != "" && x.UserDevice.RegistrationId != null)
                                    .Select(x => x)
                                .Take(500).ToListAsync();


                            var userDviceType = taskGcmNoties.Select(s => s.UserDeviceId).ToList();
                            // Loads the device type of the selected rows in one query (an IN list
                            // over their ids), so the per-row check below does not query the
                            // database.
                            var userdevices = _dc.UserDevices.Where(ss => userDviceType.Contains(ss.Id)).Select(s => new
                            {
                                UserDeviceId = s.Id,
                                UserId = s.UserId,
                                UserDeviceType = s.UserDeviceType,
                                userPath = s.User.ServiceDeskPath,
                                companyPath = s.User.Company.ServiceDeskPath
                            }).ToList();


                            foreach (var gcmNoty in taskGcmNoties)
                            {
                                // отправляется, когда идет пуш, до идет запись в пуш, поэтому  айди еще не проетывается и запись не удаляется 
                                gcmNoty.Status = 7;
                            }

                            await _dc.SubmitChangesAsync();

                            var messages = new List<Tuple<PushNotificationDevice, Message>>();
                            foreach (var gcmNoty in taskGcmNoties)
                            {
                                payload = $",\"TaskId\":{task.TaskId}";

                                // FirstOrDefault returns null when no device matches; the ?. then
                                // makes the comparison false and the row gets no message. It stays
                                // at 7 and is not sent.
                                if (userdevices.FirstOrDefault(s => s.UserDeviceId == gcmNoty.UserDeviceId)?.UserDeviceType == (Byte)UserDeviceTypeEnum.Web)
                                {
                                    var messageWeb = new Message()
                                    {
                                        Token = gcmNoty.UserDevice.RegistrationId,
                                        Data = new Dictionary<string, string>()
                                        {
                                            {"TaskId", task.TaskId.ToString()},
                                        },
                                        Notification = new Notification
                                        {
                                            Title = "AlraNix",
                                            Body = task.Message,
                                        },
                                        Webpush = new WebpushConfig
                                        {
                                            Notification = new WebpushNotification
                                            {
                                                Icon = "favicon.ico",
                                                CustomData = new Dictionary<string, object>()
                                                {
                                                    {"click_action", $"task/view/{task.TaskId}"},
                                                }
                                            }
                                        },
                                        Android = new AndroidConfig
                                        {
                                            Notification = new AndroidNotification
                                            {
                                                Sound = "default"
                                            }
                                        }
                                    };
                                    messages.Add(new Tuple<PushNotificationDevice, Message>(gcmNoty, messageWeb));
                                }
                            }

                            // The FCM statuses are set on the tracked rows but only saved by the
                            // SubmitChangesAsync after the task loop.
                            await PushAllMessages(push, messages, UserDeviceTypeEnum.Web);
                        }

                        if (push.FcmAndroid != null)
                        {

                            // Same selection as the web block, for Android device rows, capped at
                            // 500 per task per run.
                            var taskGcmNoties = await gcmNoties.Where(x => x.UserDevice.UserDeviceType == (Byte)UserDeviceTypeEnum.Android && x.Status == 1 &&
                                x.UserDevice.IsInvalid == null && x.UserDevice.RegistrationId != "" && x.UserDevice.RegistrationId != null)
                                    .Select(x => x)
                                    .Take(500).ToListAsync();


                            var userDviceType = taskGcmNoties.Select(s => s.UserDeviceId).ToList();
                            var userdevices = _dc.UserDevices.Where(ss => userDviceType.Contains(ss.Id)).Select(s => new
                            {
                                UserDeviceId = s.Id,
                                UserId = s.UserId,
                                UserDeviceType = s.UserDeviceType,
                                userPath = s.User.ServiceDeskPath,
                                companyPath = s.User.Company.ServiceDeskPath
                            }).ToList();


                            foreach (var gcmNoty in taskGcmNoties)
                            {
                                // отправляется, когда идет пуш, до идет запись в пуш, поэтому  айди еще не проетывается и запись не удаляется 
                                gcmNoty.Status = 7;
                            }

                            await _dc.SubmitChangesAsync();

                            var messages = new List<Tuple<PushNotificationDevice, Message>>();
                            foreach (var gcmNoty in taskGcmNoties)
                            {
                                // As in the web block, a row is sent only when its looked-up
                                // device type is Android; otherwise it stays at 7.
                                if (userdevices.FirstOrDefault(s => s.UserDeviceId == gcmNoty.UserDeviceId)?.UserDeviceType == (Byte)UserDeviceTypeEnum.Android)
                                {
                                    var messageAndroid = new Message()
                                    {
                                        Token = gcmNoty.UserDevice.RegistrationId,
                                        Data = new Dictionary<string, string>()
                                        {
                                            {"TaskId", task.TaskId.ToString()},
                                        },
                                        Notification = new Notification
                                        {
                                            Title = "AlraNix",
                                            Body = task.Message,
                                        },
                                        Android = new AndroidConfig
                                        {
                                            Notification = new AndroidNotification
                                            {
                                                Icon = "favicon.ico",
                                                Sound = "default"
                                            }
                                        }
                                    };
                                    messages.Add(new Tuple<PushNotificationDevice, Message>(gcmNoty, messageAndroid));
                                }
                            }

                            // If the whole batch call throws, PushAllMessages resets these rows to
                            // 1 and rethrows. The outer catch then logs it, and the remaining
                            // tasks wait for the next run.
                            await PushAllMessages(push, messages, UserDeviceTypeEnum.Android);
                        }
                    }

                    // Включение задержки, после всех изменений
                    _allowSaveChanges = true;

                    // Saves the statuses set by the last task's sends and any results that no
                    // later save has stored yet.
                    await _dc.SubmitChangesAsync();

                    // Only tasks touched in this run are checked. A task completes when no device
                    // row is left at 1; rows at 7 or any final code count as handled. For example,
                    // one row at 1 among 50 keeps the task at status 2.
                    foreach (var task in patchTasks)
                    {
                        // все devices обработаны
                        if (task.PushNotificationDevices.All(u => u.Status != 1))
                        {
                            task.Status = 3;
                            task.SentDate = DateTime.Now;
                        }
                    }

                    await _dc.SubmitChangesAsync();
                }
            }
            catch (System.Exception ex)
            {
                // Any exception ends the run after logging and is not rethrown. Statuses already
                // saved stay as they are, including rows left at 7.
                await LogAsync(ex);
            }
        }

        /// <summary>
        /// Sends one batch for a single platform and sets a status on each device row from its
        /// response. It does not save on success; the caller's next SubmitChangesAsync stores the
        /// statuses.
        /// </summary>
        private async Task PushAllMessages(PushBroker push, List<Tuple<PushNotificationDevice, Message>> messages, UserDeviceTypeEnum deviceType)
        {
            // Any type other than Web selects the Android client.
            var fcm = deviceType == UserDeviceTypeEnum.Web ? push.FcmWeb : push.FcmAndroid;

            if (fcm == null || messages == null || !messages.Any())
            {
                return;
            }

            BatchResponse responses;
            try
            {
                // SendEachAsync returns one response per message in input order, which is what
                // lets index i below pair a response with its device row.
                responses = await fcm.SendEachAsync(messages.Select(x => x.Item2));
            }
            catch
            {
                // Rows already saved as 7 go back to 1 so that they are retried on the next run.
                foreach (var message in messages)
                {
                    // Saved at once, before rethrowing, because the caller's catch only logs and
                    // the reset would otherwise be lost.
                    message.Item1.Status = 1;
                }
                await _dc.SubmitChangesAsync();
                throw;
            }

            for (int i = 0; i < messages.Count; i++)
            {
                // Responses[i] belongs to messages[i] because both follow the order of the list
                // passed to SendEachAsync.
                if (responses.Responses[i].IsSuccess)
                {
                    messages[i].Item1.Status = 2;
                }
                else
                {
                    var fcmException = responses.Responses[i].Exception;
                    // SenderIdMismatch → 6. Unregistered or ThirdPartyAuthError → 3. Unlike the
                    // APNs path, the UserDevice is not flagged IsInvalid here, so it stays
                    // eligible for later tasks.
                    if (fcmException.MessagingErrorCode == MessagingErrorCode.SenderIdMismatch)
                    {
                        messages[i].Item1.Status = 6;
                    }
                    else if(fcmException.MessagingErrorCode == MessagingErrorCode.Unregistered || fcmException.MessagingErrorCode == MessagingErrorCode.ThirdPartyAuthError)
                    {
                        messages[i].Item1.Status = 3;
                    }
                    else
                    {
                        // Every other FCM error goes back to 1. The task then stays incomplete,
                        // and the row is retried on a later run while the task is under four hours
                        // old.
                        messages[i].Item1.Status = 1;
                    }
                }
            }
        }

        /// <summary>
        /// Passes a short text with the innermost exception and a full text with message, exception
        /// and stack trace, both stamped with the local time in the "G" format. It writes through
        /// the helper using the stored connection string.
        /// </summary>
        private async Task LogAsync(System.Exception ex)
        {
            await WriteToLogHelper.LogAsync("Ошибка при формировании пушей", "Ошибка при формировании пушей", $"-----Ошибка при формировании пушей: {DateTime.Now.ToString("G")}-----:\n {ex.GetBaseException()}", $"-----Ошибка при формировании пушей: {DateTime.Now.ToString("G")}-----:\n {ex.Message}\n----------\n {ex}\n----------\n {ex.StackTrace}", EventLogType.Error, _connectionString);
        }

        /// <summary>
        /// Synchronous twin of LogAsync with the same texts and connection string.
        /// </summary>
        private void Log(System.Exception ex)
        {
            WriteToLogHelper.Log("Ошибка при формировании пушей", "Ошибка при формировании пушей", $"-----Ошибка при формировании пушей: {DateTime.Now.ToString("G")}-----:\n {ex.GetBaseException()}", $"-----Ошибка при формировании пушей: {DateTime.Now.ToString("G")}-----:\n {ex.Message}\n----------\n {ex}\n----------\n {ex.StackTrace}", EventLogType.Error, _connectionString);
        }

        // удаляет Tasks со статусом 1, оставшиеся в _dc.PushNotifications дольше _pushTaskDeleteDelay минут
        private async Task cleanUpShabbyTasks()
        {
            // One timestamp for the whole query. For example, with a delay of 60, a status-1 task
            // inserted 90 minutes ago is deleted, while one at 30 minutes is kept. Tasks already
            // at 2 or 3 are never removed here.
            DateTime dt = DateTime.Now;

            _dc.PushNotifications.RemoveRange(
                await _dc.PushNotifications
                    .Where(x => x.Status == 1 && (dt - x.InsertDate).TotalMinutes > _pushTaskDeleteDelay)
                    .ToListAsync()
                );
            // Saved right away, so the deletions are stored before SendAsync selects pending
            // tasks.
            await _dc.SubmitChangesAsync();
        }
    }
}

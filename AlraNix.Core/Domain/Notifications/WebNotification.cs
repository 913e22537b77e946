/*
 * Sends a push notification for a task to one web client through Firebase Cloud Messaging. The
 * static settings are shared by all instances. The Firebase default app is created once per
 * process, on the first call that finds the credentials file, and later calls reuse it. Each
 * message carries the task id as data and a click action leading to the task view.
 */
using FirebaseAdmin;
using FirebaseAdmin.Messaging;
using Google.Apis.Auth.OAuth2;
using Newtonsoft.Json;
using System.IO;
using System.Threading.Tasks;

namespace AlraNix.Domain.Notifications
{
    /// <summary>
    /// Класс для отправки сообщения на web
    /// </summary>
    public class WebNotification
    {
        /// <summary>
        /// Ключ отправителя
        /// </summary>
        [JsonIgnore]
        public static string ServerKey { get; set; }

        /// <summary>
        /// ID отправителя
        /// </summary>
        [JsonIgnore]
        public static string SenderId { get; set; }

        /// <summary>
        /// Json Файл с параметрами FireBase c сервера
        /// </summary>
        [JsonIgnore]
        public static string FireBaseWebConfigFile { get; set; }


        /// <summary>
        /// Отправить сообщение на web устройство асинхронно
        /// </summary>
        /// <param name="deviceId"> DevicId WEB клиента</param>
        /// <param name="body"> Сообщение </param>
        /// <param name="taskId"> Id задачи </param>
        /// <returns></returns>
        public Task<string> SendWebAsync(string deviceId, string body,int taskId)
        {
            // The config file name is resolved against the application base directory;
            // Path.Combine throws if it is null.
            string FirebaseJson = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, FireBaseWebConfigFile);
                
            if (File.Exists(FirebaseJson))
            {
                // Credentials are read only when the default app is first created, so a later
                // change to the file has no effect until restart.
                if (FirebaseApp.DefaultInstance == null)
                {
                    FirebaseApp.Create(new AppOptions
                    {

                        Credential = GoogleCredential.FromFile(FirebaseJson)
                    });

                }
                var message = new Message()
                {

                    Token = deviceId,
                    Data = new System.Collections.Generic.Dictionary<string, string>()
                    {
                        {"TaskId",taskId.ToString() }
                    },
                    Notification = new Notification()
                    {
                        Title = "AlraNix",
                        Body = body
                    },
                    Webpush = new WebpushConfig
                    {
                        Notification = new WebpushNotification()
                        {
                            Icon = "favicon.ico",
                         
                            CustomData = new System.Collections.Generic.Dictionary<string, object>()
                            {
                                {"click_action", $"task/view/{taskId}" }
                            }
                        }
                    }
                };

                // The returned task yields the message id that Firebase sends back.
                return FirebaseMessaging.DefaultInstance.SendAsync(message);
            }
            else
            {
                // A missing file gives null instead of a task, so callers must check the result
                // before awaiting it.
                return null;
            }
        }
    }
}

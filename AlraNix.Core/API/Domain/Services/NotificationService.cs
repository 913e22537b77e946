/*
 * Queues an email-style message as one stored Notification row per recipient; it does not send
 * anything itself. Send checks that recipients, subject and body are filled in, reads each
 * uploaded file into memory once, splits the recipient list, and saves a Notification carrying the
 * same attachments for each address.
 */
using AlraNix.API.Domain.Models.Edits;
using AlraNix.Domain.Models;
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AlraNix.API.Domain.Services
{
    public class NotificationService : BaseService, INotificationService
    {
        public void Send(AlraNixDataContext dc, HttpRequest httpRequest, NotificationEdit notificationEdit)
        {
            if (string.IsNullOrEmpty(notificationEdit.Recipients) || string.IsNullOrEmpty(notificationEdit.Subject) ||
                string.IsNullOrEmpty(notificationEdit.Body))
            {
                throw new Exception("Поля \"Получатель(и)\", \"Тема письма\", \"Тело письма\" обязательны для заполнения.");
            }

            // Attachments are keyed by file name, so two uploads with the same name make Add
            // throw. A null Files collection counts as empty, and null or zero-length files are
            // skipped.
            var attachments = new Dictionary<string, byte[]>();
            foreach (var file in notificationEdit.Files ?? new FormFileCollection())
            {
                if (file != null && file.Length > 0)
                {
                    using (var binaryReader = new BinaryReader(file.OpenReadStream()))
                    {
                        var data = binaryReader.ReadBytes((int)file.Length);
                        attachments.Add(file.FileName, data);
                    }
                }
            }

            // Commas count as semicolons and empty entries are dropped, so "a@x,b@x;;c@x" gives
            // three recipients. Entries are not trimmed, so "a@x; b@x" keeps the leading space.
            foreach (string recipient in notificationEdit.Recipients.Replace(",", ";").Split(';').Where(r => !string.IsNullOrEmpty(r)))
            {
                Notification notification = new Notification
                {
                    Recipient = recipient,
                    Subject = notificationEdit.Subject,
                    Body = notificationEdit.Body,
                    InsertDate = DateTime.Now,
                    IsSms = false
                };

                foreach (var attachment in attachments)
                {
                    notification.NotificationAttachments.Add(new NotificationAttachment
                    {
                        Data = attachment.Value,
                        FileName = attachment.Key
                    });
                }

                dc.Notifications.Add(notification);
                // Saving inside the loop means recipients handled before a failing submit stay
                // stored.
                dc.SubmitChanges();
            }
        }
    }
}

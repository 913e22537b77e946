/*
 * Builds a mail carrying a user's profile card and the supplied password, addressed to that user's
 * own email. It takes the UserProfile template and resolves the same user-then-company service
 * desk path as the other mails. It substitutes profile fields into the message only, and the
 * template subject is used unchanged.
 */
using AlraNix.Common;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Helpers;
using AlraNix.Mvc.Infrastructure;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Http.Features;
using System;
using System.Linq;
using System.Net.Http;

namespace AlraNix.Domain.Notifications
{
        /// <summary>
        /// Почтовое уведомление с карточкой пользователя
        /// </summary>
        public class NotificationCardUserMail
        {
                /// <summary>
                /// Почтовый адрес
                /// </summary>
                public string Recipient = string.Empty;
                /// <summary>
                /// Тема письма
                /// </summary>
                public string Subject = string.Empty;
                /// <summary>
                /// Тело письма
                /// </summary>
                public string Body = string.Empty;

                /// <summary>
                /// Создать экземпляр класса
                /// </summary>
                /// <param name="dc">Контекст данных</param>
                /// <param name="user">Пользователь, получивший уведомление</param>
                /// <param name="password">Пароль пользователя</param>
                public NotificationCardUserMail(AlraNixDataContext dc, User user, string password)
                {
                        // First throws InvalidOperationException when no UserProfile template
                        // exists.
                        var tmpl = dc.NotificationTemplates.First(nt => nt.TypeId == (int)NotificationType.UserProfile);
                        // Runs before Subject and Message are read below.
                        tmpl.InitTextForCurrentLanguage();

                        string serviceDeskPath = "";
                        string groupServiceDeskPath = user.Company.ServiceDeskPath;
                        string userServiceDeskPath = user.ServiceDeskPath;

                        // User path first, then company path; if both are empty, %path% is
                        // replaced by an empty string.
                        if (!string.IsNullOrEmpty(userServiceDeskPath))
                                serviceDeskPath = userServiceDeskPath;
                        else if (!string.IsNullOrEmpty(groupServiceDeskPath))
                                serviceDeskPath = groupServiceDeskPath;

                        // Trailing slashes are stripped, so a path of "host/sd/" is inserted as
                        // "host/sd".
                        serviceDeskPath = serviceDeskPath.Trim().TrimEnd('/');

                        // Each Replace works on the result of the previous one, case-sensitively,
                        // and a null field value removes its placeholder.
                        var message = tmpl.Message.Replace("%path%", serviceDeskPath);
                        message = message.Replace("%username%", user.Name);
                        message = message.Replace("%user%", user.Login);
                        message = message.Replace("%email%", user.Email);
                        message = message.Replace("%position%", user.Position);
                        message = message.Replace("%phone%", user.Phone);
                        message = message.Replace("%mobilephone%", user.MobilePhone);
                        // user.Company and user.Role are dereferenced directly and must be loaded
                        // and non-null.
                        message = message.Replace("%company%", user.Company.Name);
                        message = message.Replace("%username%", user.Name);
                        message = message.Replace("%systemrole%", user.Role.Name);
                        message = message.Replace("%comments%", user.Comments);
                        // The password supplied by the caller goes into the body as given.
                        message = message.Replace("%password%", password);

                        // Placeholders in the subject are not replaced.
                        Subject = tmpl.Subject;
                        Body = message;
                        Recipient = user.Email;
                }
        }
}

/*
 * Builds the recipient, subject and body of a mail telling a user that an asset changed owner. The
 * constructor loads the previous owner and the ChangeOwner template, then takes the template text
 * in the recipient's language. It picks a service desk base path and passes subject and message
 * through the same placeholder replacement. If no template exists, it returns early and all three
 * fields keep their empty-string defaults.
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
using System.ComponentModel;
using System.Linq;
using System.Net.Http;

namespace AlraNix.Domain.Notifications
{
        /// <summary>
        /// Почтовое уведомление о смене владельца актива.
        /// </summary>
        public class NotificationAssetMail
        {
                /// <summary>
                /// Почтовый адрес.
                /// </summary>
                public string Recipient = string.Empty;
                /// <summary>
                /// Тема письма.
                /// </summary>
                public string Subject = string.Empty;
                /// <summary>
                /// Тело письма.
                /// </summary>
                public string Body = string.Empty;

                /// <summary>
                /// Создать экземпляр класса.
                /// </summary>
                /// <param name="dc">Контекст данных.</param>
                /// <param name="asset">Актив.</param>
                /// <param name="oldOwnerId">Id владельца актива до изменения.</param>
                /// <param name="user">Пользователь, получивший уведомление.</param>
                public NotificationAssetMail(AlraNixDataContext dc, Asset asset, int? oldOwnerId, User user)
                {
                        // When oldOwnerId is null, no Id equals it, so oldOwner is null and
                        // %oldowner% is filled with an empty string.
                        var oldOwner = dc.Users.FirstOrDefault(s => s.Id == oldOwnerId);

                        // FirstOrDefault lets a missing template end construction quietly, where
                        // the other mails use First and throw.
                        var tmpl = dc.NotificationTemplates.FirstOrDefault(nt => nt.TypeId == (int)NotificationType.ChangeOwner);
                        if (tmpl == null)
                                return;

                        // In the recipient's language, as the task mails are, not in the editor's.
                        var language = user.GetLanguage(dc);
                        // The localized text is written back onto the template object's Subject
                        // and Message, which are the properties read further down.
                        tmpl.Subject = tmpl.SubjectXml.GetCurrentLanguageText(language);
                        tmpl.Message = tmpl.MessageXml.GetCurrentLanguageText(language);

                        // The user's own path wins over the company's; if both are empty the path
                        // stays empty.
                        string serviceDeskPath = "";
                        string groupServiceDeskPath = user.Company.ServiceDeskPath;
                        string userServiceDeskPath = user.ServiceDeskPath;

                        if (!string.IsNullOrEmpty(userServiceDeskPath))
                                serviceDeskPath = userServiceDeskPath;
                        else if (!string.IsNullOrEmpty(groupServiceDeskPath))
                                serviceDeskPath = groupServiceDeskPath;

                        // Surrounding spaces and every trailing slash are removed, so a path of
                        // "host/sd// " becomes "host/sd".
                        serviceDeskPath = serviceDeskPath.Trim().TrimEnd('/');

                        // The subject's placeholders are filled as the body's.
                        Subject = ReplacePlaceholders(tmpl.Subject, asset, oldOwner, serviceDeskPath);
                        // Recipient is set last, so an early return leaves it empty.
                        Body = ReplacePlaceholders(tmpl.Message, asset, oldOwner, serviceDeskPath);
                        Recipient = user?.Email;
                }

                /// <summary>
                /// Replaces each placeholder with plain case-sensitive string.Replace. No token is
                /// a substring of another, so the order does not change the result. A null
                /// InventoryNumber or Comment removes its placeholder.
                /// </summary>
                private static string ReplacePlaceholders(string message, Asset asset, User oldOwner, string serviceDeskPath)
                {
                        message = message.Replace("%path%", serviceDeskPath);
                        message = message.Replace("%assetid%", asset.Id.ToString());
                        message = message.Replace("%owner%", asset.Owner?.Name ?? "");
                        message = message.Replace("%oldowner%", oldOwner?.Name ?? "");
                        message = message.Replace("%inventorynumber%", asset.InventoryNumber);
                        message = message.Replace("%comment%", asset.Comment);
                        message = message.Replace("%editor%", asset.Editor?.Name ?? "");
                        return message;
                }
        }
}

/*
 * Builds a mail reporting that a satisfaction questionnaire with a low mark was created, with a
 * link to a filtered questionnaire report. It sets the current thread's culture from the
 * DefaultLanguage setting, falling back to "ru". If the address matches a user with
 * CurrentLanguage set, that user's language replaces it. The user's path, then the company's, or
 * else a setting-based path, becomes the link base. The culture stays set on the thread after the
 * constructor returns.
 */
using System;
using AlraNix.Common;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Helpers;
using System.Linq;
using AlraNix.Mvc.Infrastructure;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Http.Features;
using System.Net.Http;

namespace AlraNix.Domain.Notifications
{
        /// <summary>
        /// Почтовое уведомление о создании анкеты удовлетворенности с низкой оценкой
        /// </summary>
        public class NotificationLowQuestionnaireMark
        {
                /// <summary>
                /// Почтовый адрес
                /// </summary>
                public string Recipient = "";
                /// <summary>
                /// Тема письма
                /// </summary>
                public string Subject = "";
                /// <summary>
                /// Тело письма
                /// </summary>
                public string Body = "";

                /// <summary>
                /// Создать экземпляр класса
                /// </summary>
                /// <param name="dc">Контекст данных</param>
                /// <param name="email">Почтовый адрес получателя</param>
                /// <param name="taskId">Заявка</param>
                /// <param name="questionnaireId">Анкета</param>
                public NotificationLowQuestionnaireMark(AlraNixDataContext dc,string email, int taskId,  int questionnaireId)
                {
                        // First throws InvalidOperationException when no LowQuestionnaireMark
                        // template exists.
                        var tmpl = dc.NotificationTemplates.First(nt => nt.TypeId == (int)NotificationType.LowQuestionnaireMark);

                        // Both sides are lower-cased, so the address matches regardless of letter
                        // case. If several users match, the first is taken.
                        var user = dc.Users.FirstOrDefault(x => x.Email.ToLower() == email.ToLower());

                        var settings = dc.Settings.FirstOrDefault(s => s.Key == "DefaultLanguage");
                        var settingsLanguage = settings != null ? settings.Value : "ru";

                        // The culture is set before the template text and the link caption are
                        // taken below.
                        System.Threading.Thread.CurrentThread.CurrentCulture =
                                                System.Globalization.CultureInfo.CreateSpecificCulture(settingsLanguage);
                        System.Threading.Thread.CurrentThread.CurrentUICulture =
                                                System.Globalization.CultureInfo.CreateSpecificCulture(settingsLanguage);

                        string serviceDeskPath=string.Empty;

                        if (user != null)
                        {
                                // Without a stored CurrentLanguage, the DefaultLanguage culture
                                // set above stays in effect.
                                if (!string.IsNullOrEmpty(user.CurrentLanguage))
                                {
                                        System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.CreateSpecificCulture(user.GetLanguage(dc));
                                        System.Threading.Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.CreateSpecificCulture(user.GetLanguage(dc));
                                }

                                // user.Company is dereferenced directly and must be loaded and
                                // non-null.
                                string groupServiceDeskPath = user.Company.ServiceDeskPath;
                                string userServiceDeskPath = user.ServiceDeskPath;

                                if (!string.IsNullOrEmpty(userServiceDeskPath))
                                        serviceDeskPath = userServiceDeskPath;
                                else if (!string.IsNullOrEmpty(groupServiceDeskPath))
                                        serviceDeskPath = groupServiceDeskPath;
                        }
                        else//Если заявка создалась из почты то ссылка на систему будет из настроек
                        {
                                // Takes the first setting whose key contains "SystemPath"
                                // anywhere, not only an exact match. With none found, the path is
                                // empty.
                                var settingsPath = dc.Settings.FirstOrDefault(s => s.Key.IndexOf("SystemPath") > -1);
                                serviceDeskPath = settingsPath != null ? settingsPath.Value : "";
                        }

                        // Unlike the other mails, a trailing slash is ensured because the link
                        // format appends the report route directly. An empty path becomes "/".
                        if (!serviceDeskPath.EndsWith("/"))
                                serviceDeskPath += "/";

                        // Called only after the culture is settled.
                        tmpl.InitTextForCurrentLanguage();

                        string body = tmpl.Message;

                        // With path "host/", taskId 42 and questionnaireId 7, the href is
                        // "host/questionnairetaskreport.ivp/list?reset=true&tb_taskid=42&tb_questionnaire_field=7".
                        // The caption comes from the resource, with the given Russian default.
                        string linkForFilter = string.Format("<a href=\"{0}questionnairetaskreport.ivp/list?reset=true&tb_taskid={1}&tb_questionnaire_field={2}\">{3}</a>",
                                serviceDeskPath, taskId, questionnaireId, ResourceHelper.GeneralResource("Notificationrule", "TaskQuestionnaireSatisfaction", "Анкета удовлетворенности по заявкам"));

                        // Only the body is processed, and the subject is used as stored.
                        body=body.Replace("%lowquestionnairemark%", linkForFilter);

                   
                        Subject = tmpl.Subject;
                        Body = body;
                        // Recipient is the address passed in, not the matched user's stored email.
                        Recipient = email;
                }
        }
}

using AlraNix.Common.Helpers;
using AlraNix.Domain.Mail;
using AlraNix.Domain.Models;

using System.Linq;
using System.Text.RegularExpressions;

namespace AlraNix.Domain.Notifications
{
    /// <summary>
    /// Класс для формирования стандартного уведомления об ошибке создания Change.
    /// </summary>
    public class NotificationNonCreateTask
    {
        /// <summary>
        /// Start empty so a caller reading the fields never sees null, though the constructor
        /// always overwrites all three.
        /// </summary>
        public string Recipient = string.Empty;
        public string Subject = string.Empty;
        public string Body = string.Empty;

        /// <summary>
        /// Метод формирует тему, текст и получателя письма об ошибке создания Change.<br/>
        /// Получателем письма будет отправитель письма, указанного в переменной "email".<br/>
        /// Письмо формируется из шаблона уведомления с Id, указанным в переменной "templateId".
        /// </summary>
        /// <param name="dc">Контекст базы данных.</param>
        /// <param name="errorMessage">Причина ошибки.</param>
        /// <param name="email">Письмо, по которому не удалось создать Change.</param>
        /// <param name="templateId">Id шаблона уведомления.</param>
        public NotificationNonCreateTask(AlraNixDataContext dc, string errorMessage, ElvetixMimeMessage email, int templateId)
        {
            // First throws when no template has this Id, so the constructor fails rather than
            // build an empty letter.
            NotificationTemplate template = dc.NotificationTemplates.First(nt => nt.Id == templateId);
            template.InitTextForCurrentLanguage();

            var templateMessage = template.Message;
            var templateSubject = template.Subject;
            string letterMessage = templateMessage
                .Replace("%reason%", errorMessage)
                .Replace("%subject%", FormatHelper.GetFirstSubstring(email.Subject, 100))
                .Replace("%user%", email.FromDisplayName);
            // Strips any placeholder left unfilled, such as an unknown %name%. Runs after the
            // known replacements, or it would erase them too. Non-greedy, so "%a% text %b%" keeps
            // " text ".
            letterMessage = Regex.Replace(letterMessage, "%.*?%", string.Empty);

            string letterSubject = templateSubject
                .Replace("%reason%", errorMessage)
                .Replace("%subject%", FormatHelper.GetFirstSubstring(email.Subject, 100))
                .Replace("%user%", email.FromDisplayName);
            letterSubject = Regex.Replace(letterSubject, "%.*?%", string.Empty);

            Subject = letterSubject;
            Body = letterMessage;
            // The reply goes back to the sender of the failed message.
            Recipient = email.FromEmail;
        }
    }
}

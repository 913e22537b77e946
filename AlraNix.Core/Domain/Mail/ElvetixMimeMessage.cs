/*
 * Wraps a MimeKit MimeMessage to expose its sender, recipients, subject, priority and a received
 * date, converting both ways without copying the wrapped message.
 */
using MimeKit;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlraNix.Domain.Mail
{
    public class ElvetixMimeMessage
    {
        MimeMessage message;
        public ElvetixMimeMessage()
        {
            message = new MimeMessage();
        }
        public ElvetixMimeMessage(MimeMessage message)
        {
            this.message = message;
        }

        /// <summary>
        /// Only the first plain mailbox in From is used; group addresses are skipped, and the
        /// result is null when none exists.
        /// </summary>
        public MailboxAddress From => message.From.OfType<MailboxAddress>().FirstOrDefault();
        public string FromEmail => From?.Address ?? "";
        public string FromDisplayName => From?.Name ?? "";
        public string Subject { get => message.Subject; set => message.Subject = value; }
        public MessagePriority Priority { get => message.Priority; set => message.Priority = value; }
        public DateTime DateReceived
        {
            get
            {
                // The Date header is the starting point, with the current time used when that
                // header is unset.
                var maxValue = message.Date.LocalDateTime > DateTime.MinValue ? message.Date.LocalDateTime : DateTime.Now;
                if (DateTime.TryParse(message.Headers[HeaderId.Received], out DateTime messageReceived) && messageReceived != DateTime.MinValue)
                {
                    // The later of the two wins: a Date of 10:00 and a parsed Received of 10:05
                    // give 10:05.
                    maxValue = messageReceived > maxValue ? messageReceived : maxValue;
                }

                return maxValue;
            }
        }

        public IEnumerable<MailboxAddress> To => message.To.OfType<MailboxAddress>();

        public static implicit operator ElvetixMimeMessage(MimeMessage message) => new ElvetixMimeMessage(message);
        /// <summary>
        /// The wrapper hands back its own MimeMessage instance, so changes made through either
        /// reference are shared.
        /// </summary>
        public static implicit operator MimeMessage(ElvetixMimeMessage message) => message.message;
    }
}

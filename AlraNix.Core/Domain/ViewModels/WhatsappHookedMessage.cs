/*
 * The payload of an incoming WhatsApp webhook: a list of messages, each with ids, chat data,
 * timestamp, type, status, text or content link, author and echo flag. An optional test flag is
 * included.
 */
using System;
using System.Collections.Generic;

namespace AlraNix.Domain.ViewModels
{
    public class WhatsappHookedMessage
    {
        /// <summary>
        /// Not initialized, so it is null when the payload has no messages.
        /// </summary>
        public List<WhatsappMessage> Messages { get; set; }

        /// <summary>
        ///  need for passing integration check in the Modulbank
        /// </summary>
        public bool? test { get; set; }
    }

    public class WhatsappMessage
    {
        public string MessageId { get; set; }
        public string ChannelId { get; set; }
        public string ChatType { get; set; }
        public string ChatId { get; set; }
        public DateTime DateTime { get; set; }
        public string Type { get; set; }
        public string Status { get; set; }
        public string Text { get; set; }
        public string ContentUri { get; set; }

        public string AuthorName { get; set; }
        public bool IsEcho { get; set; }

        /// <summary>
        /// A nested type holding only the contact's name.
        /// </summary>
        public WhatsappMessageContact Contact { get; set; }

        /// <summary>
        /// Typed as object, so any shape deserializes into it without mapping.
        /// </summary>
        public object quotedMessage { get; set; }

        public class WhatsappMessageContact
        {
            public string Name { get; set; }
        }
    }
}

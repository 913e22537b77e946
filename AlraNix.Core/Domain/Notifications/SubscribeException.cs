/*
 * Exception carrying the same error in Russian and English, plus the event log type to record it
 * under. The base constructor gets no message, so the localized texts exist only in these
 * properties.
 */
using System;

namespace AlraNix.Domain.Notifications
{
    public class SubscribeException : Exception
    {
        public string ExceptionMessageRu { get; private set; }
        public string ExceptionMessageEn { get; private set; }
        public EventLogType EventLogType { get; private set; }

        public SubscribeException(string messageRu, string messageEn, EventLogType type)
        {
            ExceptionMessageEn = messageEn;
            ExceptionMessageRu = messageRu;

            EventLogType = type;
        }
    }
}

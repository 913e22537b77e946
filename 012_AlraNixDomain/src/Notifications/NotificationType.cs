namespace AlraNix.Domain.Notifications
{
    /// <summary>
    /// NotificationTemplate.TypeId values; the first five match NotificationTemplateType.
    /// </summary>
    public enum NotificationType
    {
        Email = 1,
        Sms = 2,
        Push = 3,
        Telegram = 4,
        Whatsapp = 5,
        NewUser = 6,
        UserProfile = 7,
        ChangeOwner = 8,
        LowQuestionnaireMark = 9,
        NewScheduleChangeConfirm = 10,
        /// <summary>Request form sent by mail; the only type the editor creates that companies can pick as query templates.</summary>
        EmailRequest = 11,
        QueryForm = EmailRequest,
        NotificationMessage = Email,
        SmsMessage = Sms
    }
}

using AlraNix.Domain.Models;

namespace AlraNix.Domain.Notifications
{
    /// <summary>
    /// NotificationTemplate.TypeId values, numbered as TemplateType; Telegram and Whatsapp, which TemplateType has not, take their own numbers.
    /// </summary>
    public enum NotificationType
    {
        Email = (int)TemplateType.TaskNotification,
        Sms = (int)TemplateType.SMS,
        Push = (int)TemplateType.Push,
        Telegram = 18,
        Whatsapp = 19,
        NewUser = (int)TemplateType.NewUser,
        UserProfile = (int)TemplateType.UserCard,
        ChangeOwner = (int)TemplateType.AssetNotification,
        LowQuestionnaireMark = (int)TemplateType.LowQuestionnaireMark,
        NewScheduleChangeConfirm = (int)TemplateType.ScheduleConfirmed,
        /// <summary>Request form sent by mail; the only type the editor creates that companies can pick as query templates.</summary>
        EmailRequest = (int)TemplateType.ExternalCompany,
        QueryForm = EmailRequest,
        NotificationMessage = Email,
        SmsMessage = Sms
    }
}

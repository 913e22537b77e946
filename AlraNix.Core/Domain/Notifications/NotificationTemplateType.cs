/*
 * Channels a notification template can target, numbered 1 to 5: email, SMS, push, Telegram and
 * WhatsApp.
 */
namespace AlraNix.Domain.Notifications
{
    public enum NotificationTemplateType
    {
        Email = 1,
        Sms = 2,
        Push = 3,
        Telegram = 4,
        Whatsapp = 5,
    }
}

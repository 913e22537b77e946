/*
 * Chooses which attachments a notification template carries: all of them, or only the new ones.
 */
namespace AlraNix.Domain.Models
{
    public enum NotificationTemplateAttachmentType
    {
        All,
        OnlyNew
    }
}

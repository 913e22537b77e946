using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models;

[Table("NotificationRuleTemplate")]
public class NotificationRuleTemplate : EntityBase, IEntity
{
    [Key]
    public int Id { get; set; }
    public int RuleId { get; set; }
    public string Event { get; set; }
    public int? NotificationStatusId { get; set; }
    public int? TemplateId { get; set; }
    public int? SMSTemplateId { get; set; }
    public int? PushTemplateId { get; set; }
    public int? TelegramTemplateId { get; set; }
    public int? WhatsappTemplateId { get; set; }
    [ForeignKey("RuleId")]
    [InverseProperty("NotificationRuleTemplates")]
    public virtual NotificationRule NotificationRule { get; set; }
    [ForeignKey("NotificationStatusId")]
    [InverseProperty("NotificationRuleTemplates")]
    public virtual Status Status { get; set; }
    [ForeignKey("TemplateId")]
    public virtual NotificationTemplate NotificationTemplate { get; set; }
    [ForeignKey("SMSTemplateId")]
    public virtual NotificationTemplate NotificationTemplateSms { get; set; }
    [ForeignKey("PushTemplateId")]
    public virtual NotificationTemplate NotificationTemplatePush { get; set; }
    [ForeignKey("TelegramTemplateId")]
    public virtual NotificationTemplate NotificationTemplateTelegram { get; set; }
    [ForeignKey("WhatsappTemplateId")]
    public virtual NotificationTemplate NotificationTemplateWhatsapp { get; set; }
    public NotificationRuleTemplate CopyObject() => new NotificationRuleTemplate { Event = Event, NotificationStatusId = NotificationStatusId, TemplateId = TemplateId, SMSTemplateId = SMSTemplateId, PushTemplateId = PushTemplateId, TelegramTemplateId = TelegramTemplateId, WhatsappTemplateId = WhatsappTemplateId };
}

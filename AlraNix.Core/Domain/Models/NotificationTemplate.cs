using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Xml.Linq;
using AlraNix.Common.Domain;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models.Base;
using Microsoft.EntityFrameworkCore;
using AlraNix.Helpers;

namespace AlraNix.Domain.Models;

[Table("NotificationTemplate")]
public class NotificationTemplate : EntityBase, IEntity
{
    /// <summary>Template kinds by TypeId.</summary>
    public enum NotificationType { NotificationMessage = (int)TemplateType.TaskNotification, SmsMessage = (int)TemplateType.SMS }
    [Key]
    public int Id { get; set; }
    public int TypeId { get; set; }
    public int SortOrder { get; set; }
    public bool isDefault { get; set; }
    public bool CutMessage { get; set; }
    public bool SetAttachment { get; set; }
    public int AttachmentType { get; set; }
    [Column("NameXml", TypeName = "xml")]
    public string NameXmlMapped { get; set; }
    [NotMapped]
    public XElement NameXml { get => NameXmlMapped.ToXml(); set => NameXmlMapped = value?.ToString(); }
    [Column("SubjectXml", TypeName = "xml")]
    public string SubjectXmlMapped { get; set; }
    [NotMapped]
    public XElement SubjectXml { get => SubjectXmlMapped.ToXml(); set => SubjectXmlMapped = value?.ToString(); }
    [Column("MessageXml", TypeName = "xml")]
    public string MessageXmlMapped { get; set; }
    [NotMapped]
    public XElement MessageXml { get => MessageXmlMapped.ToXml(); set => MessageXmlMapped = value?.ToString(); }
    [NotMapped]
    public string Name { get; set; }
    [NotMapped]
    public string Subject { get; set; }
    [NotMapped]
    public string Message { get; set; }
    public override void OnLoaded() => Name = NameXml.GetCurrentLanguageText();
    /// <summary>Fills Subject and Message with the text of the current language.</summary>
    public void InitTextForCurrentLanguage()
    {
        Subject = SubjectXml.GetCurrentLanguageText();
        Message = MessageXml.GetCurrentLanguageText();
    }
}

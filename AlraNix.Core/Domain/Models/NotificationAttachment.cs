using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models;

[Table("NotificationAttachment")]
public class NotificationAttachment : EntityBase, IEntity
{
    [Key]
    public int Id { get; set; }
    public int NotificationId { get; set; }
    public string FileName { get; set; }
    public byte[] Data { get; set; }
    [ForeignKey("NotificationId")]
    public virtual Notification Notification { get; set; }
}

using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models;

[Table("Notification")]
public class Notification : EntityBase, IEntity
{
    [Key]
    public int Id { get; set; }
    public string Recipient { get; set; }
    public string Subject { get; set; }
    public string Title { get; set; }
    public string Body { get; set; }
    public string EmailFrom { get; set; }
    public DateTime InsertDate { get; set; }
    public DateTime? SentDate { get; set; }
    public DateTime? DeadlineDate { get; set; }
    public DateTime? ReactionDate { get; set; }
    public bool? IsSent { get; set; }
    public bool IsSms { get; set; }
    public int? TaskId { get; set; }
    public int? SmtpId { get; set; }
    [InverseProperty("Notification")]
    public virtual ICollection<NotificationAttachment> NotificationAttachments { get; set; } = new HashSet<NotificationAttachment>();
}

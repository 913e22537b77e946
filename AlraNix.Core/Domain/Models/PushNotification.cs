using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models;

[Table("PushNotification")]
public class PushNotification : EntityBase, IEntity
{
    [Key]
    public int Id { get; set; }
    public string Message { get; set; }
    public int? Badge { get; set; }
    public int TaskId { get; set; }
    public DateTime InsertDate { get; set; }
    public DateTime? SentDate { get; set; }
    public int Status { get; set; }
    /// <summary>Status values of a push, as stored numbers.</summary>
    public static class PushStatus
    {
        public const int New = (int)PushNotificationStatus.New, InProcessing = (int)PushNotificationStatus.InProcessing, IsComplete = (int)PushNotificationStatus.IsComplete, Blocked = (int)PushNotificationStatus.Blocked;
    }
    [InverseProperty("PushNotification")]
    public virtual ICollection<PushNotificationDevice> PushNotificationDevices { get; set; } = new HashSet<PushNotificationDevice>();
}

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models;

[Table("PushNotificationDevice")]
public class PushNotificationDevice : EntityBase, IEntity
{
    [Key]
    public int Id { get; set; }
    public int PushNotificationId { get; set; }
    public int UserDeviceId { get; set; }
    public int Status { get; set; }
    [ForeignKey("PushNotificationId")]
    public virtual PushNotification PushNotification { get; set; }
    [ForeignKey("UserDeviceId")]
    public virtual UserDevice UserDevice { get; set; }
}

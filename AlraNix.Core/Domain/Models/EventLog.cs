using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models;

[Table("EventLog")]
public class EventLog : EntityBase, IEntity
{
    [Key]
    public int Id { get; set; }
    public DateTime Date { get; set; }
    public int TypeId { get; set; }
    public string Name_RU { get; set; }
    public string Name_EN { get; set; }
    public string Description_RU { get; set; }
    public string Description_EN { get; set; }
    [NotMapped]
    public string TypeName => Enum.IsDefined(typeof(EventLogType), TypeId) ? ((EventLogType)TypeId).ToString() : TypeId.ToString();
}

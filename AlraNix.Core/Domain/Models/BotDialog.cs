using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models;

[Table("BotDialog")]
public class BotDialog : EntityBase, IEntity
{
    [Key]
    public int Id { get; set; }
    public int BotAccountId { get; set; }
    public int UserId { get; set; }
    public int? TaskId { get; set; }
    public string ChatId { get; set; }
    public DateTime LastMessageDate { get; set; }
    [ForeignKey("BotAccountId")]
    public virtual BotAccount BotAccount { get; set; }
}

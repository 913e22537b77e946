using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models;

[Table("BotCacheMessage")]
public class BotCacheMessage : EntityBase, IEntity
{
    [Key]
    public int Id { get; set; }
    public int BotAccountId { get; set; }
    public string ChatId { get; set; }
    public string Message { get; set; }
    public DateTime Created { get; set; }
}

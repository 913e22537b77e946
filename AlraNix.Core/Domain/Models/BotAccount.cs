using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;
using AlraNix.Domain.Enums;
using AlraNix.Domain.ViewModels;

namespace AlraNix.Domain.Models;

[Table("BotAccount")]
public class BotAccount : EntityBase, IEntity, IBotAccount
{
    [Key]
    public int Id { get; set; }
    public string Name { get; set; }
    public string BotName { get; set; }
    public BotTypeEnum BotType { get; set; }
    public string Token { get; set; }
    public Guid SecretKey { get; set; }
    public bool Disabled { get; set; }
    public bool Hooked { get; set; }
    public bool CreateFromUnregUsers { get; set; }
    public string StartDescription { get; set; }
    public int? CompanyId { get; set; }
    public int? RoleId { get; set; }
    public int? DefaultUserId { get; set; }
    [ForeignKey("CompanyId")]
    public virtual Company Company { get; set; }
    [ForeignKey("RoleId")]
    public virtual Role Role { get; set; }
    [ForeignKey("DefaultUserId")]
    public virtual User DefaultUser { get; set; }
    [InverseProperty("BotAccount")]
    public virtual ICollection<BotRuleBotAccount> BotRuleBotAccounts { get; set; } = new HashSet<BotRuleBotAccount>();
}

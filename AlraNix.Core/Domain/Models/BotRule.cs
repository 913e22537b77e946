using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;
using AlraNix.Domain.ViewModels;

namespace AlraNix.Domain.Models;

[Table("BotRule")]
public class BotRule : EntityBase, IEntity, IBotRule
{
    [Key]
    public int Id { get; set; }
    public int Weight { get; set; }
    public int ServiceId { get; set; }
    public int? TaskTypeId { get; set; }
    public int StatusId { get; set; }
    public int? PriorityId { get; set; }
    public int? ScheduleId { get; set; }
    [ForeignKey("ServiceId")]
    public virtual Service Service { get; set; }
    [ForeignKey("TaskTypeId")]
    public virtual TaskType TaskType { get; set; }
    [ForeignKey("StatusId")]
    public virtual Status Status { get; set; }
    [ForeignKey("PriorityId")]
    public virtual Priority Priority { get; set; }
    [ForeignKey("ScheduleId")]
    public virtual Schedule Schedule { get; set; }
    [InverseProperty("BotRule")]
    public virtual ICollection<BotRuleBotAccount> BotRuleBotAccounts { get; set; } = new HashSet<BotRuleBotAccount>();
    [InverseProperty("BotRule")]
    public virtual ICollection<BotRuleCategory> BotRuleCategories { get; set; } = new HashSet<BotRuleCategory>();
    [InverseProperty("BotRule")]
    public virtual ICollection<BotRuleCompany> BotRuleCompanies { get; set; } = new HashSet<BotRuleCompany>();
    [InverseProperty("BotRule")]
    public virtual ICollection<BotRuleTag> BotRuleTags { get; set; } = new HashSet<BotRuleTag>();
    [InverseProperty("BotRule")]
    public virtual ICollection<BotRuleUser> BotRuleUsers { get; set; } = new HashSet<BotRuleUser>();
}

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models
{
    [Table("ServiceStatusRuleExecutor")]
    public class ServiceStatusRuleExecutor : EntityBase
    {
        [Key] public int Id { get; set; }
        public int RuleId { get; set; }
        public int? ExecutorId { get; set; }
        public int? ObserverId { get; set; }
        public int? ExecutorGroupId { get; set; }
        [ForeignKey("RuleId"), InverseProperty("ServiceStatusRuleExecutors")] public virtual ServiceStatusRule ServiceStatusRule { get; set; }
        [ForeignKey("ExecutorId")] public virtual User User { get; set; }
        [ForeignKey("ExecutorGroupId")] public virtual ExecutorGroup ExecutorGroup { get; set; }
    }
}

using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models
{
    [Table("ServiceStatusRule")]
    public class ServiceStatusRule : EntityBase
    {
        [Key] public int Id { get; set; }
        public int ServiceId { get; set; }
        public int StatusId { get; set; }
        public bool DeleteExecutors { get; set; }
        public bool DeleteObservers { get; set; }
        [ForeignKey("ServiceId"), InverseProperty("ServiceStatusRules")] public virtual Service Service { get; set; }
        [ForeignKey("StatusId"), InverseProperty("ServiceStatusRules")] public virtual Status Status { get; set; }
        [InverseProperty("ServiceStatusRule")] public virtual ICollection<ServiceStatusRuleExecutor> ServiceStatusRuleExecutors { get; set; } = new HashSet<ServiceStatusRuleExecutor>();
    }
}

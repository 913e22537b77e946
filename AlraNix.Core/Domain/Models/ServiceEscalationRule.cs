using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models
{
    [Table("ServiceEscalationRule")]
    public class ServiceEscalationRule : EntityBase
    {
        [Key] public int Id { get; set; }
        public int ServiceId { get; set; }
        public string Name { get; set; }
        public DateTime Created { get; set; }
        public bool FromBegining { get; set; }
        public bool Enable { get; set; }
        public int EventId { get; set; }
        public int? PriorityId { get; set; }
        public int TypeId { get; set; }
        public int ActionId { get; set; }
        public bool DropExecutor { get; set; }
        /// <summary>Minutes.</summary>
        public int? OverdueOnTime { get; set; }
        public float? OverdueInTime { get; set; }
        public int? MailTemplateId { get; set; }
        public int? SMSTemplateId { get; set; }
        [ForeignKey("ServiceId"), InverseProperty("ServiceEscalationRules")] public virtual Service Service { get; set; }
        [InverseProperty("ServiceEscalationRules")] public virtual ICollection<ServiceEscalationRuleUser> ServiceEscalationRuleUsers { get; set; } = new HashSet<ServiceEscalationRuleUser>();
    }
}

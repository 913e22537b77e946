using AlraNix.Common.Domain;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models
{
    [Table("ServiceLevel")]
    public class ServiceLevel : EntityBase, IEntity
    {
        [Key] public int Id { get; set; }
        [Required] public string Name { get; set; }
        public string Description { get; set; }
        public int SortOrder { get; set; }
        [InverseProperty("ServiceLevel")] public virtual ICollection<ServiceLevelFile> ServiceLevelFiles { get; set; } = new HashSet<ServiceLevelFile>();
        [InverseProperty("ServiceLevel")] public virtual ICollection<ServiceLevelPriority> ServiceLevelPriorities { get; set; } = new HashSet<ServiceLevelPriority>();
        [InverseProperty("ServiceLevel")] public virtual ICollection<ServiceLevelRule> ServiceLevelRules { get; set; } = new HashSet<ServiceLevelRule>();
    }
}

using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Domain.Models.Base;
using Microsoft.EntityFrameworkCore;

namespace AlraNix.Domain.Models
{
    [PrimaryKey(nameof(ServiceLevelId), nameof(PriorityId))]
    [Table("ServiceLevelPriority")]
    public class ServiceLevelPriority : EntityBase
    {
        public int ServiceLevelId { get; set; }
        public int PriorityId { get; set; }
        public int ReactionTime { get; set; }
        public int ResolutionTime { get; set; }
        [ForeignKey("ServiceLevelId"), InverseProperty("ServiceLevelPriorities")] public virtual ServiceLevel ServiceLevel { get; set; }
        [ForeignKey("PriorityId")] public virtual Priority Priority { get; set; }
    }
}

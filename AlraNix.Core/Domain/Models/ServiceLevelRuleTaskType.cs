using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Domain.Models.Base;
using Microsoft.EntityFrameworkCore;

namespace AlraNix.Domain.Models
{
    [PrimaryKey(nameof(ServiceLevelRuleId), nameof(TaskTypeId))]
    [Table("ServiceLevelRuleTaskType")]
    public class ServiceLevelRuleTaskType : EntityBase
    {
        public int ServiceLevelRuleId { get; set; }
        public int TaskTypeId { get; set; }

        [ForeignKey("ServiceLevelRuleId"), InverseProperty("ServiceLevelRuleTaskTypes")] public virtual ServiceLevelRule ServiceLevelRule { get; set; }
        [ForeignKey("TaskTypeId")] public virtual TaskType TaskType { get; set; }
    }
}

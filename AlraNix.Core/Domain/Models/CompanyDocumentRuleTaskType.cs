using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models
{
    [Table("CompanyDocumentRuleTaskType")]
    public class CompanyDocumentRuleTaskType : EntityBase
    {
        [Key] public int Id { get; set; }
        public int CompanyDocumentRuleId { get; set; }
        public int? TaskTypeId { get; set; }
        public bool IsNoneTaskType { get; set; }
        public int? Count { get; set; }
        public int PeriodTypeId { get; set; }
        [ForeignKey("CompanyDocumentRuleId"), InverseProperty("CompanyDocumentRuleTaskTypes")] public virtual CompanyDocumentRule CompanyDocumentRule { get; set; }
        [ForeignKey("TaskTypeId")] public virtual TaskType TaskType { get; set; }
        /// <summary>True if the line covers tasks of this type (null or 0: task without a type).</summary>
        public bool Matches(int? taskTypeId) => TaskTypeId.HasValue ? TaskTypeId == taskTypeId : !IsNoneTaskType || (taskTypeId ?? 0) == 0;
    }
}

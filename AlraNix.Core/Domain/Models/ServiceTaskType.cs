using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models
{
    [Table("ServiceTaskType")]
    public class ServiceTaskType : EntityBase
    {
        [Key] public int Id { get; set; }
        public int ServiceId { get; set; }
        public int TaskTypeId { get; set; }
        [ForeignKey("ServiceId"), InverseProperty("ServiceTaskTypes")] public virtual Service Service { get; set; }
        [ForeignKey("TaskTypeId")] public virtual TaskType TaskType { get; set; }
        [InverseProperty("ServiceTaskType")] public virtual ICollection<ServiceTaskTypeWorkflowRole> ServiceTaskTypeWorkflowRoles { get; set; } = new HashSet<ServiceTaskTypeWorkflowRole>();
        public ServiceTaskType CopyObject() => new ServiceTaskType { TaskTypeId = TaskTypeId };
    }
}

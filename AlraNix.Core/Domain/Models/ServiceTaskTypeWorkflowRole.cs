using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Domain.Models.Base;
using Microsoft.EntityFrameworkCore;

namespace AlraNix.Domain.Models
{
    [PrimaryKey(nameof(ServiceTaskTypeId), nameof(WorkflowRoleId))]
    [Table("ServiceTaskTypeWorkflowRole")]
    public class ServiceTaskTypeWorkflowRole : EntityBase
    {
        public int ServiceTaskTypeId { get; set; }
        public int WorkflowRoleId { get; set; }
        public ServiceTaskTypeWorkflowRole CopyObject() => new ServiceTaskTypeWorkflowRole { WorkflowRoleId = WorkflowRoleId };
        [ForeignKey("ServiceTaskTypeId"), InverseProperty("ServiceTaskTypeWorkflowRoles")] public virtual ServiceTaskType ServiceTaskType { get; set; }
        [ForeignKey("WorkflowRoleId")] public virtual WorkflowRole WorkflowRole { get; set; }
    }
}

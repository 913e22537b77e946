using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Domain.Models.Base;
using Microsoft.EntityFrameworkCore;

namespace AlraNix.Domain.Models
{
    [PrimaryKey(nameof(ServiceId), nameof(ExecutorGroupId))]
    [Table("ServiceExecutorGroup")]
    public class ServiceExecutorGroup : EntityBase
    {
        public int ServiceId { get; set; }
        public int ExecutorGroupId { get; set; }

        [ForeignKey("ServiceId"), InverseProperty("ServiceExecutorGroups")] public virtual Service Service { get; set; }
        [ForeignKey("ExecutorGroupId"), InverseProperty("ServiceExecutorGroups")] public virtual ExecutorGroup ExecutorGroup { get; set; }
    }
}

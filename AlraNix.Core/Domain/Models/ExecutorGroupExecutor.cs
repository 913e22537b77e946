using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Domain.Models.Base;
using Microsoft.EntityFrameworkCore;

namespace AlraNix.Domain.Models
{
    [PrimaryKey(nameof(ExecutorGroupId), nameof(UserId))]
    [Table("ExecutorGroupExecutor")]
    public class ExecutorGroupExecutor : EntityBase
    {
        public int ExecutorGroupId { get; set; }
        public int UserId { get; set; }
        public bool IsGroupLeader { get; set; }
        public bool IsGroupOperator { get; set; }
        [ForeignKey("ExecutorGroupId"), InverseProperty("ExecutorGroupExecutors")] public virtual ExecutorGroup ExecutorGroup { get; set; }
        [ForeignKey("UserId"), InverseProperty("ExecutorGroupExecutors")] public virtual User User { get; set; }
    }
}

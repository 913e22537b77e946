using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Domain.Models.Base;
using Microsoft.EntityFrameworkCore;

namespace AlraNix.Domain.Models
{
    [PrimaryKey(nameof(ExecutorGroupId), nameof(UserId))]
    [Table("ExecutorGroupObserver")]
    public class ExecutorGroupObserver : EntityBase
    {
        public int ExecutorGroupId { get; set; }
        public int UserId { get; set; }

        [ForeignKey("ExecutorGroupId"), InverseProperty("ExecutorGroupObservers")] public virtual ExecutorGroup ExecutorGroup { get; set; }
        [ForeignKey("UserId")] public virtual User User { get; set; }
    }
}

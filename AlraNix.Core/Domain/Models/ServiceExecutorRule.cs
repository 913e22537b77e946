using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models
{
    [Table("ServiceExecutorRule")]
    public class ServiceExecutorRule : EntityBase
    {
        [Key] public int Id { get; set; }
        public int ServiceId { get; set; }
        public int? CategoryId { get; set; }
        public int? ExecutorId { get; set; }
        public int? ObserverId { get; set; }
        public int? ExecutorGroupId { get; set; }
        [ForeignKey("ServiceId"), InverseProperty("ServiceExecutorRules")] public virtual Service Service { get; set; }
        [ForeignKey("ExecutorId")] public virtual User User { get; set; }
        [ForeignKey("ExecutorGroupId")] public virtual ExecutorGroup ExecutorGroup { get; set; }
        [ForeignKey("ObserverId")] public virtual User ObserverUser { get; set; }
    }
}

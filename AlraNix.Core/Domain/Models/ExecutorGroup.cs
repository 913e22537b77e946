using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Domain.Models.Base;
using AlraNix.Common.Helpers;
using AlraNix.Common.Domain;

namespace AlraNix.Domain.Models
{
    [Table("ExecutorGroup")]
    public class ExecutorGroup : EntityBase, IExecutorGroup, IEntity, INamedEntity
    {
        [Key] public int Id { get; set; }
        [Required] public string Name { get; set; }
        public string Description { get; set; }
        public bool IsArchive { get; set; }
        public string ExecutorsCache { get; set; }
        [NotMapped] public string HashId => FormatHelper.EncodeRsa(Id.ToString());
        [InverseProperty("ExecutorGroup")] public virtual ICollection<ExecutorGroupExecutor> ExecutorGroupExecutors { get; set; } = new HashSet<ExecutorGroupExecutor>();
        [InverseProperty("ExecutorGroup")] public virtual ICollection<ExecutorGroupObserver> ExecutorGroupObservers { get; set; } = new HashSet<ExecutorGroupObserver>();
        [InverseProperty("ExecutorGroup")] public virtual ICollection<ExecutorGroupCompany> ExecutorGroupCompanies { get; set; } = new HashSet<ExecutorGroupCompany>();
        [InverseProperty("ExecutorGroup")] public virtual ICollection<ServiceExecutorGroup> ServiceExecutorGroups { get; set; } = new HashSet<ServiceExecutorGroup>();
    }
}

using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlraNix.Domain.Models
{
    /// <summary>
    /// Роль, участвующая в маршруте
    /// </summary>
    [Table("WorkflowRole")]
    public class WorkflowRole : EntityBase, IEntity
    {
        [Key]
        public int Id { get; set; }
        public int WorkflowId { get; set; }
        public int RoleId { get; set; }

        [ForeignKey("WorkflowId")]
        [InverseProperty("WorkflowRoles")]
        public virtual Workflow Workflow { get; set; }

        [ForeignKey("RoleId")]
        public virtual Role Role { get; set; }
    }
}

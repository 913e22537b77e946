using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlraNix.Domain.Models
{
    /// <summary>
    /// Шаблон дочерней заявки комплексного заказа: заявка типа TaskTypeId порождает заявку
    /// типа TemplateTaskTypeId в сервисе TemplateServiceId.
    /// </summary>
    [Table("TaskTypeComplexOrderTemplate")]
    public class TaskTypeComplexOrderTemplate : EntityBase, IEntity
    {
        [Key]
        public int Id { get; set; }
        public int TaskTypeId { get; set; }
        public string TemplateName { get; set; }
        public int TemplateTaskTypeId { get; set; }
        public int TemplateServiceId { get; set; }
        public int? TemplateExecutorUserId { get; set; }
        public int? TemplateExecutorGroupId { get; set; }
        public string TemplateDescription { get; set; }

        /// <summary>
        /// Тип создаваемой заявки
        /// </summary>
        [ForeignKey("TemplateTaskTypeId")]
        [InverseProperty("TaskTypeComplexOrderTemplatesAll")]
        public virtual TaskType TaskType { get; set; }

        [ForeignKey("TemplateServiceId")]
        public virtual Service Service { get; set; }

        [ForeignKey("TemplateExecutorUserId")]
        public virtual User TemplateExecutorUser { get; set; }

        [ForeignKey("TemplateExecutorGroupId")]
        public virtual ExecutorGroup TemplateExecutorGroup { get; set; }
    }
}

using AlraNix.Common.Domain;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models.Base;
using AlraNix.Domain.ViewModels;
using AlraNix.Helpers;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Xml.Linq;

namespace AlraNix.Domain.Models
{
    /// <summary>
    /// Тип заявки
    /// </summary>
    [Table("TaskType")]
    public class TaskType : LocalizedEntityBase, INamedEntity, ITaskType
    {
        public TaskType()
        {
            ExportTemplateTasks = new HashSet<ExportTemplateTask>();
            ServiceTaskTypes = new HashSet<ServiceTaskType>();
            TaskTypeComplexOrderTemplate = new HashSet<TaskTypeComplexOrderTemplate>();
            TaskTypeComplexOrderTemplatesAll = new HashSet<TaskTypeComplexOrderTemplate>();
            TaskTypeFields = new HashSet<TaskTypeField>();
            TaskTypeMainFields = new HashSet<TaskTypeMainField>();
            TaskTypeSettingsValues = new HashSet<TaskTypeSettingsValue>();
        }

        [Key]
        public int Id { get; set; }

        public string Image16 { get; set; }
        public int? SortOrder { get; set; }
        public bool IsArchive { get; set; }
        public bool IsStandart { get; set; }
        public bool NotDeleted { get; set; }

        /// <summary>
        /// Контроллер нестандартного типа (например "meetings"); пусто у обычных типов
        /// </summary>
        public string ControllerName { get; set; }

        public bool UseComplexOrder { get; set; }
        public DateTime? Changed { get; set; }
        public int? EditorId { get; set; }

        /// <summary>
        /// Sort order of the stored type with this Id (0 when none).
        /// </summary>
        public int GetSortOrderById(AlraNixDataContext dc) =>
            dc.TaskTypes.Where(t => t.Id == Id).Select(t => t.SortOrder).FirstOrDefault() ?? 0;

        [InverseProperty("TaskType")]
        public virtual ICollection<ExportTemplateTask> ExportTemplateTasks { get; set; }

        [InverseProperty("TaskType")]
        public virtual ICollection<ServiceTaskType> ServiceTaskTypes { get; set; }

        /// <summary>
        /// Шаблоны дочерних заявок этого типа
        /// </summary>
        [ForeignKey("TaskTypeId")]
        public virtual ICollection<TaskTypeComplexOrderTemplate> TaskTypeComplexOrderTemplate { get; set; }

        /// <summary>
        /// Шаблоны (любых типов), создающие заявки этого типа
        /// </summary>
        [InverseProperty("TaskType")]
        public virtual ICollection<TaskTypeComplexOrderTemplate> TaskTypeComplexOrderTemplatesAll { get; set; }

        [InverseProperty("TaskType")]
        public virtual ICollection<TaskTypeField> TaskTypeFields { get; set; }

        [InverseProperty("TaskType")]
        public virtual ICollection<TaskTypeMainField> TaskTypeMainFields { get; set; }

        [InverseProperty("TaskType")]
        public virtual ICollection<TaskTypeSettingsValue> TaskTypeSettingsValues { get; set; }
    }
}

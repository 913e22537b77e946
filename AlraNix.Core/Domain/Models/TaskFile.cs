using AlraNix.Domain.Models.Base;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlraNix.Domain.Models
{
    /// <summary>Файл заявки; Data may be LZMA-compressed (readers extract with a fallback to the raw bytes)</summary>
    [Table("TaskFile")]
    public class TaskFile : EntityBase
    {
        [Key] public int Id { get; set; }
        /// <summary>Null while the file is uploaded before the task is saved (TaskToken).</summary>
        public int? TaskId { get; set; }
        [Required] public string Name { get; set; }
        public byte[] Data { get; set; }
        public DateTime Created { get; set; }
        public int CreatorId { get; set; }
        public bool IsDeleted { get; set; }
        public DateTime? DeletedDate { get; set; }
        /// <summary>Additional field (TaskTypeField) the file belongs to; null for the task's own files.</summary>
        public int? FieldId { get; set; }
        /// <summary>Number of the upload within the task.</summary>
        public int? Batch { get; set; }
        public string TaskToken { get; set; }

        [ForeignKey("TaskId"), InverseProperty("TaskFiles")] public virtual Task Task { get; set; }
        [ForeignKey("CreatorId")] public virtual User User { get; set; }
    }
}

using AlraNix.Domain.Models.Base;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlraNix.Domain.Models
{
    /// <summary>Значение дополнительного поля заявки</summary>
    [Table("TaskFieldValues")]
    public class TaskFieldValues : EntityBase
    {
        [Key] public int Id { get; set; }
        public int TaskId { get; set; }
        public int FieldId { get; set; }
        public string Value { get; set; }
        public decimal? NumericValue { get; set; }
        public DateTime? DateValue { get; set; }
        public bool? BitValue { get; set; }
        public int? ComboboxId { get; set; }
        public bool IsDeleted { get; set; }
        public DateTime? DeleteDate { get; set; }
        [NotMapped] public bool IsActual => !IsDeleted;

        [ForeignKey("TaskId"), InverseProperty("TaskFieldValues")] public virtual Task Task { get; set; }
        [ForeignKey("FieldId")] public virtual TaskTypeField TaskTypeField { get; set; }
        [ForeignKey("ComboboxId")] public virtual TaskTypeComboBox TaskTypeComboBox { get; set; }
    }
}

using AlraNix.Domain.Models.Base;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlraNix.Domain.Models
{
    /// <summary>Трудозатраты по заявке</summary>
    [Table("TaskExpenses")]
    public class TaskExpense : EntityBase
    {
        [Key] public int Id { get; set; }
        public int TaskId { get; set; }
        /// <summary>Executor whose time it is.</summary>
        public int UserId { get; set; }
        public DateTime Date { get; set; }
        public int Minutes { get; set; }
        /// <summary>Hourly rate.</summary>
        public decimal Rate { get; set; }
        public string Comments { get; set; }
        public bool IsFromApi { get; set; }
        public DateTime Created { get; set; }
        public int CreatorId { get; set; }
        public DateTime? Changed { get; set; }
        public int? EditorId { get; set; }

        [ForeignKey("TaskId"), InverseProperty("TaskExpenses")] public virtual Task Task { get; set; }
        [ForeignKey("UserId")] public virtual User User { get; set; }
        [ForeignKey("CreatorId")] public virtual User Creator { get; set; }
        [ForeignKey("EditorId")] public virtual User Editor { get; set; }
    }
}

using AlraNix.Domain.Models.Base;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlraNix.Domain.Models
{
    /// <summary>Напоминание пользователю о заявке</summary>
    [Table("TaskRemind")]
    public class TaskRemind : EntityBase
    {
        [Key] public int Id { get; set; }
        public int TaskId { get; set; }
        public int UserId { get; set; }
        public DateTime Date { get; set; }
        public string Subject { get; set; }
        public string Massage { get; set; }

        [ForeignKey("TaskId"), InverseProperty("TaskReminds")] public virtual Task Task { get; set; }
        [ForeignKey("UserId")] public virtual User User { get; set; }
    }
}

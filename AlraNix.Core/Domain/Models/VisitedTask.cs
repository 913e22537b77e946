using AlraNix.Domain.Models.Base;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlraNix.Domain.Models
{
    /// <summary>Когда пользователь последний раз открывал заявку</summary>
    [Table("VisitedTask")]
    [PrimaryKey(nameof(TaskId), nameof(UserId))]
    public class VisitedTask : EntityBase
    {
        public int TaskId { get; set; }
        public int UserId { get; set; }
        public DateTime? TaskView { get; set; }
        /// <summary>The task has comments the user has not seen.</summary>
        public bool NewComments { get; set; }

        [ForeignKey("TaskId"), InverseProperty("VisitedTasks")] public virtual Task Task { get; set; }
        [ForeignKey("UserId")] public virtual User User { get; set; }
    }
}

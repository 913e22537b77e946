using AlraNix.Domain.Models.Base;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlraNix.Domain.Models
{
    /// <summary>Маршрут (workflow), выбранный для заявки</summary>
    [Table("TaskListItem")]
    public class TaskListItem : EntityBase
    {
        [Key, ForeignKey("Task")] public int TaskId { get; set; }
        public int WorkflowId { get; set; }

        public virtual Task Task { get; set; }
    }
}

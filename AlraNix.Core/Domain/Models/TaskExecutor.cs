using AlraNix.Domain.Models.Base;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlraNix.Domain.Models
{
    /// <summary>Исполнитель заявки</summary>
    [Table("TaskExecutor")]
    [PrimaryKey(nameof(TaskId), nameof(UserId))]
    public class TaskExecutor : EntityBase
    {
        public TaskExecutor() { }

        public TaskExecutor(Task task, User user)
        {
            Task = task;
            User = user;
            UserId = user.Id;
        }

        public int TaskId { get; set; }
        public int UserId { get; set; }

        [ForeignKey("TaskId"), InverseProperty("TaskExecutors")] public virtual Task Task { get; set; }
        [ForeignKey("UserId")] public virtual User User { get; set; }
    }
}

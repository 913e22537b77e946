using AlraNix.Domain.Models.Base;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlraNix.Domain.Models
{
    /// <summary>Наблюдатель заявки</summary>
    [Table("TaskParticipant")]
    [PrimaryKey(nameof(TaskId), nameof(UserId))]
    public class TaskParticipant : EntityBase
    {
        public int TaskId { get; set; }
        public int UserId { get; set; }

        [ForeignKey("TaskId"), InverseProperty("TaskParticipants")] public virtual Task Task { get; set; }
        [ForeignKey("UserId")] public virtual User User { get; set; }
    }
}

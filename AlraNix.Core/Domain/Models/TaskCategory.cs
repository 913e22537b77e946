using AlraNix.Domain.Models.Base;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlraNix.Domain.Models
{
    /// <summary>Категория заявки</summary>
    [Table("TaskCategory")]
    public class TaskCategory : EntityBase
    {
        [Key] public int Id { get; set; }
        public int TaskId { get; set; }
        public int CategoryId { get; set; }

        [ForeignKey("TaskId"), InverseProperty("TaskCategories")] public virtual Task Task { get; set; }
        [ForeignKey("CategoryId")] public virtual Category Category { get; set; }
    }
}

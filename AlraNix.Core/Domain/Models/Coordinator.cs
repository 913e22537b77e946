using AlraNix.Domain.Models.Base;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlraNix.Domain.Models
{
    /// <summary>Согласующий в листе согласования</summary>
    [Table("Coordinator")]
    public class Coordinator : EntityBase
    {
        [Key] public int Id { get; set; }
        public int CoordinationListId { get; set; }
        public int? TaskId { get; set; }
        public int UserId { get; set; }
        public bool IsCoordinated { get; set; }
        /// <summary>The user has taken part: coordinated or refused.</summary>
        public bool IsIncluded { get; set; }
        public int? SortOrder { get; set; }
        /// <summary>When the user answered.</summary>
        public DateTime? Changed { get; set; }

        [ForeignKey("CoordinationListId"), InverseProperty("Coordinators")] public virtual CoordinationList CoordinationList { get; set; }
        [ForeignKey("TaskId"), InverseProperty("TaskCoordinators")] public virtual Task Task { get; set; }
        [ForeignKey("UserId")] public virtual User User { get; set; }
    }
}

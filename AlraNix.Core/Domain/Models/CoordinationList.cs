using AlraNix.Domain.Models.Base;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlraNix.Domain.Models
{
    /// <summary>Лист согласования; листы одной заявки связаны в цепочку NextCoordinationList</summary>
    [Table("CoordinationList")]
    public class CoordinationList : EntityBase
    {
        [Key] public int Id { get; set; }
        public int? TaskId { get; set; }
        public int? InitiatorId { get; set; }
        public int? NextCoordinationListId { get; set; }
        public bool IsOrderRequired { get; set; }
        public DateTime Created { get; set; }
        public DateTime? Changed { get; set; }
        /// <summary>When the coordination ended.</summary>
        public DateTime? Closed { get; set; }

        [ForeignKey("TaskId"), InverseProperty("CoordinationLists")] public virtual Task Task { get; set; }
        [ForeignKey("InitiatorId")] public virtual User Initiator { get; set; }
        [ForeignKey("NextCoordinationListId")] public virtual CoordinationList NextCoordinationList { get; set; }
        [InverseProperty("CoordinationList")] public virtual ICollection<Coordinator> Coordinators { get; set; } = new List<Coordinator>();
    }
}

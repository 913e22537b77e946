using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlraNix.Domain.Models
{
    /// <summary>
    /// Состояние оператора телефонии (OperatorStatusEnum)
    /// </summary>
    [Table("OperatorStatus")]
    public class OperatorStatus : EntityBase, IEntity
    {
        [Key]
        public int Id { get; set; }
        public int UserId { get; set; }
        public int Status { get; set; }
        public DateTime Changed { get; set; }

        [ForeignKey("UserId")]
        public virtual User User { get; set; }
    }
}

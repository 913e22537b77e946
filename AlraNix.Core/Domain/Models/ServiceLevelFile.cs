using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models
{
    [Table("ServiceLevelFile")]
    public class ServiceLevelFile : EntityBase
    {
        [Key] public int Id { get; set; }
        public int ServiceLevelId { get; set; }
        public string Name { get; set; }
        public byte[] Data { get; set; }
        public DateTime Created { get; set; }
        public int CreatorId { get; set; }
        [ForeignKey("ServiceLevelId"), InverseProperty("ServiceLevelFiles")] public virtual ServiceLevel ServiceLevel { get; set; }
    }
}

using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models
{
    [Table("ServiceCategory")]
    public class ServiceCategory : EntityBase, IServiceCategory, AlraNix.Common.Domain.IEntity
    {
        [Key] public int Id { get; set; }
        public int ServiceId { get; set; }
        public int CategoryId { get; set; }
        public bool IsDefault { get; set; }
        public bool IsArchive { get; set; }
        public DateTime UsageDate { get; set; }
        [ForeignKey("ServiceId"), InverseProperty("ServiceCategories")] public virtual Service Service { get; set; }
        [ForeignKey("CategoryId")] public virtual Category Category { get; set; }
    }
}

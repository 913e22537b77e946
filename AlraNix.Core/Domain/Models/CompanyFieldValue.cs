using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models
{
    [Table("CompanyFieldValue")]
    public class CompanyFieldValue : EntityBase
    {
        [Key] public int Id { get; set; }
        public int CompanyId { get; set; }
        public int FieldId { get; set; }
        public string Value { get; set; }
        public double? NumericValue { get; set; }
        public DateTime? DateValue { get; set; }
        public bool? BitValue { get; set; }
        public int? ComboboxId { get; set; }
        public DateTime? DeleteDate { get; set; }
        [ForeignKey("CompanyId"), InverseProperty("CompanyFieldValues")] public virtual Company Company { get; set; }
        [ForeignKey("FieldId")] public virtual CompanyField Field { get; set; }
    }
}

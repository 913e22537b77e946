using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models;

[Table("AssetFieldValue")]
public class AssetFieldValue : EntityBase, IEntity
{
    [Key]
    public int Id { get; set; }
    public int EntityId { get; set; }
    public int FieldId { get; set; }
    public string Value { get; set; }
    public decimal? NumericValue { get; set; }
    public DateTime? DateValue { get; set; }
    public bool? BitValue { get; set; }
    public int? ComboboxId { get; set; }
    public DateTime? DeleteDate { get; set; }
    [ForeignKey("EntityId")]
    public virtual Asset Asset { get; set; }
    [ForeignKey("FieldId")]
    public virtual AssetTypeField AssetTypeField { get; set; }
    [ForeignKey("ComboboxId")]
    public virtual AssetTypeFieldComboBox AssetTypeFieldComboBox { get; set; }
}

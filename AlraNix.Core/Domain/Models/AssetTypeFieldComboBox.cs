using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Xml.Linq;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models.Base;
using AlraNix.Helpers;

namespace AlraNix.Domain.Models;

[Table("AssetTypeFieldComboBox")]
public class AssetTypeFieldComboBox : EntityBase, IFieldComboBox
{
    [Key]
    public int Id { get; set; }
    public int FieldId { get; set; }
    public int? ParentId { get; set; }
    public string Path { get; set; }
    public int SortOrder { get; set; }
    public bool IsArchive { get; set; }
    [NotMapped]
    public string Name { get; set; }
    [Column("NameXml", TypeName = "xml")]
    public string NameXmlMapped { get; set; }
    [NotMapped]
    public XElement NameXml { get => NameXmlMapped.ToXml(); set => NameXmlMapped = value?.ToString(); }
    [ForeignKey("FieldId")]
    [InverseProperty("AssetTypeFieldComboBox")]
    public virtual AssetTypeField AssetTypeField { get; set; }
    [ForeignKey("ParentId")]
    public virtual AssetTypeFieldComboBox Parent { get; set; }
    [InverseProperty("Parent")]
    public virtual ICollection<AssetTypeFieldComboBox> ChildsComboBox { get; set; } = new HashSet<AssetTypeFieldComboBox>();
    public override void OnLoaded() => Name = NameXml.GetCurrentLanguageText();
}

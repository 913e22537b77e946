using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Domain.Models.Base;
using AlraNix.Common.Helpers;
using AlraNix.Helpers;

namespace AlraNix.Domain.Models
{
    [Table("UserFieldComboBox")]
    public class UserFieldComboBox : EntityBase, IFieldComboBox
    {
        [Key] public int Id { get; set; }
        public int FieldId { get; set; }
        [NotMapped] public int UserFieldId { get => FieldId; set => FieldId = value; }
        public int SortOrder { get; set; }
        [NotMapped] public int OrderBy { get => SortOrder; set => SortOrder = value; }
        public int? ParentId { get; set; }
        public string Path { get; set; }
        [NotMapped] public string Name { get; set; }
        [NotMapped] public string Value => Name;
        [NotMapped] public System.Xml.Linq.XElement NameXml { get => NameXmlMapped.ToXml(); set => NameXmlMapped = value?.ToString(); }
        [Column("NameXml", TypeName = "xml")] public string NameXmlMapped { get; set; }
        [ForeignKey("FieldId"), InverseProperty("UserFieldComboBox")] public virtual UserField UserField { get; set; }
        public override void OnLoaded() { Name = NameXml.GetCurrentLanguageText(); }
    }
}

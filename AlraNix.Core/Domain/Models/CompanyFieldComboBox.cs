using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Domain.Models.Base;
using AlraNix.Common.Helpers;
using AlraNix.Helpers;

namespace AlraNix.Domain.Models
{
    [Table("CompanyFieldComboBox")]
    public class CompanyFieldComboBox : EntityBase, IFieldComboBox
    {
        [Key] public int Id { get; set; }
        public int FieldId { get; set; }
        public int SortOrder { get; set; }
        [NotMapped] public int OrderBy { get => SortOrder; set => SortOrder = value; }
        public int? ParentId { get; set; }
        public string Path { get; set; }
        [NotMapped] public string Name { get; set; }
        [NotMapped] public System.Xml.Linq.XElement NameXml { get => NameXmlMapped.ToXml(); set => NameXmlMapped = value?.ToString(); }
        [Column("NameXml", TypeName = "xml")] public string NameXmlMapped { get; set; }
        [ForeignKey("FieldId"), InverseProperty("CompanyFieldComboBox")] public virtual CompanyField Field { get; set; }
        public override void OnLoaded() { Name = NameXml.GetCurrentLanguageText(); }
    }
}

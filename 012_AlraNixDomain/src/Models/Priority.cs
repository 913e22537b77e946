using AlraNix.Common.Domain;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models.Base;
using AlraNix.Helpers;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Xml.Linq;

namespace AlraNix.Domain.Models
{
    /// <summary>
    /// Приоритет заявки
    /// </summary>
    [Table("Priority")]
    public class Priority : EntityBase, INamedEntity
    {
        [Key]
        public int Id { get; set; }

        [NotMapped]
        public XElement NameXml { get => NameXmlMapped.ToXml(); set => NameXmlMapped = value?.ToString(); }

        [Column("NameXml", TypeName = "xml")]
        public string NameXmlMapped { get; set; }

        [NotMapped]
        public XElement DescriptionXml { get => DescriptionXmlMapped.ToXml(); set => DescriptionXmlMapped = value?.ToString(); }

        [Column("DescriptionXml", TypeName = "xml")]
        public string DescriptionXmlMapped { get; set; }

        /// <summary>
        /// Filled by OnLoaded from NameXml.
        /// </summary>
        [NotMapped]
        public string Name { get; set; }

        [NotMapped]
        public string Description { get; set; }

        public override void OnLoaded()
        {
            Name = NameXml.GetCurrentLanguageText();
            Description = DescriptionXml.GetCurrentLanguageText();
        }

        /// <summary>
        /// Путь к картинке 16
        /// </summary>
        public string Image16 { get; set; }

        public int? SortOrder { get; set; }
    }
}

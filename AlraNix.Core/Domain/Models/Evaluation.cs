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
    /// Оценка выполнения заявки (Number - балл)
    /// </summary>
    [Table("Evaluation")]
    public class Evaluation : EntityBase, INamedEntity
    {
        [Key]
        public int Id { get; set; }

        public int Number { get; set; }

        public bool isArchive { get; set; }

        [NotMapped]
        public XElement NameXml { get => NameXmlMapped.ToXml(); set => NameXmlMapped = value?.ToString(); }

        [Column("NameXml", TypeName = "xml")]
        public string NameXmlMapped { get; set; }

        /// <summary>
        /// Filled by OnLoaded from NameXml.
        /// </summary>
        [NotMapped]
        public string Name { get; set; }

        public override void OnLoaded() { Name = NameXml.GetCurrentLanguageText(); }
    }
}

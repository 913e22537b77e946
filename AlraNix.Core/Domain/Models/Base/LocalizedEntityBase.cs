using System.ComponentModel.DataAnnotations.Schema;
using System.Xml.Linq;
using AlraNix.Common.Helpers;
using AlraNix.Helpers;

namespace AlraNix.Domain.Models.Base
{
    /// <summary>
    /// Base of the entities with a localized name and description: the xml columns NameXml and DescriptionXml,
    /// read into Name and Description in the current language when the entity is loaded.
    /// </summary>
    public abstract class LocalizedEntityBase : EntityBase
    {
        [NotMapped] public string Name { get; set; }
        [NotMapped] public XElement NameXml { get => NameXmlMapped.ToXml(); set => NameXmlMapped = value?.ToString(); }
        [Column("NameXml", TypeName = "xml")] public string NameXmlMapped { get; set; }
        [NotMapped] public string Description { get; set; }
        [NotMapped] public XElement DescriptionXml { get => DescriptionXmlMapped.ToXml(); set => DescriptionXmlMapped = value?.ToString(); }
        [Column("DescriptionXml", TypeName = "xml")] public string DescriptionXmlMapped { get; set; }

        public override void OnLoaded()
        {
            Name = NameXml.GetCurrentLanguageText();
            Description = DescriptionXml.GetCurrentLanguageText();
        }
    }
}

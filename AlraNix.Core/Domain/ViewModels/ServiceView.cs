/*
 * Holds a service's name and description as XML and exposes current-language text through
 * read-only properties, plus its tree position, sort order, breadcrumbs and archive flag.
 */
using AlraNix.Common.Domain;
using System.Xml.Linq;
using AlraNix.Common.Helpers;

namespace AlraNix.Domain.ViewModels
{
    public class ServiceView : IEntity
    {
        public int Id { get; set; }

        public XElement NameXml { get; set; }

        /// <summary>
        /// Computed from NameXml on every access; nothing is cached.
        /// </summary>
        public string Name
        {
            get
            {
                return NameXml.GetCurrentLanguageText();
            }
        }

        /// <summary>
        /// Uses the Shot variant on the same XML, with its flag set to true.
        /// </summary>
        public string NameShot
        {
            get
            {
                return NameXml.GetCurrentLanguageTextShot(true);
            }
        }

        public string Description
        {
            get
            {
                return DescriptionXml.GetCurrentLanguageText();
            }
        }

        public XElement DescriptionXml { get; set; }
        
        public string Path { get; set; }
        
        public int? ParentId { get; set; }
        
        public int? SortOrder { get; set; }

        public string BreadCrumbs { get; set; }
        
        public bool IsArchive { get; set; }
    }
}

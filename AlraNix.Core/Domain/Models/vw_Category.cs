using AlraNix.Common.Helpers;
using AlraNix.Helpers;
using Microsoft.EntityFrameworkCore;
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Xml.Linq;

namespace AlraNix.Domain.Models
{
    /// <summary>
    /// SQL view over Category with the localized xml columns
    /// </summary>
    [Keyless]
    [Table("vw_Category")]
    public class vw_Category
    {
        public int Id { get; set; }
        public int? ParentId { get; set; }
        public string Path { get; set; }

        [NotMapped]
        public XElement NameXml { get => NameXmlMapped.ToXml(); set => NameXmlMapped = value?.ToString(); }

        [Column("NameXml", TypeName = "xml")]
        public string NameXmlMapped { get; set; }

        [NotMapped]
        public XElement DescriptionXml { get => DescriptionXmlMapped.ToXml(); set => DescriptionXmlMapped = value?.ToString(); }

        [Column("DescriptionXml", TypeName = "xml")]
        public string DescriptionXmlMapped { get; set; }

        /// <summary>
        /// Names of the categories on Path, from the root down to this one.
        /// </summary>
        public string GetBreadCrumbs()
        {
            var ids = (Path ?? "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList();
            if (ids.Count == 0)
                return NameXml.GetCurrentLanguageText();
            using var dc = new AlraNixDataContext();
            var names = dc.Categories.Where(c => ids.Contains(c.Id)).Select(c => new { c.Id, c.NameXmlMapped }).ToList()
                .ToDictionary(c => c.Id, c => c.NameXmlMapped.ToXml().GetCurrentLanguageText());
            return string.Join(" / ", ids.Where(names.ContainsKey).Select(i => names[i]));
        }
    }
}

using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Xml.Linq;
using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;
using Microsoft.EntityFrameworkCore;
using AlraNix.Helpers;

namespace AlraNix.Domain.Models;

[Table("KBTag")]
public class KBTag : EntityBase, IEntity
{
    [Key]
    public int Id { get; set; }
    public string Value { get; set; }
    [Column("ValueXml", TypeName = "xml")]
    public string ValueXmlMapped { get; set; }
    [NotMapped]
    public XElement ValueXml { get => ValueXmlMapped.ToXml(); set => ValueXmlMapped = value?.ToString(); }
    [InverseProperty("KBTag")]
    public virtual ICollection<KBDocumentTag> KBDocumentTags { get; set; } = new HashSet<KBDocumentTag>();
    [InverseProperty("Parent")]
    public virtual ICollection<KBTagSynonym> KBTagSynonyms { get; set; } = new HashSet<KBTagSynonym>();
}

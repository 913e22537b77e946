using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models;

[Table("KBDocumentTag")]
public class KBDocumentTag : EntityBase, IEntity
{
    [Key]
    public int Id { get; set; }
    public int DocumentId { get; set; }
    public int TagId { get; set; }
    [ForeignKey("DocumentId")]
    [InverseProperty("KBDocumentTags")]
    public virtual KBDocument KBDocument { get; set; }
    [ForeignKey("TagId")]
    [InverseProperty("KBDocumentTags")]
    public virtual KBTag KBTag { get; set; }
}

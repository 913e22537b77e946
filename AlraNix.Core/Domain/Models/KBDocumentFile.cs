using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models;

[Table("KBDocumentFile")]
public class KBDocumentFile : EntityBase, IEntity
{
    [Key]
    public int Id { get; set; }
    public int DocumentId { get; set; }
    public string Name { get; set; }
    public byte[] Data { get; set; }
    public DateTime Created { get; set; }
    public int? CreatorId { get; set; }
    [ForeignKey("DocumentId")]
    [InverseProperty("KBDocumentFiles")]
    public virtual KBDocument KBDocument { get; set; }
}

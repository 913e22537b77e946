using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models;

[Table("KBTagSynonym")]
public class KBTagSynonym : EntityBase, IEntity
{
    [Key]
    public int Id { get; set; }
    public int ParentId { get; set; }
    public string Value { get; set; }
    [ForeignKey("ParentId")]
    [InverseProperty("KBTagSynonyms")]
    public virtual KBTag Parent { get; set; }
}

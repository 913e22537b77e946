using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models;

[Table("IMTag")]
public class IMTag : EntityBase, IEntity
{
    [Key]
    public int Id { get; set; }
    public string Value { get; set; }
}

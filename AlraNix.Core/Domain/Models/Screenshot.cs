using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models;

[Table("Screenshot")]
public class Screenshot : EntityBase, IEntity
{
    [Key]
    public int Id { get; set; }
    public string Name { get; set; }
    public byte[] Image { get; set; }
    public DateTime Created { get; set; }
}

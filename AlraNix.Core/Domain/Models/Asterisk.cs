using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models;

[Table("Asterisk")]
public class Asterisk : EntityBase, IEntity
{
    [Key]
    public int Id { get; set; }
    public bool IsEnabled { get; set; }
    public string Path { get; set; }
    public string Login { get; set; }
    public string Password { get; set; }
}

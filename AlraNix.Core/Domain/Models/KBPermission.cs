using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models;

[Table("KBPermission")]
public class KBPermission : EntityBase, IEntity
{
    [Key]
    public int Id { get; set; }
    public string NameRU { get; set; }
    public string NameEN { get; set; }
    public string Alias { get; set; }
    public string DescriptionRU { get; set; }
    public string DescriptionEN { get; set; }
    public bool CanView { get; set; }
    public bool CanCreate { get; set; }
    public bool CanEdit { get; set; }
    public bool CanPublicate { get; set; }
    public bool CanEditRights { get; set; }
    public bool IsAdmin { get; set; }
}

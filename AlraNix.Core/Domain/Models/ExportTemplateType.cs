using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models;

[Table("ExportTemplateType")]
public class ExportTemplateType : EntityBase, IEntity
{
    [Key]
    public int Id { get; set; }
    public string Name { get; set; }
}

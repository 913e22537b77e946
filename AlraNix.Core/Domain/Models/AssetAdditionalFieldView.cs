using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace AlraNix.Domain.Models;

[Keyless]
[Table("vw_AssetAdditionalFieldView")]
public class AssetAdditionalFieldView 
{
    public int AssetId { get; set; }
    public int FieldId { get; set; }
    public int TypeId { get; set; }
    public string Value { get; set; }
}

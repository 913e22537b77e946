using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;
using Microsoft.EntityFrameworkCore;

namespace AlraNix.Domain.Models;

[Table("AsteriskRoute")]
public class AsteriskRoute : EntityBase, IEntity
{
    [Key]
    public int Id { get; set; }
    public string Name { get; set; }
    public bool IsDefault { get; set; }
    public int? ClientUserId { get; set; }
    public int? ClientCompanyId { get; set; }
    public string ExecutorsUserIds { get; set; }
    public string ExecutorsGroupIds { get; set; }
    public string CachedExecutors { get; set; }
    [ForeignKey("ClientUserId")]
    public virtual User User { get; set; }
    [ForeignKey("ClientCompanyId")]
    public virtual Company Company { get; set; }
    [NotMapped]
    public int[] ExecIds => Ids(ExecutorsUserIds);
    [NotMapped]
    public int[] ExecGroupsIds => Ids(ExecutorsGroupIds);
    private static int[] Ids(string s) => (s ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => int.TryParse(x, out var i) ? i : 0).Where(i => i > 0).ToArray();
}

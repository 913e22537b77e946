using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Domain.Models.Base;
using Microsoft.EntityFrameworkCore;

namespace AlraNix.Domain.Models
{
    [PrimaryKey(nameof(CompanyId), nameof(UserId))]
    [Table("CompanyManager")]
    public class CompanyManager : EntityBase
    {
        public int CompanyId { get; set; }
        public int UserId { get; set; }
        public bool IsSubstitute { get; set; }
        [ForeignKey("CompanyId"), InverseProperty("CompanyManagers")] public virtual Company Company { get; set; }
        [ForeignKey("UserId")] public virtual User User { get; set; }
    }
}

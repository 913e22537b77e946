using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models
{
    [Table("CompanyQueryTemplate")]
    public class CompanyQueryTemplate : EntityBase
    {
        [Key] public int Id { get; set; }
        public int CompanyId { get; set; }
        public int TemplateId { get; set; }
        [ForeignKey("CompanyId")] public virtual Company Company { get; set; }
        [ForeignKey("TemplateId")] public virtual NotificationTemplate NotificationTemplate { get; set; }
    }
}

using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models
{
    [Table("CompanyDocumentFile")]
    public class CompanyDocumentFile : EntityBase
    {
        [Key] public int Id { get; set; }
        public byte[] File { get; set; }
        [InverseProperty("CompanyDocumentFile")] public virtual ICollection<CompanyDocument> CompanyDocuments { get; set; } = new HashSet<CompanyDocument>();
    }
}

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models
{
    [Table("CompanyDocumentType")]
    public class CompanyDocumentType : EntityBase
    {
        [Key] public int Id { get; set; }
        public string Name { get; set; }
    }
}

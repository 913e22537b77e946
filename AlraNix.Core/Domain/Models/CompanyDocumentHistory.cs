using AlraNix.Common.Domain;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models
{
    [Table("CompanyDocumentHistory")]
    public class CompanyDocumentHistory : EntityBase, IEntity
    {
        [Key] public int Id { get; set; }
        public int CompanyDocumentId { get; set; }
        public int CompanyId { get; set; }
        public int CompanyDocumentTypeId { get; set; }
        public string Name { get; set; }
        public string NameFromUser { get; set; }
        public int FileId { get; set; }
        public DateTime? DateBegin { get; set; }
        public DateTime? DateEnd { get; set; }
        public bool? IsActive { get; set; }
        public DateTime Created { get; set; }
        public int CreatorId { get; set; }
        public DateTime Changed { get; set; }
        public int EditorId { get; set; }
        [ForeignKey("CompanyDocumentId")] public virtual CompanyDocument CompanyDocument { get; set; }
        [ForeignKey("CompanyDocumentTypeId")] public virtual CompanyDocumentType CompanyDocumentType { get; set; }
    }
}

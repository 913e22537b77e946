/*
 * A company document: stored and user-given names, owning company, type, optional file id and
 * validity dates, and creator and editor ids and names. Created and Changed are non-nullable here,
 * unlike in the filter.
 */
using System;

namespace AlraNix.API.Domain.Models.Views
{
    public class CompanyDocumentView
    {
        public int Id { get; set; }
        public string FileName { get; set; }
        public string NameFromUser { get; set; }
        public int CompanyId { get; set; }
        public string CompanyFullName { get; set; }
        public bool? IsActive { get; set; }
        public int TypeId { get; set; }
        public string TypeName { get; set; }
        public int? FileId { get; set; }
        public DateTime? DateBegin { get; set; }
        public DateTime? DateEnd { get; set; }
        public int EditorId { get; set; }
        public string EditorName { get; set; }
        public int CreatorId { get; set; }
        public string CreatorName { get; set; }
        public DateTime Created { get; set; }
        public DateTime Changed { get; set; }
    }
}

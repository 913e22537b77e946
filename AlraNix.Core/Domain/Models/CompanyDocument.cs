using AlraNix.Common.Domain;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Domain.Models.Base;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using AlraNix.Domain.Enums;

namespace AlraNix.Domain.Models
{
    [Table("CompanyDocument")]
    public class CompanyDocument : EntityBase, IEntity
    {
        [Key] public int Id { get; set; }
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
        [ForeignKey("CompanyId"), InverseProperty("CompanyDocuments")] public virtual Company Company { get; set; }
        [ForeignKey("CompanyDocumentTypeId")] public virtual CompanyDocumentType CompanyDocumentType { get; set; }
        [ForeignKey("FileId"), InverseProperty("CompanyDocuments")] public virtual CompanyDocumentFile CompanyDocumentFile { get; set; }
        [ForeignKey("CreatorId")] public virtual User User { get; set; }
        [ForeignKey("EditorId")] public virtual User Editor { get; set; }
        [InverseProperty("CompanyDocument")] public virtual ICollection<CompanyDocumentRule> CompanyDocumentRules { get; set; } = new HashSet<CompanyDocumentRule>();

        /// <summary>Document types for the filter list (Id, Name).</summary>
        public static IQueryable GetDocTypesValue()
        {
            using var dc = new AlraNixDataContext();
            return dc.CompanyDocumentTypes.ToList().Select(t => new { t.Id, Name = ResourceHelper.GeneralResource("Company." + t.Name) }).ToList().AsQueryable();
        }

        /// <summary>Stamps creator/editor and dates; the form's check boxes give IsActive and the type (2: related to services, else 1).</summary>
        public void SetParams(int userId, string isActive, string isRelatedToServices)
        {
            if (Id == 0) { Created = DateTime.Now; CreatorId = userId; }
            Changed = DateTime.Now;
            EditorId = userId;
            IsActive = IsChecked(isActive);
            CompanyDocumentTypeId = IsChecked(isRelatedToServices) ? 2 : 1;
        }

        private static bool IsChecked(string value) => !string.IsNullOrEmpty(value) && (value == "on" || value.Equals("true", StringComparison.OrdinalIgnoreCase) || value == "1");

        /// <summary>An edit keeps the version it replaces in CompanyDocumentHistory.</summary>
        public override void OnSaving(ChangeAction action, AlraNixDataContext dc)
        {
            if (action != ChangeAction.Update) return;
            var o = dc.Entry(this).OriginalValues;
            dc.CompanyDocumentHistories.Add(new CompanyDocumentHistory
            {
                CompanyDocumentId = Id, CompanyId = o.GetValue<int>(nameof(CompanyId)), CompanyDocumentTypeId = o.GetValue<int>(nameof(CompanyDocumentTypeId)),
                Name = o.GetValue<string>(nameof(Name)), NameFromUser = o.GetValue<string>(nameof(NameFromUser)), FileId = o.GetValue<int>(nameof(FileId)),
                DateBegin = o.GetValue<DateTime?>(nameof(DateBegin)), DateEnd = o.GetValue<DateTime?>(nameof(DateEnd)), IsActive = o.GetValue<bool?>(nameof(IsActive)),
                Created = o.GetValue<DateTime>(nameof(Created)), CreatorId = o.GetValue<int>(nameof(CreatorId)), Changed = o.GetValue<DateTime>(nameof(Changed)), EditorId = o.GetValue<int>(nameof(EditorId))
            });
        }
    }
}

using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Domain.Models.Base;
using AlraNix.Common.Helpers;
using AlraNix.Helpers;
using System.Linq;
using System.Xml.Linq;
using AlraNix.Common.Domain;
using System.Net;
using AlraNix.Domain.Enums;
using Microsoft.AspNetCore.Http;

namespace AlraNix.Domain.Models
{
    [Table("Company")]
    public class Company : EntityBase, INamedEntity
    {
        [Key] public int Id { get; set; }
        [Required] public string Name { get; set; }
        public string FullName { get; set; }
        public int? ParentId { get; set; }
        public string Path { get; set; }
        public int Level { get; set; }
        public int TypeId { get; set; }
        public bool IsArchive { get; set; }
        public bool? IsBlockTaskCreate { get; set; }
        public Guid? ADGuid { get; set; }
        public string Phone { get; set; }
        public string WEB { get; set; }
        public string Domain { get; set; }
        public string CustomerKey { get; set; }
        public string TimeZone { get; set; }
        public string CurrentLanguage { get; set; }
        public string ServiceDeskPath { get; set; }
        public int? ContactPersonId { get; set; }
        public int? DefaultRoleId { get; set; }
        public int? DirectorId { get; set; }
        public bool NotifyDirectorOnRegistration { get; set; }
        public string SearchString { get; set; }
        public string SearchStringMainFields { get; set; }
        public DateTime? Changed { get; set; }
        public int? EditorId { get; set; }
        [NotMapped] public XElement Data { get => DataMapped.ToXml(); set => DataMapped = value?.ToString(); }
        [Column("Data", TypeName = "xml")] public string DataMapped { get; set; }
        [NotMapped] public string HashId => FormatHelper.EncodeRsa(Id.ToString());
        /// <summary>False: company field values are read from the Data xml; true: from CompanyFieldValues.</summary>
        public static bool IsBetaCfv { get; set; }

        [ForeignKey("ParentId"), InverseProperty("Departments")] public virtual Company Parent { get; set; }
        [InverseProperty("Parent")] public virtual ICollection<Company> Departments { get; set; } = new HashSet<Company>();
        [ForeignKey("ContactPersonId")] public virtual User ContactPerson { get; set; }
        [ForeignKey("DefaultRoleId")] public virtual Role DefaultRole { get; set; }
        [ForeignKey("DirectorId")] public virtual User Director { get; set; }
        [InverseProperty("Company")] public virtual ICollection<CompanyFieldValue> CompanyFieldValues { get; set; } = new HashSet<CompanyFieldValue>();
        [InverseProperty("Company")] public virtual ICollection<User> Users { get; set; } = new HashSet<User>();
        [NotMapped] public ICollection<User> CompanyUsers => Users;
        [InverseProperty("Company")] public virtual ICollection<CompanyManager> CompanyManagers { get; set; } = new HashSet<CompanyManager>();
        [InverseProperty("Company")] public virtual ICollection<CompanyDocument> CompanyDocuments { get; set; } = new HashSet<CompanyDocument>();
        [InverseProperty("Company")] public virtual ICollection<ServiceCompany> ServiceCompanies { get; set; } = new HashSet<ServiceCompany>();
        [InverseProperty("SecondCompany")] public virtual ICollection<AssetLink> AssetLinks { get; set; } = new HashSet<AssetLink>();

        public bool IsArchiveCompany() => IsArchive;

        public override void OnSaving(ChangeAction action, AlraNixDataContext dc)
        {
            if (action == ChangeAction.Delete) return;
            var parent = ParentId.HasValue ? dc.Companies.Find(ParentId.Value) : null;
            Level = parent == null ? 0 : parent.Level + 1;
            FullName = parent == null ? Name : parent.FullName + " / " + Name;
            SearchStringMainFields = string.Join(" ", new[] { Name, FullName, Phone, WEB, Domain }.Where(s => !string.IsNullOrEmpty(s))).ToLower();
            SearchString = GenerateSearchString(dc);
            foreach (var child in dc.Companies.Where(c => c.ParentId == Id).ToList())
                child.OnSaving(action, dc);
        }

        /// <summary>Value of a custom field as stored in Data; a list field gives the item's name.</summary>
        public string GetAttribute(int fieldId)
        {
            var value = Data?.Elements("field").FirstOrDefault(f => (string)f.Attribute("id") == fieldId.ToString())?.Value ?? string.Empty;
            if (value.Length == 0) return value;
            using var dc = new AlraNixDataContext();
            var field = dc.CompanyFields.Find(fieldId);
            if (field?.FieldType == FieldType.Select && int.TryParse(value, out var comboId))
                return dc.CompanyFieldComboBoxes.Find(comboId)?.Name ?? string.Empty;
            return value;
        }

        /// <summary>Value of the custom field that stands for the given main attribute (CompanyField.CustomFieldId).</summary>
        public string GetCustomAttribute(AlraNixDataContext dc, CompanyCustomAttributeType type)
        {
            var fieldId = dc.CompanyFields.Where(f => f.CustomFieldId == (int)type).Select(f => (int?)f.Id).FirstOrDefault();
            return fieldId.HasValue ? GetAttribute(fieldId.Value) : string.Empty;
        }

        /// <summary>Builds the Data xml: given values win, other fields keep the company's current value.</summary>
        public static XElement ConvertAttributesToXml(AlraNixDataContext dc, Company company, Dictionary<int, string> values, IEnumerable<CompanyField> fields)
        {
            var old = company.Data;
            return new XElement("data", fields.Select(f => new XElement("field", new XAttribute("id", f.Id),
            new XText(values != null && values.TryGetValue(f.Id, out var v) ? v ?? string.Empty
                : old?.Elements("field").FirstOrDefault(e => (string)e.Attribute("id") == f.Id.ToString())?.Value ?? string.Empty))));
        }

        /// <summary>Reads the custom fields from the posted form ("field" + id) into Data (a date in server time, as yyyy-MM-ddTHH:mm:ss, read in any language); a field the form does not hold keeps its value.</summary>
        public void SaveAttribute(HttpRequest request, string timeZoneId, AlraNixDataContext dc)
        {
            Data = new XElement("data", dc.CompanyFields.ToList().Select(f =>
                {
                    var value = RequestHelper.QueryForm(request, "field" + f.Id);
                if (value == null)
                    value = Data?.Elements("field").FirstOrDefault(e => (string)e.Attribute("id") == f.Id.ToString())?.Value;
                else if (f.FieldType == FieldType.Date && !string.IsNullOrEmpty(value) && DateTime.TryParse(value, out var date) && !string.IsNullOrEmpty(timeZoneId))
                    value = TimeZoneInfo.ConvertTime(date, TimeZoneInfo.FindSystemTimeZoneById(timeZoneId), TimeZoneInfo.Local).ToString("s");
                return new XElement("field", new XAttribute("id", f.Id), new XText(value ?? string.Empty));
            }));
        }

        /// <summary>Lower-case text of the main fields and custom field values, searched with ILike.</summary>
        public string GenerateSearchString(AlraNixDataContext dc)
        {
            var parts = new List<string> { Name, FullName, Phone, WEB, Domain, CustomerKey };
            if (Data != null) parts.AddRange(Data.Elements("field").Select(e => e.Value));
            return string.Join(" ", parts.Where(p => !string.IsNullOrEmpty(p))).ToLower();
        }

        /// <summary>A new department gets the services of its parent company.</summary>
        public void AssignChildDepartmentsToParentServices(AlraNixDataContext dc)
        {
            foreach (var serviceId in dc.ServiceCompanies.Where(sc => sc.CompanyId == ParentId).Select(sc => sc.ServiceId).ToList())
                if (ServiceCompanies.All(sc => sc.ServiceId != serviceId))
                    ServiceCompanies.Add(new ServiceCompany { ServiceId = serviceId });
        }

        /// <summary>Sets the block on task creation for the company and its departments.</summary>
        public void ChangeCurrentBlockCreateTask(AlraNixDataContext dc, bool value)
        {
            IsBlockTaskCreate = value;
            if (string.IsNullOrEmpty(Path)) return;
            foreach (var c in dc.Companies.Where(c => c.Path.StartsWith(Path) && c.Id != Id).ToList())
                c.IsBlockTaskCreate = value;
        }

        /// <summary>Documents in force today: active and within their dates.</summary>
        public IEnumerable<CompanyDocument> GetActiveCompanyDocuments()
        {
            var today = DateTime.Today;
            return CompanyDocuments.Where(d => d.IsActive != false && (!d.DateBegin.HasValue || d.DateBegin.Value.Date <= today) && (!d.DateEnd.HasValue || d.DateEnd.Value.Date >= today)).ToList();
        }

        /// <summary>Rules of the company's documents that are not in force.</summary>
        public IEnumerable<int> GetNotActiveRuleIds()
        {
            var active = GetActiveCompanyDocuments().Select(d => d.Id).ToList();
            return CompanyDocuments.Where(d => !active.Contains(d.Id)).SelectMany(d => d.CompanyDocumentRules).Select(r => r.Id).ToList();
        }

        public static string GetDocumentsString(AlraNixDataContext dc, int companyId)
        {
            return string.Join(", ", dc.CompanyDocuments.Where(d => d.CompanyId == companyId).OrderBy(d => d.Id).Select(d => d.NameFromUser ?? d.Name).ToList());
        }

        public static string GetTableDocuments(AlraNixDataContext dc, int companyId, string linkStart, string linkEnd)
        {
            var names = dc.CompanyDocuments.Where(d => d.CompanyId == companyId).OrderBy(d => d.Id).Select(d => d.NameFromUser ?? d.Name).ToList();
            return names.Count == 0 ? string.Empty : linkStart + WebUtility.HtmlEncode(string.Join(", ", names)) + linkEnd;
        }
    }
}

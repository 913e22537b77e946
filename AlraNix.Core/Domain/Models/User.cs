using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Domain.Models.Base;
using AlraNix.Common.Helpers;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Xml.Linq;
using AlraNix.Common.Domain;
using Microsoft.AspNetCore.Http;
using AlraNix.Domain.Enums;

namespace AlraNix.Domain.Models
{
    [Table("User")]
    public class User : EntityBase, INamedEntity, IEntityWithService
    {
        [Key] public int Id { get; set; }
        [Required] public string Name { get; set; }
        public string Login { get; set; }
        public string Password { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public string MobilePhone { get; set; }
        public string Position { get; set; }
        public string Comments { get; set; }
        public int CompanyId { get; set; }
        public int RoleId { get; set; }
        public int? ManagerId { get; set; }
        public int DetectManagerRule { get; set; }
        public int? DefaultServiceId { get; set; }
        [ForeignKey("DefaultServiceId")] public virtual Service Service { get; set; }
        public bool IsArchive { get; set; }
        public Guid? ADGuid { get; set; }
        public long? TelegramId { get; set; }
        public DateTime? BlockedTill { get; set; }
        public int FailedAttempts { get; set; }
        public string CurrentLanguage { get; set; }
        public string TimeZone { get; set; }
        public string ServiceDeskPath { get; set; }
        public decimal? Rate { get; set; }
        public byte[] Photo { get; set; }
        public string PhotoContentType { get; set; }
        public string SearchString { get; set; }
        public string SearchStringComboBox { get; set; }
        public DateTime? Changed { get; set; }
        public int? EditorId { get; set; }
        [NotMapped] public string HashId => FormatHelper.EncodeRsa(Id.ToString());
        [NotMapped] public ICollection<UserPhone> Phones => UserPhones;

        [ForeignKey("CompanyId"), InverseProperty("Users")] public virtual Company Company { get; set; }
        [ForeignKey("RoleId")] public virtual Role Role { get; set; }
        [ForeignKey("ManagerId")] public virtual User Manager { get; set; }
        [InverseProperty("User")] public virtual UserData UserData { get; set; }
        [InverseProperty("User")] public virtual ICollection<UserPhone> UserPhones { get; set; } = new HashSet<UserPhone>();
        [InverseProperty("User")] public virtual ICollection<UserDevice> UserDevices { get; set; } = new HashSet<UserDevice>();
        [InverseProperty("User")] public virtual ICollection<UserFile> UserFiles { get; set; } = new HashSet<UserFile>();
        [InverseProperty("User")] public virtual ICollection<UserSchedule> UserSchedules { get; set; } = new HashSet<UserSchedule>();
        [InverseProperty("User")] public virtual ICollection<ServiceUser> ServiceUsers { get; set; } = new HashSet<ServiceUser>();
        [InverseProperty("User")] public virtual ICollection<ServiceOwner> ServiceOwners { get; set; } = new HashSet<ServiceOwner>();
        [InverseProperty("User")] public virtual ICollection<ExecutorGroupExecutor> ExecutorGroupExecutors { get; set; } = new HashSet<ExecutorGroupExecutor>();
        [InverseProperty("User")] public virtual ICollection<ServiceUserSimplyView> ServiceUserSimplyViews { get; set; } = new HashSet<ServiceUserSimplyView>();
        [InverseProperty("Owner")] public virtual ICollection<Asset> AssetOwner { get; set; } = new HashSet<Asset>();
        [InverseProperty("SecondUser")] public virtual ICollection<AssetLink> AssetLinks { get; set; } = new HashSet<AssetLink>();
        [InverseProperty("Director")] public virtual ICollection<Company> DirectorOfCompanies { get; set; } = new HashSet<Company>();
        [InverseProperty("User")] public virtual ICollection<NotificationRule> NotificationRules { get; set; } = new HashSet<NotificationRule>();

        /// <summary>Permission aliases (lower case) of the user's role, for AlraNixPrincipal.</summary>
        public string[] GetPermissions(AlraNixDataContext dc) => dc.GetPermissionsByRole(RoleId);

        /// <summary>Ids of the user's company and its parents, nearest first (from the company Path).</summary>
        private int[] CompanyChain(AlraNixDataContext dc)
        {
            var path = Company?.Path ?? dc.Companies.Where(c => c.Id == CompanyId).Select(c => c.Path).FirstOrDefault();
            var ids = (path ?? "").Split('|', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).Reverse().ToList();
            if (!ids.Contains(CompanyId)) ids.Insert(0, CompanyId);
            return ids.ToArray();
        }

        /// <summary>User's language, else the nearest company's, else the DefaultLanguage setting, else "ru".</summary>
        public string GetLanguage(AlraNixDataContext dc)
        {
            if (!string.IsNullOrEmpty(CurrentLanguage)) return CurrentLanguage;
            foreach (var id in CompanyChain(dc))
            {
                var lang = dc.Companies.Where(c => c.Id == id).Select(c => c.CurrentLanguage).FirstOrDefault();
                if (!string.IsNullOrEmpty(lang)) return lang;
            }
            var setting = dc.Settings.FirstOrDefault(s => s.Key == "DefaultLanguage");
            return !string.IsNullOrEmpty(setting?.Value) ? setting.Value : "ru";
        }

        /// <summary>User's time zone, else the nearest company's, else the TimeZone setting, else the server's.</summary>
        public TimeZoneInfo GetTimeZone(AlraNixDataContext dc)
        {
            var zone = TimeZone;
            if (string.IsNullOrEmpty(zone))
                foreach (var id in CompanyChain(dc))
                    if (!string.IsNullOrEmpty(zone = dc.Companies.Where(c => c.Id == id).Select(c => c.TimeZone).FirstOrDefault())) break;
            if (string.IsNullOrEmpty(zone))
                zone = dc.Settings.Where(s => s.Key == "TimeZone").Select(s => s.Value).FirstOrDefault();
            try { return string.IsNullOrEmpty(zone) ? TimeZoneInfo.Local : TimeZoneInfo.FindSystemTimeZoneById(zone); }
            catch (TimeZoneNotFoundException) { return TimeZoneInfo.Local; }
        }

        /// <summary>Service desk address of the user, else of the user's company.</summary>
        public string GetServiceDeskPath()
        {
            if (!string.IsNullOrEmpty(ServiceDeskPath)) return ServiceDeskPath;
            for (var c = Company; c != null; c = c.Parent)
                if (!string.IsNullOrEmpty(c.ServiceDeskPath)) return c.ServiceDeskPath;
            return string.Empty;
        }

        /// <summary>Manager set on the user, or (InheritFromDepartment) the head of the nearest department that has one other than the user.</summary>
        public User GetManager(AlraNixDataContext dc)
        {
            int? managerId = ManagerId;
            if (DetectManagerRule == (int)DetectUserManagerRule.InheritFromDepartment)
            {
                managerId = null;
                foreach (var id in CompanyChain(dc))
                {
                    managerId = dc.CompanyManagers.Where(m => m.CompanyId == id && !m.IsSubstitute && m.UserId != Id).Select(m => (int?)m.UserId).FirstOrDefault();
                    if (managerId.HasValue) break;
                }
            }
            return managerId.HasValue ? dc.Users.FirstOrDefault(u => u.Id == managerId.Value) : null;
        }

        public string GetManagerName(AlraNixDataContext dc) => GetManager(dc)?.Name ?? string.Empty;

        public string GetTelephonesString() => string.Join(", ", new[] { Phone, MobilePhone }.Concat(UserPhones.Select(p => p.Phone)).Where(p => !string.IsNullOrEmpty(p)).Distinct());

        /// <summary>Stored value of a custom user field.</summary>
        public string GetAttribute(int fieldId)
        {
            return UserData?.Data?.Elements("field").FirstOrDefault(f => (string)f.Attribute("id") == fieldId.ToString())?.Value ?? string.Empty;
        }

        /// <summary>Display text of a custom user field: list item names, file names, dates in the given zone.</summary>
        public static string GetAttribute(int userId, UserField field, string mode, string timeZoneId, XElement data, IQueryable<UserFile> files)
        {
            if (field.FieldType == FieldType.File)
                return string.Join(", ", files.Where(f => f.UserId == userId && f.FieldId == field.Id).Select(f => f.Name).ToList());
            var value = data?.Elements("field").FirstOrDefault(f => (string)f.Attribute("id") == field.Id.ToString())?.Value ?? string.Empty;
            if (value.Length == 0) return value;
            switch (field.FieldType)
            {
                case FieldType.Select:
                return int.TryParse(value, out var id) ? field.UserFieldComboBox.FirstOrDefault(c => c.Id == id)?.NameXml.GetCurrentLanguageText() ?? string.Empty : value;
                case FieldType.Bool:
                return ResourceHelper.GeneralResource(value.Equals("true", StringComparison.OrdinalIgnoreCase) ? "Common.Yes" : "Common.No");
                case FieldType.Date:
                if (DateTime.TryParse(value, out var date) && !string.IsNullOrEmpty(timeZoneId))
                    return TimeZoneInfo.ConvertTime(date, TimeZoneInfo.Local, TimeZoneInfo.FindSystemTimeZoneById(timeZoneId)).ToString(mode == "excel" ? "dd.MM.yyyy HH:mm" : "g");
                return value;
                default:
                return value;
            }
        }

        /// <summary>Builds the Data xml of the user fields: given values win, other fields keep the user's current value.</summary>
        public static XElement ConvertAttributesToXml(User user, Dictionary<int, string> values, IEnumerable<UserField> fields)
        {
            var old = user.UserData?.Data;
            return new XElement("data", fields.ToList().Select(f => new XElement("field", new XAttribute("id", f.Id),
            new XText(values != null && values.TryGetValue(f.Id, out var v) ? v ?? string.Empty
                : old?.Elements("field").FirstOrDefault(e => (string)e.Attribute("id") == f.Id.ToString())?.Value ?? string.Empty))));
        }

        /// <summary>Lower-case text searched in user lists: main fields, company, phones and custom field values.</summary>
        public string GenerateSearchString(AlraNixDataContext dc, string timeZoneId)
        {
            var parts = new List<string> { Name, Login, Email, Phone, MobilePhone, Position, Comments,
                dc.Companies.Where(c => c.Id == CompanyId).Select(c => c.FullName).FirstOrDefault() };
            parts.AddRange(UserPhones.Select(p => p.Phone));
            if (UserData?.Data != null)
            {
                var fields = dc.UserFields.Include(f => f.UserFieldComboBox).ToList();
                var files = dc.UserFiles.Where(f => f.UserId == Id);
                parts.AddRange(fields.Select(f => GetAttribute(Id, f, null, timeZoneId, UserData.Data, files)));
            }
            return string.Join(" ", parts.Where(p => !string.IsNullOrEmpty(p))).ToLower();
        }

        /// <summary>Reads the posted user form: custom fields ("field" + id, dates to server time as yyyy-MM-ddTHH:mm:ss, read in any language, files into UserFiles; a field the form does not hold keeps its value) and the search strings.</summary>
        public void Submit(HttpRequest request, string timeZoneId, AlraNixDataContext dc)
        {
            UserData ??= new UserData();
            var fields = dc.UserFields.Include(f => f.UserFieldComboBox).ToList();
            UserData.Data = new XElement("data", fields.Where(f => f.FieldType != FieldType.File).Select(f =>
                {
                    var value = RequestHelper.QueryForm(request, "field" + f.Id);
                if (value == null)
                    value = GetAttribute(f.Id);
                else if (f.FieldType == FieldType.Date && !string.IsNullOrEmpty(value) && DateTime.TryParse(value, out var date) && !string.IsNullOrEmpty(timeZoneId))
                    value = TimeZoneInfo.ConvertTime(date, TimeZoneInfo.FindSystemTimeZoneById(timeZoneId), TimeZoneInfo.Local).ToString("s");
                return new XElement("field", new XAttribute("id", f.Id), new XText(value ?? string.Empty));
            }));
            if (request.HasFormContentType)
                foreach (var f in fields.Where(f => f.FieldType == FieldType.File))
                {
                    var file = request.Form.Files["field" + f.Id];
                if (file == null || file.Length == 0) continue;
                using var ms = new System.IO.MemoryStream();
                file.CopyTo(ms);
                foreach (var old in UserFiles.Where(x => x.FieldId == f.Id).ToList()) { UserFiles.Remove(old); dc.UserFiles.Remove(old); }
                UserFiles.Add(new UserFile { FieldId = f.Id, Name = System.IO.Path.GetFileName(file.FileName), Data = ms.ToArray() });
            }
        }

        /// <summary>Search strings follow every save.</summary>
        public override void OnSaving(ChangeAction action, AlraNixDataContext dc)
        {
            if (action == ChangeAction.Delete) return;
            SearchString = GenerateSearchString(dc, null);
            SearchStringComboBox = GenerateSearchStringCombobox(dc);
        }

        /// <summary>Lower-case text searched in user pickers: name, login, e-mail, position and company.</summary>
        public string GenerateSearchStringCombobox(AlraNixDataContext dc)
        {
            var company = dc.Companies.Where(c => c.Id == CompanyId).Select(c => c.FullName).FirstOrDefault();
            return string.Join(" ", new[] { Name, Login, Email, Position, company }.Where(p => !string.IsNullOrEmpty(p))).ToLower();
        }

        /// <summary>
        /// Task creation under company documents: when the BlockTaskCreate setting is on and the company (or a parent) blocks creation,
        /// an active document of the company must hold a rule for the service and the task type whose count is not used up.
        /// message gets BlockCreateTreatyInForce, BlockCreateNoneService, BlockCreateNoneType or BlockCreateLimitType.
        /// </summary>
        public bool IsCreateTaskAccess(AlraNixDataContext dc, int companyId, int serviceId, int? taskTypeId, ref string message)
        {
            if (!string.Equals(dc.GetSettingByKey("BlockTaskCreate"), "true", StringComparison.OrdinalIgnoreCase)) return true;
            var path = dc.Companies.Where(c => c.Id == companyId).Select(c => c.Path).FirstOrDefault() ?? "";
            var chain = path.Split('|', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).Append(companyId).ToList();
            if (!dc.Companies.Any(c => chain.Contains(c.Id) && c.IsBlockTaskCreate == true)) return true;
            var today = DateTime.Today;
            var documents = dc.CompanyDocuments.Where(d => chain.Contains(d.CompanyId) && d.CompanyDocumentTypeId == 2 && d.IsActive != false
                && (d.DateBegin == null || d.DateBegin <= today) && (d.DateEnd == null || d.DateEnd >= today)).ToList();
            if (documents.Count == 0) { message = "BlockCreateTreatyInForce"; return false; }
            var rules = documents.SelectMany(d => d.CompanyDocumentRules).Where(r => r.GetCurrentServiceAndRelationsIds(dc).Contains(serviceId)).ToList();
            if (rules.Count == 0) { message = "BlockCreateNoneService"; return false; }
            var lines = rules.SelectMany(r => r.CompanyDocumentRuleTaskTypes.Where(t => t.Matches(taskTypeId)).Select(t => new { r, t })).ToList();
            if (lines.Count == 0) { message = "BlockCreateNoneType"; return false; }
            if (lines.Any(l => !l.t.Count.HasValue || CompanyDocumentRule.GetTasksCount(dc, l.r.GetCurrentServiceAndRelationsIds(dc),
                l.t.TaskTypeId.HasValue || l.t.IsNoneTaskType ? l.t.TaskTypeId : 0, l.t.PeriodTypeId, l.r.CompanyDocument.CompanyId) < l.t.Count.Value)) return true;
            message = "BlockCreateLimitType";
            return false;
        }
    }
}

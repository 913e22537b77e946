using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Xml.Linq;
using AlraNix.Common.Domain;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models.Base;
using Microsoft.EntityFrameworkCore;
using AlraNix.Helpers;
 using Microsoft.AspNetCore.Http;

namespace AlraNix.Domain.Models;

[Table("Asset")]
public class Asset : EntityBase, IEntity
{
    [Key]
    public int Id { get; set; }
    public int TypeId { get; set; }
    public int CategoryId { get; set; }
    public int? ParentId { get; set; }
    public string Path { get; set; }
    public string Name { get; set; }
    public string Breadcrumbs { get; set; }
    public string InventoryNumber { get; set; }
    public string SearchString { get; set; }
    public string Comment { get; set; }
    public bool IsArchive { get; set; }
    public DateTime Created { get; set; }
    public DateTime? Changed { get; set; }
    public int? CreatorId { get; set; }
    public int? EditorId { get; set; }
    public int? OwnerId { get; set; }
    public int? ExternalId { get; set; }
    public int? SoftwareId { get; set; }
    public DateTime? LastSyncDate { get; set; }
    [Column("Data", TypeName = "xml")]
    public string DataMapped { get; set; }
    [NotMapped]
    public XElement Data { get => DataMapped.ToXml(); set => DataMapped = value?.ToString(); }
    [ForeignKey("TypeId")]
    public virtual AssetType AssetType { get; set; }
    [ForeignKey("ParentId")]
    public virtual Asset Parent { get; set; }
    [ForeignKey("CreatorId")]
    public virtual User Creator { get; set; }
    [ForeignKey("EditorId")]
    public virtual User Editor { get; set; }
    [ForeignKey("OwnerId")]
    [InverseProperty("AssetOwner")]
    public virtual User Owner { get; set; }
    [InverseProperty("Asset")]
    public virtual ICollection<AssetFile> AssetFiles { get; set; } = new HashSet<AssetFile>();
    [InverseProperty("Asset")]
    public virtual ICollection<AssetHistory> AssetHistories { get; set; } = new HashSet<AssetHistory>();
    [InverseProperty("Asset")]
    public virtual ICollection<AssetFieldValue> AssetFieldValues { get; set; } = new HashSet<AssetFieldValue>();
    [InverseProperty("FirstAsset")]
    public virtual ICollection<AssetLink> AssetLinks { get; set; } = new HashSet<AssetLink>();
    [InverseProperty("SecondAsset")]
    public virtual ICollection<AssetLink> SecondAssetLinks { get; set; } = new HashSet<AssetLink>();
    [InverseProperty("Asset")]
    public virtual ICollection<ServiceAsset> ServiceAssets { get; set; } = new HashSet<ServiceAsset>();
    [InverseProperty("Asset")]
    public virtual ICollection<TaskAsset> TaskAssets { get; set; } = new HashSet<TaskAsset>();

    [NotMapped]
    public string NameWithInventoryNumber => GenerateFullName(true);
    [NotMapped]
    public string WithSerial => string.IsNullOrEmpty(InventoryNumber) ? Name : $"{Name} ({InventoryNumber})";

    /// <summary>Name, led by the inventory number when the type shows it in names.</summary>
    public string GenerateFullName(bool removeTags = false)
    {
        var name = AssetType != null && AssetType.InventoryNumberInName && !string.IsNullOrEmpty(InventoryNumber) ? InventoryNumber + " " + Name : Name;
        return removeTags ? System.Text.RegularExpressions.Regex.Replace(name ?? "", "<[^>]+>", "").Trim() : name;
    }

    private IEnumerable<AssetTypeField> Fields(IEnumerable<AssetTypeField> fields) => (fields ?? AssetType?.AssetTypeFields ?? new List<AssetTypeField>()).Where(f => f.TypeId == TypeId).OrderBy(f => f.SortOrder);

    /// <summary>Name from the fields shown in lists ("short name: value units"); also rebuilds Breadcrumbs from the parent.</summary>
    public string GenerateName(string timeZoneId = null, IEnumerable<AssetTypeField> fields = null)
    {
        var parts = Fields(fields).Where(f => f.ShowInList && f.FieldType != FieldType.File)
            .Select(f => new { f, v = GetAttribute(Id, f, null, timeZoneId, Data, null) })
            .Where(x => !string.IsNullOrWhiteSpace(x.v)).ToList();
        var name = parts.Count == 0 ? (AssetType?.Name ?? "") : string.Join(" ", parts.Select((x, i) => i == 0 ? x.v :
            $"<span class=\"normal\">{(string.IsNullOrEmpty(x.f.ShortName) ? "" : x.f.ShortName + ": ")}{x.v}{(string.IsNullOrEmpty(x.f.Units) ? "" : " " + x.f.Units)}</span>"));
        Breadcrumbs = (Parent != null ? (Parent.Breadcrumbs ?? Parent.Name) + " / " : "") + name;
        return name;
    }

    /// <summary>Lower-case text of the inventory number, type and every field value.</summary>
    public string GenerateSearchString(string timeZoneId = null, IEnumerable<AssetTypeField> fields = null)
    {
        var values = new List<string> { InventoryNumber, AssetType?.Name, Comment };
        values.AddRange(Fields(fields).Select(f => GetAttribute(Id, f, null, timeZoneId, Data, null)));
        return string.Join(" ", values.Where(v => !string.IsNullOrWhiteSpace(v))).ToLower();
    }

    /// <summary>Raw stored value of a field, "" when absent.</summary>
    public string GetAttribute(int id) => Data?.Elements("field").FirstOrDefault(e => (string)e.Attribute("id") == id.ToString())?.Value ?? "";

    /// <summary>Field value for display: dates in the user's zone, combo ids as names, files as their names ("id|name" with withFileId), flags as Yes unless plain.</summary>
    public string GetAttribute(int assetId, AssetTypeField field, string format, string timeZoneId, XElement data, IEnumerable<AssetFile> files, bool withFileId = false, bool plain = false)
    {
        var value = data?.Elements("field").FirstOrDefault(e => (string)e.Attribute("id") == field.Id.ToString())?.Value ?? "";
        if (value == "") return "";
        switch (field.FieldType)
        {
            case FieldType.Date:
                if (!DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d) && !DateTime.TryParse(value, out d)) return value;
                if (!string.IsNullOrEmpty(timeZoneId)) d = TimeZoneInfo.ConvertTime(d, TimeZoneInfo.Local, TimeZoneInfo.FindSystemTimeZoneById(timeZoneId));
                return string.IsNullOrEmpty(format) || format.ToLower() == "excel" ? d.ToString("g") : d.ToString(format);
            case FieldType.Select:
                var ids = value.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => int.TryParse(s, out var i) ? i : 0).ToList();
                var names = field.AssetTypeFieldComboBox.Where(c => ids.Contains(c.Id)).Select(c => c.NameXml.GetCurrentLanguageText()).ToList();
                return names.Count > 0 ? string.Join(", ", names) : value;
            case FieldType.File:
                var file = files?.FirstOrDefault(f => f.AssetId == assetId && f.FieldId == field.Id);
                return file == null ? value : withFileId ? $"{file.Id}|{file.Name}" : file.Name;
            case FieldType.Bool:
                return plain ? value : (value == "1" || value.ToLower() == "true" ? ResourceHelper.GeneralResource("Common.Yes") : "");
            default:
                return value;
        }
    }

    public bool CanView(AlraNixDataContext dc, User user) => Id == 0 || dc.Assets.Where(a => a.Id == Id).Where(AlraNix.Domain.Specifications.AssetSpecification.AssetByUser(dc, user).Predicate).Any();

    public bool CanEdit(AlraNixDataContext dc, int userId) => CanEdit(dc, dc.Users.First(u => u.Id == userId));

    public bool CanEdit(AlraNixDataContext dc, User user) => dc.RolePermissions.Any(rp => rp.RoleId == user.RoleId && rp.Permission.Alias.ToLower() == "editassets") && CanView(dc, user);

    /// <summary>Takes the form fields "field{id}" (files too) into Data and the typed values the field filters read (AssetFieldValues), stamps creator and editor, and regenerates name and search string.</summary>
    public void Submit(HttpRequest request, int userId, string timeZoneId)
    {
        var form = request.HasFormContentType ? request.Form : null;
        var data = new XElement("data");
        foreach (var f in Fields(null).Where(f => f.FieldType != FieldType.File))
        {
            var v = form?[$"field{f.Id}"].ToString();
            if (v == null) v = GetAttribute(f.Id);
            else if (f.FieldType == FieldType.Date && DateTime.TryParse(v, out var d) && !string.IsNullOrEmpty(timeZoneId))
                v = TimeZoneInfo.ConvertTime(d, TimeZoneInfo.FindSystemTimeZoneById(timeZoneId), TimeZoneInfo.Local).ToString(System.Globalization.CultureInfo.InvariantCulture);
            data.Add(new XElement("field", new XAttribute("id", f.Id), new XText(v ?? "")));
        }
        foreach (var f in Fields(null).Where(f => f.FieldType == FieldType.File))
        {
            var upload = form?.Files[$"field{f.Id}"];
            if (upload != null && upload.Length > 0)
            {
                using var ms = new System.IO.MemoryStream();
                upload.CopyTo(ms);
                var file = AssetFiles.FirstOrDefault(af => af.FieldId == f.Id);
                if (file == null) AssetFiles.Add(file = new AssetFile { FieldId = f.Id });
                file.Name = System.IO.Path.GetFileName(upload.FileName);
                file.Data = ms.ToArray();
            }
            data.Add(new XElement("field", new XAttribute("id", f.Id), new XText(AssetFiles.FirstOrDefault(af => af.FieldId == f.Id)?.Name ?? GetAttribute(f.Id))));
        }
        Data = data;
        foreach (var fv in AlraNix.Domain.Services.AssetImportService.AssetFieldValues(this, Fields(null).ToList()).Where(fv => fv.Id == 0))
            AssetFieldValues.Add(fv);
        if (Id == 0) { Created = DateTime.Now; CreatorId = userId; }
        Changed = DateTime.Now;
        EditorId = userId;
        Name = GenerateName(timeZoneId);
        var search = GenerateSearchString(timeZoneId);
        SearchString = search.Length > 2000 ? search.Substring(0, 1993) + "..." : search;
    }
}

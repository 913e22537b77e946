using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Xml.Linq;
using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;
using Microsoft.EntityFrameworkCore;
using AlraNix.Helpers;

namespace AlraNix.Domain.Models;

[Table("Filter")]
public class Filter : EntityBase, IEntity
{
    [Key]
    public int Id { get; set; }
    public string Name { get; set; }
    public string Page { get; set; }
    public string Action { get; set; }
    [Column("Filter")]
    public string SerializeFilter { get; set; }
    public bool IsPublic { get; set; }
    public bool IsDefault { get; set; }
    public int? UserId { get; set; }
    [Column("NameXml", TypeName = "xml")]
    public string NameXmlMapped { get; set; }
    [NotMapped]
    public XElement NameXml { get => NameXmlMapped.ToXml(); set => NameXmlMapped = value?.ToString(); }
    [ForeignKey("UserId")]
    public virtual User User { get; set; }
    [InverseProperty("Filter")]
    public virtual ICollection<FilterPermission> FilterPermissions { get; set; } = new HashSet<FilterPermission>();
    [InverseProperty("Filter")]
    public virtual ICollection<FilterNotificationRule> FilterNotificationRule { get; set; } = new HashSet<FilterNotificationRule>();

    /// <summary>Puts the client-side filter setting (base64, from the cookie) into view data as "taskfiltersetting";
    /// without one, and when useDefault, the user's default saved filter in the same form.</summary>
    public static void SetCurrentSetting(AlraNixDataContext dc, System.Collections.IDictionary viewData, bool hasSetting, string b64Setting, int userId, bool useDefault = false)
    {
        if (hasSetting && !string.IsNullOrEmpty(b64Setting)) { viewData["taskfiltersetting"] = b64Setting; return; }
        var serialized = useDefault ? dc.Filter.Where(f => f.UserId == userId && f.IsDefault).Select(f => f.SerializeFilter).FirstOrDefault() : null;
        viewData["taskfiltersetting"] = string.IsNullOrEmpty(serialized) ? string.Empty : Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(serialized));
    }
}

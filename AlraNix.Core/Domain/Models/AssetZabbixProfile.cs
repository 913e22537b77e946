using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models;

[Table("AssetZabbixProfile")]
public class AssetZabbixProfile : EntityBase, IEntity
{
    [Key]
    public int Id { get; set; }
    public string Name { get; set; }
    public string Server { get; set; }
    public string Login { get; set; }
    public string Password { get; set; }
    public bool Enabled { get; set; }
    public bool ArchiveAsset { get; set; }
    public bool ManualSyncRequired { get; set; }
    public DateTime? ScheduleTime { get; set; }
    public DateTime LastScheduleSync { get; set; }
    public string OwnerKey { get; set; }
    public string SoftwareKey { get; set; }
    public bool UseHttps { get; set; }
    [NotMapped]
    public string ServerWithProtocol => Server == null || Server.Contains("://") ? Server : (UseHttps ? "https://" : "http://") + Server;
    [InverseProperty("AssetZabbixProfile")]
    public virtual ICollection<AssetZabbixProfileSoftware> AssetZabbixProfileSoftwares { get; set; } = new HashSet<AssetZabbixProfileSoftware>();
    [InverseProperty("AssetZabbixProfile")]
    public virtual ICollection<AssetZabbixProfileTemplate> AssetZabbixProfileTemplates { get; set; } = new HashSet<AssetZabbixProfileTemplate>();
}

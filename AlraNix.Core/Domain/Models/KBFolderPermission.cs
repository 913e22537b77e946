using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models;

[Table("KBFolderPermission")]
public class KBFolderPermission : EntityBase, IEntity
{
    [Key]
    public int Id { get; set; }
    public int FolderId { get; set; }
    public int PermissionId { get; set; }
    public int? UserId { get; set; }
    public int? ServiceId { get; set; }
    public int? CompanyId { get; set; }
    [ForeignKey("FolderId")]
    [InverseProperty("KBFolderPermissions")]
    public virtual KBFolder KBFolder { get; set; }
    [ForeignKey("PermissionId")]
    public virtual KBPermission KBPermission { get; set; }
    [ForeignKey("UserId")]
    public virtual User User { get; set; }
    [ForeignKey("ServiceId")]
    [InverseProperty("KBFolderPermissions")]
    public virtual Service Service { get; set; }
    [ForeignKey("CompanyId")]
    public virtual Company Company { get; set; }
    public string GetMemberName(bool encode = true)
    {
        var name = User != null ? User.Name : Service != null ? Service.Name : Company?.Name ?? "";
        return encode ? System.Net.WebUtility.HtmlEncode(name) : name;
    }
    public Type GetMemberType() => UserId.HasValue ? typeof(User) : ServiceId.HasValue ? typeof(Service) : typeof(Company);
}

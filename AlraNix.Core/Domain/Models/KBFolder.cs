using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;
using Microsoft.EntityFrameworkCore;

namespace AlraNix.Domain.Models;

[Table("KBFolder")]
public class KBFolder : EntityBase, IEntity
{
    [Key]
    public int Id { get; set; }
    public int? ParentId { get; set; }
    public string Name { get; set; }
    public string Path { get; set; }
    public int? SortOrder { get; set; }
    [ForeignKey("ParentId")]
    public virtual KBFolder Parent { get; set; }
    [InverseProperty("KBFolder")]
    public virtual ICollection<KBFolderPermission> KBFolderPermissions { get; set; } = new HashSet<KBFolderPermission>();

    /// <summary>Strongest permission of the user on this folder or (inherit) the nearest one up the tree that grants any; null if none.</summary>
    public KBPermission GetUserPermissions(AlraNixDataContext dc, int userId, bool inherit = true)
    {
        for (var folder = this; folder != null; folder = inherit ? folder.Parent : null)
        {
            var id = folder.Id;
            var best = dc.KBFolderUserViews.Where(v => v.Id == id && v.UserId == userId).AsEnumerable()
                .OrderByDescending(r => r.IsAdmin).ThenByDescending(r => r.CanEditRight).ThenByDescending(r => r.CanEdit)
                .ThenByDescending(r => r.CanPublicate).ThenByDescending(r => r.CanCreate).ThenByDescending(r => r.CanView).FirstOrDefault();
            if (best != null)
                return dc.KBPermissions.FirstOrDefault(p => p.Id == best.PermissionId);
        }
        return null;
    }

    public bool IsUserAdminInTree(AlraNixDataContext dc, int userId)
    {
        for (var folder = this; folder != null; folder = folder.Parent)
        {
            var id = folder.Id;
            if (dc.KBFolderUserViews.Any(v => v.Id == id && v.UserId == userId && v.IsAdmin)) return true;
        }
        return false;
    }
}

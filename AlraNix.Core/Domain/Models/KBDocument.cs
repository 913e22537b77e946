using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;
using Microsoft.EntityFrameworkCore;

namespace AlraNix.Domain.Models;

[Table("KBDocument")]
public class KBDocument : EntityBase, IEntity
{
    [Key]
    public int Id { get; set; }
    public int ParentId { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public bool IsPublished { get; set; }
    public DateTime CreateDate { get; set; }
    public DateTime ChangeDate { get; set; }
    public DateTime? PublishDate { get; set; }
    public int? CreatorId { get; set; }
    public int? EditorId { get; set; }
    public int Rating { get; set; }
    [ForeignKey("ParentId")]
    public virtual KBFolder Parent { get; set; }
    [ForeignKey("CreatorId")]
    public virtual User Creator { get; set; }
    [ForeignKey("EditorId")]
    public virtual User Editor { get; set; }
    [InverseProperty("KBDocument")]
    public virtual ICollection<KBDocumentFile> KBDocumentFiles { get; set; } = new HashSet<KBDocumentFile>();
    [InverseProperty("KBDocument")]
    public virtual ICollection<KBDocumentTag> KBDocumentTags { get; set; } = new HashSet<KBDocumentTag>();

    public KBPermission GetUserPermissions(AlraNixDataContext dc, int userId) => (Parent ?? dc.KBFolders.FirstOrDefault(f => f.Id == ParentId))?.GetUserPermissions(dc, userId);

    public bool CanUserView(AlraNixDataContext dc, int userId)
    {
        var p = GetUserPermissions(dc, userId);
        return p != null && (p.IsAdmin || ((p.CanEdit || p.CanCreate) && CreatorId == userId) || (p.CanView && (IsPublished || CreatorId == userId)));
    }

    public bool CanUserEdit(AlraNixDataContext dc, int userId)
    {
        var p = GetUserPermissions(dc, userId);
        return p != null && (p.IsAdmin || p.CanEdit || (p.CanCreate && CreatorId == userId));
    }

    /// <summary>Documents whose name or text holds the words, in the folder (0: all).</summary>
    public static IQueryable<KBDocument> GetDocumentTextSearchQuery(AlraNixDataContext dc, string search, int folderId, int userId)
    {
        var pattern = "%" + search + "%";
        return dc.KBDocuments.Where(d => (folderId == 0 || d.ParentId == folderId) && (EF.Functions.ILike(d.Name, pattern) || EF.Functions.ILike(d.Description, pattern)));
    }

    /// <summary>Documents having a tag (or tag synonym) that matches the text.</summary>
    public static IQueryable<KBDocument> GetTagSearchQuery(AlraNixDataContext dc, string search, int folderId)
    {
        var pattern = "%" + search + "%";
        return dc.KBDocuments.Where(d => (folderId == 0 || d.ParentId == folderId) && d.KBDocumentTags.Any(t => EF.Functions.ILike(t.KBTag.Value, pattern) || t.KBTag.KBTagSynonyms.Any(s => EF.Functions.ILike(s.Value, pattern))));
    }
}

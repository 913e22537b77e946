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

namespace AlraNix.Domain.Models
{
    [Table("Role")]
    public class Role : LocalizedEntityBase, INamedEntity
    {
        [Key] public int Id { get; set; }
        public enum Code { editusers, viewusers, showusersall }
        public enum Types { Executor = 1, Author = 2 }
        public int TypeId { get; set; }
        public int SortOrder { get; set; }
        public decimal? Rate { get; set; }
        public int? AutoUpdateTimeout { get; set; }
        public int? CommentEditTimeout { get; set; }
        public string AvailableRolesForCreate { get; set; }
        public string AvailableRolesForDelete { get; set; }
        public DateTime? Changed { get; set; }
        public int? EditorId { get; set; }
        [NotMapped] public string Acronym { get; set; }
        [NotMapped] public XElement AcronymXml { get => AcronymXmlMapped.ToXml(); set => AcronymXmlMapped = value?.ToString(); }
        [Column("AcronymXml", TypeName = "xml")] public string AcronymXmlMapped { get; set; }

        [NotMapped] public bool IsExecutor => TypeId == (int)Types.Executor;
        [InverseProperty("Role")] public virtual ICollection<RolePermission> RolePermissions { get; set; } = new HashSet<RolePermission>();
        [InverseProperty("Role")] public virtual ICollection<TaskTypeFieldPermission> TaskTypeFieldPermissions { get; set; } = new HashSet<TaskTypeFieldPermission>();
        [InverseProperty("Role")] public virtual ICollection<TaskTypeMainFieldPermission> TaskTypeMainFieldPermissions { get; set; } = new HashSet<TaskTypeMainFieldPermission>();
        public override void OnLoaded()
        {
            base.OnLoaded();
            Acronym = AcronymXml.GetCurrentLanguageText();
        }
        /// <summary>True if the role holds the permission alias (read from the database).</summary>
        public bool HasPermission(AlraNixDataContext dc, string alias)
        {
            alias = alias.ToLower();
            return dc.RolePermissions.Any(rp => rp.RoleId == Id && rp.Permission.Alias.ToLower() == alias);
        }
        /// <summary>Same as HasPermission, through the context's cached role permissions.</summary>
        public bool HasPermissionCache(string alias)
        {
            using var dc = new AlraNixDataContext();
            return dc.GetPermissionsByRole(Id).Contains(alias.ToLower());
        }
    }
}

using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models
{
    [Table("ADSyncProfile")]
    public class ADSyncProfile : EntityBase, IEntity
    {
        public ADSyncProfile()
        {
            // Both collections start empty so a new profile can take child rows before it is
            // saved.
            ADSyncExcludedGroups = new HashSet<ADSyncExcludedGroup>();
            ADSyncUserFields = new HashSet<ADSyncUserField>();
        }

        /// <summary>
        /// Шаги мастера синхронизации (Step)
        /// </summary>
        public enum ADSyncSteps
        {
            SyncUsersPhoto = 5
        }

        [Key]
        public int Id { get; set; }

        [Required]
        public string Name { get; set; }

        public bool Enabled { get; set; }
        public string LDAPPath { get; set; }
        public int? CompanyId { get; set; }
        public int? UserRoleId { get; set; }
        public string UserLogin { get; set; }
        public string UserName { get; set; }
        public string UserEmail { get; set; }
        public string UserPhone { get; set; }
        public string UserDescription { get; set; }
        public string DomainNames { get; set; }
        public bool? BlockedManualInputDepartments { get; set; }
        public bool? BlockedManualInputUsers { get; set; }
        public DateTime? ScheduleTime { get; set; }
        public DateTime? LastScheduleSync { get; set; }
        public bool? ManualSyncRequired { get; set; }
        public bool? TestMode { get; set; }
        public int? Step { get; set; }
        public string UserPosition { get; set; }
        public bool UseOU { get; set; }
        public bool? DepartmentsSyncDisabled { get; set; }
        public string SyncUserName { get; set; }
        public string SyncPassword { get; set; }
        public bool UseSSL { get; set; }
        public string UserMobile { get; set; }
        public string UserOtherPhone { get; set; }
        public bool DepartmentsUpdateDisabled { get; set; }

        /// <summary>
        /// InverseProperty pairs this collection with ADSyncExcludedGroup.ADSyncProfile, whose
        /// ProfileId holds the key.
        /// </summary>
        [InverseProperty("ADSyncProfile")]
        public virtual ICollection<ADSyncExcludedGroup> ADSyncExcludedGroups { get; set; }
        
        [InverseProperty("ADSyncProfile")]
        public virtual ICollection<ADSyncUserField> ADSyncUserFields { get; set; }
        
        [ForeignKey("CompanyId")]
        public virtual Company Company { get; set; }
        
        [ForeignKey("UserRoleId")]
        public virtual Role Role { get; set; }
        
        [NotMapped]
        public string LDAPPathBegin
        {
            get
            {
                var result = LDAPPath
                    .ToUpper()
                    .Replace("LDAP://", "");
                // Keeps the text before the first slash, here DC1.CORP.LOCAL:636; a slash at index
                // 0, or no slash, leaves the string whole.
                return (result.IndexOf("/", StringComparison.Ordinal) > 0)
                    ? result.Substring(0, result.IndexOf("/", StringComparison.Ordinal))
                    : result;
            }
        } 
        
        [NotMapped]
        public string LDAPPathBeginNoPort
        {
            get
            {
                var result = LDAPPathBegin;
                // Cuts at the first colon, so DC1.CORP.LOCAL:636 gives DC1.CORP.LOCAL; a colon at
                // index 0, or no colon, returns the value unchanged.
                var pos = result.IndexOf(":", StringComparison.Ordinal);
                return (pos > 0) 
                    ? result.Substring(0, pos) 
                    : result;
            }
        } 
    }
}

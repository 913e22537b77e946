/*
 * Entity mapped to table ADSyncExcludedGroup, with a required name, a Guid and an optional
 * groupType, and tied to one group type and one profile through the TypeId and ProfileId foreign
 * keys.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models
{
    [Table("ADSyncExcludedGroup")]
    public class ADSyncExcludedGroup : EntityBase, IEntity
    {
        public ADSyncExcludedGroup()
        {
        }

        [Key]
        public int Id { get; set; }

        public int TypeId { get; set; }
        public int ProfileId { get; set; }
        public Guid Guid { get; set; }

        [Required]
        public string Name { get; set; }

        public int? groupType { get; set; }

        /// <summary>
        /// ForeignKey makes TypeId the key column for this navigation; the matching collection is
        /// ADSyncExcludedGroupType.ADSyncExcludedGroups.
        /// </summary>
        [ForeignKey("TypeId")]
        public virtual ADSyncExcludedGroupType ADSyncExcludedGroupType { get; set; }

        [ForeignKey("ProfileId")]
        public virtual ADSyncProfile ADSyncProfile { get; set; }
    }
}

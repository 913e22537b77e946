/*
 * Lookup entity for table ADSyncExcludedGroupType, holding a required name and the collection of
 * ADSyncExcludedGroup rows whose TypeId points at it.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;

namespace AlraNix.Domain.Models
{
    [Table("ADSyncExcludedGroupType")]
    public class ADSyncExcludedGroupType : EntityBase, IEntity
    {
        public ADSyncExcludedGroupType()
        {
            // Starts empty so code can add groups to a new instance without a null check.
            ADSyncExcludedGroups = new HashSet<ADSyncExcludedGroup>();
        }

        [Key]
        public int Id { get; set; }

        [Required]
        public string Name { get; set; }

        [InverseProperty("ADSyncExcludedGroupType")]
        public virtual ICollection<ADSyncExcludedGroup> ADSyncExcludedGroups { get; set; }
    }
}

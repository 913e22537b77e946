/*
 * Filter criteria for companies: text matches, an optional AD guid and archive flag, and a Changed
 * date with LessThan and MoreThan bounds. Parent, type and contact-person ids each arrive as one
 * string.
 */
using System;
using AlraNix.Common.Helpers;

namespace AlraNix.API.Domain.Models.Views
{
    public class CompanyFilter
    {
        public string Name { get; set; }
        public string Domain { get; set; }
        public string Note { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        /// <summary>
        /// The three ArrayOf properties are computed on each read from their matching string
        /// through RequestHelper.GetIdsFromString, so only ParentIds, TypeIds and ContactPersonIds
        /// are ever set.
        /// </summary>
        public int[] ArrayOfParentIds => RequestHelper.GetIdsFromString(ParentIds);
        public int[] ArrayOfTypeIds => RequestHelper.GetIdsFromString(TypeIds);
        public int[] ArrayOfContactPersonIds => RequestHelper.GetIdsFromString(ContactPersonIds);
        public Guid? ADGuid { get; set; }
        public bool? IsArchive { get; set; }
        public DateTime? Changed { get; set; }
        public DateTime? ChangedLessThan { get; set; }
        public DateTime? ChangedMoreThan { get; set; }
        public string ParentIds { get; set; }
        public string TypeIds { get; set; }
        public string ContactPersonIds { get; set; }
        public string Path { get; set; }
    }
}

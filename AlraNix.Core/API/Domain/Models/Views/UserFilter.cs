/*
 * Query criteria for user lists. Company, role and user id lists arrive as strings, and
 * RequestHelper.GetIdsFromString parses them each time the matching ArrayOf property is read. The
 * remaining criteria are text fields, an optional ADGuid, an archive flag and change-date bounds.
 */
using System;
using AlraNix.Common.Helpers;

namespace AlraNix.API.Domain.Models.Views
{
    public class UserFilter
    {
        public Guid? ADGuid { get; set; }

        public string CompanyIds { get; set; }

        public string RoleIds { get; set; }

        public string Ids { get; set; }
        
        /// <summary>
        /// There is no setter, and every read parses the current CompanyIds again.
        /// </summary>
        public int[] ArrayOfCompanyIds
        {
            get
            {
                return RequestHelper.GetIdsFromString(this.CompanyIds);
            }
        }

        public int[] ArrayOfRoleIds
        {
            get
            {
                return RequestHelper.GetIdsFromString(this.RoleIds);
            }
        }

        public int[] ArrayOfIds
        {
            get
            {
                return RequestHelper.GetIdsFromString(this.Ids);
            }
        }

        public string CompanyName { get; set; }

        public string CompanyPath { get; set; }

        public string Email { get; set; }

        /// <summary>
        /// This is nullable, so an unset archive criterion stays distinct from false.
        /// </summary>
        public bool? IsArchive { get; set; }

        public string Login { get; set; }

        public string MobilePhone { get; set; }

        public string Name { get; set; }

        public string Phone { get; set; }
        
        public string MainPhone { get; set; }

        public string Position { get; set; }

        public string Comments { get; set; }

        /// <summary>
        /// Changed has LessThan and MoreThan companions, as in TaskFilter.
        /// </summary>
        public DateTime? Changed { get; set; }

        public DateTime? ChangedLessThan { get; set; }

        public DateTime? ChangedMoreThan { get; set; }
    }
}

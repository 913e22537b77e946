/*
 * User read model with contact details, company, role, time zone, manager fields and a phone list
 * that starts empty rather than null.
 */
using System;
using AlraNix.Common.Helpers;

namespace AlraNix.API.Domain.Models.Views
{
    public class UserView
    {
        public Guid? ADGuid { get; set; }

        public string Comments { get; set; }

        public int CompanyId { get; set; }

        public string CompanyName { get; set; }

        public string CompanyPath { get; set; }

        public string CurrentLanguage { get; set; }

        public string Email { get; set; }

        public int Id { get; set; }

        public bool IsArchive { get; set; }

        public string Login { get; set; }

        public string MobilePhone { get; set; }

        public string Name { get; set; }

        public string Phone { get; set; }

        public string Position { get; set; }

        public int RoleId { get; set; }

        public string TimeZone { get; set; }

        public DateTime? Changed { get; set; }

        public UserPhoneView[] Phones { get; set; } = Array.Empty<UserPhoneView>();

        public int? DetectManagerRule { get; set; }

        public int? ManagerId { get; set; }

        /// <summary>
        /// This value is derived, not stored. Each read passes the current TimeZone to
        /// FormatHelper.GetUtcOffset. The setter is empty, so assigning a value, for example during
        /// request binding, has no effect and the next read still comes from TimeZone.
        /// </summary>
        public string UtcOffset
        {
            get { return FormatHelper.GetUtcOffset(this.TimeZone); }

            set { }
        }
    }
}

/*
 * Holds a user's profile data: contact details, company, role, service desk path, availability,
 * language and time zone. HashId and RoleName are computed on each read, from Id via
 * FormatHelper.EncodeRsa and from RoleNameXml via LINQHelper.GetCurrentLanguageText.
 * GetTelephonesString builds a localized phone line.
 */
using System.Collections.Generic;
using System.Xml.Linq;

using AlraNix.Common.Helpers;

namespace AlraNix.Domain.ViewModels
{
    public class UserDetails
    {
        private int? _roleId;

        public int Id { get; set; }

        /// <summary>
        /// Formats Id with the current culture before encoding, unlike UserView, which uses the
        /// invariant culture.
        /// </summary>
        public string HashId => FormatHelper.EncodeRsa(Id.ToString());

        public int UserId { get; set; }

        /// <summary>
        /// Reads never yield null: setting RoleId to null and reading it back gives 0.
        /// </summary>
        public int? RoleId { get => _roleId ?? 0; set => _roleId = value; }

        public int CompanyId { get; set; }

        public string Login { get; set; }

        public string Password { get; set; }

        public string Name { get; set; }

        public string Email { get; set; }

        public string Phone { get; set; }

        public string MobilePhone { get; set; }

        public string Comments { get; set; }

        public string ServiceDeskPath { get; set; }

        public decimal? Rate { get; set; }

        public bool IsArchive { get; set; }

        public string UserHash { get; set; }

        public string RoleName => LINQHelper.GetCurrentLanguageText(RoleNameXml);
        public XElement RoleNameXml { get; set; }

        public string CompanyName { get; set; }

        public int? DefaultServiceId { get; set; }

        public string Position { get; set; }

        public string RowClass { get; set; }
        
        public bool? IsAvailable { get; set; }

        public string IsAvailableTitle { get; set; }

        /// <summary>
        /// Adds a work entry and a mobile entry only for non-empty numbers. Each entry is the
        /// resource text directly followed by the number, and the entries are joined by "; ". With
        /// neither number set the result is empty.
        /// </summary>
        public string GetTelephonesString()
        {
            var ret = new List<string>();

            if (!string.IsNullOrEmpty(Phone))
            {
                ret.Add(ResourceHelper.GeneralResource("User.Work") + Phone);
            }

            if (!string.IsNullOrEmpty(MobilePhone))
            {
                ret.Add(ResourceHelper.GeneralResource("User.Cell") + MobilePhone);
            }

            return string.Join("; ", ret.ToArray());
        }

        public string ManagerName { get;  set; }
        public string CurrentLanguage { get; set; }
        public string TimeZone { get; set; }
        public bool IsBlocked {  get; set; }
    }
}

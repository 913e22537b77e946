/*
 * Profile of the signed-in user: contact details, login, role id and type, company, UTC offset and
 * language, plus an optional default task filter id.
 */
using System;

namespace AlraNix.API.Domain.Models.Views
{
    public class CurrenUserInfo
    {
        public int Id { get; set; }

        public string UtcOffset { get; set; }

        public string Language { get; set; }

        public string Email { get; set; }

        public bool IsArchive { get; set; }

        public string Login { get; set; }

        public string MobilePhone { get; set; }

        public string Name { get; set; }

        public string Phone { get; set; }

        public string Position { get; set; }

        public int RoleId { get; set; }

        public int RoleType { get; set; }

        /// <summary>
        /// This starts as an empty array, so a serializer writes [] rather than null unless a
        /// caller assigns null.
        /// </summary>
        public object[] Phones { get; set; } = Array.Empty<object>();

        public string Comments { get; set; }

        public int CompanyId { get; set; }

        public int? DefaultTaskFilterId { get; set; }
    }
}

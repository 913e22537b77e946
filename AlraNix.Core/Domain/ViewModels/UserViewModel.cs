/*
 * Provides UserAdditionalFieldValueView, an id, name and value triple, and UserView, a user row.
 * UserView converts implicitly to and from Models.User, copying name, email, company, company id,
 * position, role id, time zone and id. The other UserView members, such as Role and
 * ExecutorGroupName, stay at their defaults.
 */
using System.Globalization;

using AlraNix.Common.Domain;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;

namespace AlraNix.Domain.ViewModels
{
    public class UserAdditionalFieldValueView
    {
        public int Id { get; set; }
        public string Name { get; set; }

        public string Value { get; set; }
    }

    public class UserView : IEntity
    {
        public int Id { get; set; }

        /// <summary>
        /// Id is formatted with the invariant culture, so the text handed to FormatHelper.EncodeRsa
        /// does not vary with thread culture.
        /// </summary>
        public string HashId => FormatHelper.EncodeRsa(Id.ToString(CultureInfo.InvariantCulture));
        public string Name { get; set; }
        public CompanyView Company { get; set; }
        public int CompanyId { get; set; }
        public bool IsArchive { get; set; }
        public string Position { get; set; }
        public string Email { get; set; }
        public int? ExecutorGroupId { get; set; }
        public string ExecutorGroupName { get; set; }
        public int? RoleId { get; set; }
        public Role Role { get; set; }
        public string RoleName { get; set; }
        public string FunctionalRoleClassName { get; set; }
        public int? SortOrder { get; set; }
        public int? CategoryId { get; set; }
        public string TimeZone { get; set; }

        /// <summary>
        /// No null check is made, so converting a null user throws NullReferenceException.
        /// </summary>
        public static implicit operator UserView(Models.User u)
        {
            return new UserView()
            {
                Name = u.Name,
                Email = u.Email,
                Company = u.Company,
                CompanyId = u.CompanyId,
                Position = u.Position,
                RoleId = u.RoleId,
                TimeZone = u.TimeZone,
                Id = u.Id
            };
        }

        /// <summary>
        /// A null RoleId becomes 0 on the model; converting back gives RoleId 0, not null. A null
        /// view throws NullReferenceException.
        /// </summary>
        public static implicit operator Models.User(UserView u)
        {
            return new Models.User()
            {
                Name = u.Name,
                Email = u.Email,
                Company = u.Company,
                CompanyId = u.CompanyId,
                Position = u.Position,
                RoleId = u.RoleId ?? 0,
                TimeZone = u.TimeZone,
                Id = u.Id
            };
        }
    }
}

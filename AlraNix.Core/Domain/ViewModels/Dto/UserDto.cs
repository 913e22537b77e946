/*
 * A flat user record with an optional company, buildable implicitly from a User model, plus a
 * HashId computed from Id on each read.
 */
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using System.Globalization;

namespace AlraNix.Domain.ViewModels.Dto
{
    public class UserDto
    {
        public int Id { get; set; }

        public string HashId
            => FormatHelper.EncodeRsa(Id.ToString(CultureInfo.InvariantCulture));

        public string Name { get; set; }
        public CompanyDto Company { get; set; }
        public int CompanyId { get; set; }
        public bool IsArchive { get; set; }
        public string Position { get; set; }
        public string Phone { get; set; }
        public int? SortOrder { get; set; }

        /// <summary>
        /// IsArchive and SortOrder are not copied, so they stay false and null; a null User throws.
        /// </summary>
        public static implicit operator UserDto(User u)
            => new UserDto()
            {
                Name = u.Name,
                Company = u.Company,
                CompanyId = u.CompanyId,
                Position = u.Position,
                Phone = u.Phone,
                Id = u.Id
            };
    }
}

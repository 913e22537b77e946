/*
 * A flat company record that can be built implicitly from a Company model and exposes a computed
 * HashId.
 */
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using System.Globalization;

namespace AlraNix.Domain.ViewModels.Dto
{
    public class CompanyDto
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string FullName { get; set; }
        public string Path { get; set; }

        /// <summary>
        /// Recomputed on every read from the invariant-culture text of Id, so it follows later
        /// changes to Id.
        /// </summary>
        public string HashId
            => FormatHelper.EncodeRsa(Id.ToString(CultureInfo.InvariantCulture));

        /// <summary>
        /// Copies Id, Name, Path and FullName; a null Company throws when its members are read.
        /// </summary>
        public static implicit operator CompanyDto(Company c)
            => new ()
            {
                Id = c.Id,
                Name = c.Name,
                Path = c.Path,
                FullName = c.FullName,
            };
    }
}

using System.Security.Claims;
using AlraNix.Domain.Models;
using AlraNix.Helpers;
using AlraNix.Security;

namespace AlraNix.Domain.Security
{
    /// <summary>
    /// Identity of a signed-in user: the user's own fields, the resolved language and time zone, the
    /// database of the request. The user's id and name are also claims, so the claims transformer can
    /// rebuild it from a plain cookie identity.
    /// </summary>
    public class AlraNixIdentity : ClaimsIdentity, IAlraNixIdentity
    {
        public const string AuthType = "AlraNix";

        public AlraNixIdentity()
        {
        }

        public AlraNixIdentity(User user, AlraNixDataContext dc)
            : base(new[] { new Claim(ClaimTypes.NameIdentifier, user.Id.ToString()), new Claim(ClaimTypes.Name, user.Name ?? string.Empty) }, AuthType)
        {
            Id = user.Id;
            RoleId = user.RoleId;
            CompanyId = user.CompanyId;
            Login = user.Login;
            Password = user.Password;
            Rate = user.Rate;
            TimeZoneId = user.GetTimeZone(dc).Id;
            Language = user.GetLanguage(dc);
            DbName = AppServicesHelper.GetDbNameFromXHeader();
        }

        public int Id { get; set; }
        public int RoleId { get; set; }
        public int CompanyId { get; set; }
        public string TimeZoneId { get; set; }
        public string Language { get; set; }
        public string Login { get; set; }
        public string Password { get; set; }
        public decimal? Rate { get; set; }
        public string DbName { get; set; }
    }
}

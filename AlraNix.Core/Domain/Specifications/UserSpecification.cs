/*
 * Builds user filters for name search, for archive state and for what the current principal may
 * see.
 */
using System.Linq;
using AlraNix.Domain.Models;
using AlraNix.Security;
using AlraNix.Specifications;
using Microsoft.EntityFrameworkCore;

namespace AlraNix.Domain.Specifications
{
    public static class UserSpecification
    {
        /// <summary>
        /// Формат строки поиска
        /// "текст" - точное совпадение
        /// текст - совпадает часть
        /// </summary>
        /// <param name="search">Строка поиска</param>
        /// <returns></returns>
        public static Specification<User> Search(string search)
        {
            if (string.IsNullOrEmpty(search))
            {
                return new Specification<User>(a => true);
            }

            // Quote detection uses the trimmed input, so an entry with spaces around its quotes
            // still counts as quoted. The quotes are then stripped and the name is compared
            // exactly in lowercase.
            var quoted = search.Trim().FirstOrDefault() == '"' && search.Trim().LastOrDefault() == '"';
            search = search.ToLower().Trim().Trim('"');
            if (quoted)
            {
                return new Specification<User>(u => u.Name.ToLower() == search);
            }

            var criteria = search.Replace(' ', '%');
            search = $"%{criteria}%";

            return new Specification<User>(u => EF.Functions.ILike(u.Name, search));
        }

        /// <summary>
        /// Неархивные пользователи
        /// </summary>
        public static Specification<User> NotArchive()
        {
            return new Specification<User>(u => !u.IsArchive && !u.Company.IsArchive);
        }

        public static Specification<User> VisibleFor(AlraNixDataContext dc, IAlraNixPrincipal principal)
        {
            // Holders of the showusersall role see all users without a database lookup.
            if (principal.IsInRole("showusersall"))
            {
                return new Specification<User>(e => true);
            }


            var identity = (IAlraNixIdentity)principal.Identity;
            // Runs a query immediately, while the specification is built, and First throws if no
            // user has the identity's id.
            var path = dc.Users.Where(u => u.Id == identity.Id).Select(u => u.Company.Path).First();

            // Keeps users whose company path begins with the viewer's company path: that company
            // and any company whose path extends it.
            return new Specification<User>(e => e.Company.Path.StartsWith(path));
        }
    }
}

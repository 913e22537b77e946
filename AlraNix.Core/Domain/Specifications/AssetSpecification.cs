#nullable disable
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Principal;
using AlraNix.Domain.Models;
using Microsoft.EntityFrameworkCore;
using AlraNix.Specifications;

using AlraNix.Security;

namespace AlraNix.Domain.Specifications
{
    /// <summary>
    /// Спецификации запросов для модели Asset
    /// </summary>
    public static class AssetSpecification
    {
        /// <summary>
        /// Возвращает активы, доступные указанному пользователю
        /// </summary>
        /// <param name="dc">Контекст базы данных</param>
        /// <param name="principal">Принципал пользователя</param>
        /// <returns>Спецификация</returns>
        public static Specification<Asset> AssetByUser(AlraNixDataContext dc, IAlraNixPrincipal principal)
        {
            // The principal's identity must be an IAlraNixIdentity, or the cast throws; only its
            // Id is used to build the filter.
            var identity = (IAlraNixIdentity)principal.Identity;
            return AssetByUser(dc, identity.Id);
        }

        /// <summary>
        /// Возвращает активы, доступные указанному пользователю
        /// </summary>
        /// <param name="dc">Контекст базы данных</param>
        /// <param name="userId">Id пользователя</param>
        /// <returns>Спецификация</returns>
        public static Specification<Asset> AssetByUser(AlraNixDataContext dc, int userId)
        {
            // These are the only asset permission aliases that are checked. The query below keeps
            // just those granted to the user's role.
            var permissions = new[]
            {
                "viewassets",
                "browseowncompanyassets",
                "browseowndepartmentassets",
                "browseownassets"
            };

            // First() throws if no user has this Id. One query reads both the role and the path of
            // the user's company.
            var user = dc.Users.Where(u => u.Id == userId)
                .Select(u => new { roleId = u.RoleId, path = u.Company.Path })
                .First();
            var userCompanyPath = user.path;

            // The alias is lowercased before it is compared with the list, and the selected alias
            // is lowercased too.
            permissions = dc.RolePermissions
                .Where(x => x.RoleId == user.roleId && permissions.Contains(x.Permission.Alias.ToLower()))
                .Select(x => x.Permission.Alias.ToLower())
                .ToArray();

            // The order of the checks in the private overload decides which permission wins.
            return AssetByUser(permissions, userId, userCompanyPath);
        }

        /// <summary>
        /// Возвращает активы, доступные указанному пользователю
        /// </summary>
        /// <param name="dc">Контекст базы данных</param>
        /// <param name="user">Пользователь</param>
        /// <returns>Спецификация</returns>
        public static Specification<Asset> AssetByUser(AlraNixDataContext dc, User user)
        {
            // This is the same permission list as the userId overload. Here the role and company
            // come from the given User instead of a user lookup.
            var permissions = new[]
            {
                "viewassets",
                "browseowncompanyassets",
                "browseowndepartmentassets",
                "browseownassets"
            };

            // First() throws if user.CompanyId matches no company.
            var userCompanyPath = dc.Companies.Where(c => c.Id == user.CompanyId)
                .Select(c => c.Path).First();

            permissions = dc.RolePermissions
                    .Where(x => x.RoleId == user.RoleId && permissions.Contains(x.Permission.Alias.ToLower()))
                    .Select(x => x.Permission.Alias.ToLower())
                    .ToArray();

            return AssetByUser(permissions, user.Id, userCompanyPath);
        }

        /// <summary>
        /// Возвращает активы, доступные указанным правам пользователя
        /// </summary>
        /// <param name="userPermissions">Права пользователя на работу с активами</param>
        /// <param name="userId">Id пользователя</param>
        /// <param name="companyPath">Путь к компании пользователя</param>
        /// <returns>Спецификация</returns>
        private static Specification<Asset> AssetByUser(string[] userPermissions, int userId, string companyPath)
        {
            // Without viewassets, no asset matches, whatever other permissions the role has.
            if(!userPermissions.Contains("viewassets"))
                return new Specification<Asset>(a => false);
            
            // The widest scope is checked first, so a role holding several browse permissions gets
            // the company-wide filter.
            if (userPermissions.Contains("browseowncompanyassets"))
            {
                // This takes the first path segment plus the separator. For example, path "12|40|"
                // gives "12|", which matches every company under root 12. Keeping the trailing "|"
                // stops "12|" from matching "120|".
                var rootCompany = (companyPath.Split('|')[0]) + "|";
                return new Specification<Asset>(a => a.Owner.Company.Path.StartsWith(rootCompany));
            }

            // This matches the user's own company and every company below it in the path
            // hierarchy.
            if (userPermissions.Contains("browseowndepartmentassets"))
                return new Specification<Asset>(a => a.Owner.Company.Path.StartsWith(companyPath));

            if (userPermissions.Contains("browseownassets"))
                return new Specification<Asset>(a => a.OwnerId == userId);

            // With viewassets and no browse restriction, every asset matches.
            return new Specification<Asset>(a => true);
        }

        /// <summary>
        /// Возвращает активы, указанной заявки
        /// </summary>
        /// <param name="serviceId">Id заявки</param>
        /// <returns>Спецификация</returns>
        public static Specification<Asset> AssetsByService(int serviceId)
        {
            // An asset matches if a linked asset's Id is a whole segment of its path, either first
            // or inner. For Id 7, "7|3|" and "1|7|" match, but "17|" does not.
            return new Specification<Asset>(a => a.ServiceAssets.Where(sa => sa.ServiceId == serviceId)
                .Any(sa =>
                    EF.Functions.ILike(a.Path, $"{sa.AssetId}|%")
                    || EF.Functions.ILike(a.Path, $"%|{sa.AssetId}|%")));
        }

        /// <summary>
        /// Вовзвращает активы, удволетворяющие поисковому условию
        /// </summary>
        /// <param name="search">Поисковая строка</param>
        /// <returns>Спецификация</returns>
        public static Specification<Asset> SearchAssets(string search)
        {
            // A null or empty search matches every asset.
            if (string.IsNullOrEmpty(search))
                return new Specification<Asset>(a => true);
            // Lowercasing and turning spaces into "%" lets the words match in order with any text
            // between them. For example, "hp laser" becomes "%hp%laser%".
            search = $"%{search.ToLower().Replace(' ', '%')}%";
            return new Specification<Asset>(a => EF.Functions.ILike(a.SearchString, search)
                || EF.Functions.ILike(a.InventoryNumber, search));
        }
        
        /// <summary>
        /// Same rules as SearchAssets, but this matches on Name instead of SearchString; the
        /// inventory number still matches too.
        /// </summary>
        public static Specification<Asset> SearchAssetsInName(string search)
        {
            if (string.IsNullOrEmpty(search))
                return new Specification<Asset>(a => true);
            search = $"%{search.ToLower().Replace(' ', '%')}%";
            return new Specification<Asset>(a => EF.Functions.ILike(a.Name, search)
                || EF.Functions.ILike(a.InventoryNumber, search));
        }
    }
}

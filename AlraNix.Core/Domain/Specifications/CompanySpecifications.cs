/*
 * Builds query specifications that filter companies: external contractors linked to a given
 * service, companies whose name matches a search string, and companies a user may see. The
 * visibility filter lets principals in the "showusersall" role see every company. Otherwise it
 * keeps companies whose Path starts with the user's company path. That path can be passed in, or
 * it is looked up from the identity's CompanyId.
 */
#nullable disable
using System;
using System.Linq;
using System.Linq.Expressions;
using AlraNix.Domain.Models;
using Microsoft.EntityFrameworkCore;
using AlraNix.Specifications;

using AlraNix.Security;
using System.Security.Principal;


namespace AlraNix.Domain.Specifications
{
    /// <summary>
    /// Спецификации запросов для модели Company
    /// </summary>
    public static class CompanySpecifications
    {
        /// <summary>
        /// Возвращает компании доступные для выбора в качестве внешнего местоположения
        /// </summary>
        public static ISpecification<Company> ExternalCompany(int  serviceId)
        {
            // Both conditions must hold: the company's type is ExternalContractors and it has a
            // ServiceCompanies row for this service.
            return new Specification<Company>(c => c.TypeId == (int)CompanyType.ExternalContractors && c.ServiceCompanies.Any(sc=>sc.ServiceId == serviceId));
        }

        public static ISpecification<Company> SearchCompany(string search)
        {
            if (string.IsNullOrEmpty(search))
                return new Specification<Company>(c => true);
            // Spaces become wildcards, so "big box" becomes "%big%box%" and matches names
            // containing "big" followed later by "box".
            search = $"%{search.ToLower().Replace(' ', '%')}%";
            return new Specification<Company>(c => EF.Functions.ILike(c.Name, search));
        }
        
        /// <summary>
        /// Вовзвращает компании, доступные указанному пользователю
        /// </summary>
        /// <param name="principal">Пользователь</param>
        public static ISpecification<Company> AvailableUserCompanies(AlraNixDataContext dc, IAlraNixPrincipal principal)
        {
            // Passing null makes the overload look up the company path itself.
            return AvailableUserCompanies(dc, null, principal);
        }

        /// <summary>
        /// Вовзвращает компании, доступные указанному пользователю
        /// </summary>
        /// <param name="dc">Контекст базы данных</param>
        /// <param name="userCompanyPath">Путь компании пользователя</param>
        /// <param name="principal">Пользователь</param>
        public static ISpecification<Company> AvailableUserCompanies(AlraNixDataContext dc, string userCompanyPath, IAlraNixPrincipal principal)
        {
            if (principal.IsInRole("showusersall"))
                return new Specification<Company>(c => true);
            // A null or empty path triggers one database lookup for the user's own company path.
            if (string.IsNullOrEmpty(userCompanyPath))
            {
                // The cast throws if the identity is not an IAlraNixIdentity.
                var idenity = (IAlraNixIdentity)principal.Identity;
                // First throws if no company has the identity's CompanyId.
                userCompanyPath = dc.Companies.Where(c => c.Id == idenity.CompanyId)
                    .Select(c => c.Path).First();
            }

            // A prefix match keeps the user's own company and every company whose path extends it.
            return new Specification<Company>(c => c.Path.StartsWith(userCompanyPath));
        }
    }
}

/*
 * Builds a specification that searches the categories attached to one service by category name.
 */
#nullable disable
using System;
using System.Linq.Expressions;
using AlraNix.Domain.Models;
using Microsoft.EntityFrameworkCore;
using AlraNix.Specifications;

namespace AlraNix.Domain.Specifications
{
    /// <summary>
    /// Спецификации запросов для модели ServiceCategory
    /// </summary>
    public static class ServiceCategorySpecification
    {
        /// <summary>
        /// Возвращает категории заявки, удволетворяющие поисковому условию
        /// </summary>
        public static Specification<ServiceCategory> SearchCategory(int serviceId, string search)
        {
            // Unlike the other searches, an empty search string matches nothing here rather than
            // everything.
            if (string.IsNullOrEmpty(search))
                return new Specification<ServiceCategory>(sc => false);
            search = $"%{search.ToLower().Replace(' ', '%')}%";
            // The category name is converted to a string and lowercased before the case-sensitive
            // Like, so it is compared with the already lowercased pattern.
            return new Specification<ServiceCategory>(sc => sc.ServiceId == serviceId && EF.Functions.Like(Convert.ToString(sc.Category.NameXmlMapped).ToLower(), search));
        }
        
    }
}

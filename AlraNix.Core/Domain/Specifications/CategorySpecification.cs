#nullable disable
using System;
using System.Linq;
using System.Linq.Expressions;
using AlraNix.Domain.Models;
using Microsoft.EntityFrameworkCore;
using AlraNix.Specifications;

namespace AlraNix.Domain.Specifications
{
    /// <summary>
    /// Спецификации запросов для модели Category
    /// </summary>
    public static class CategorySpecification
    {
        /// <summary>
        /// Возвращает категории, доступные указанному пользователю
        /// </summary>
        /// <param name="dc">Контекст базы данных</param>
        /// <param name="userId">Id пользователя</param>
        /// <returns>Спецификация</returns>
        public static Specification<Category> CategoryByUser(AlraNixDataContext dc, int userId)
        {
            // The lookup below matches role permissions against this array.
            var permissions = new string[] { };

            // First() throws if no user has this Id.
            var roleId = dc.Users.Where(u => u.Id == userId)
                .Select(u => u.RoleId)
                .First();

            permissions = dc.RolePermissions
                .Where(x => x.RoleId == roleId && permissions.Contains(x.Permission.Alias.ToLower()))
                .Select(x => x.Permission.Alias)
                .ToArray();

            // The overload below always matches every category, whatever permissions are passed.
            return CategoryByUser(permissions, userId);
        }

        /// <summary>
        /// Возвращает категории, доступные указанному пользователю
        /// </summary>
        /// <param name="userPermissions">Права пользователя на работу с категориями</param>
        /// <param name="userId">Id пользователя</param>
        /// <returns>Спецификация</returns>
        private static Specification<Category> CategoryByUser(string[] userPermissions, int userId)
        {
            // Every category matches; the permissions and user Id are not used.
            return new Specification<Category>(a => true);
        }

        /// <summary>
        /// Вовзвращает запрос на получение категорий, доступных для просмотра пользователю
        /// </summary>
        /// <param name="dc">Контекст базы данных</param>
        /// <param name="userId">Id пользователя</param>
        /// <returns>Запрос</returns>
        public static Specification<Category> AvailableForView(AlraNixDataContext dc, int userId)
        {
            // Every category matches; the context and user Id are not used.
            return new Specification<Category>(c => true);
        }
    }
}

using AlraNix.Domain.Models;
using AlraNix.Specifications;
using System;
using System.Linq;

namespace AlraNix.Domain.Specifications
{
    /// <summary>
    /// Cпецификации для Service
    /// </summary>
    public static class ServiceSpecification
    {
        /// <summary>
        /// Создает спецификацию сервисов для выбранного пользователя в зависимости от его прав <br />
        /// Если у пользователя нет права на "просмотр сервисов", возвращает пустой список <br />
        /// Если у пользователя есть право на "просмотр своих сервисов", возвращает список сервисов, где данный пользователь является их владельцами <br />
        /// </summary>
        /// <param name="dc">Контекст базы данных</param>
        /// <param name="userId">Id пользователя</param>
        /// <returns>Спецификация</returns>
        public static Specification<Service> ServiceByUser(AlraNixDataContext dc, int userId)
        {
            string[] permissions = new string[] { "editservices", "editownservices", "editallservices" };
            // First throws when no user has this id, so the caller must pass an existing user.
            var roleId = dc.Users.Where(u => u.Id == userId).Select(u => u.RoleId).First();
            // Only the three aliases listed above are kept, compared in lower case, so the role's
            // other permissions never affect the result.
            permissions = dc.RolePermissions.Where(x => x.RoleId == roleId && permissions.Contains(x.Permission.Alias.ToLower())).Select(x => x.Permission.Alias).ToArray();
            return ServiceByUser(permissions, userId);
        }

        /// <summary>
        /// Создает спецификацию сервисов для выбранного пользователя в зависимости от его прав. <br />
        /// Если набор прав пустой, возвращает пустой список <br />
        /// Если набор прав содержит "editservices", возвращает все сервисы <br />
        /// Если набор прав содержит "editownservices", возвращает список сервисов, где данный пользователь является их владельцами <br />
        /// </summary>
        /// <param name="userPermissions">Набор прав пользователя</param>
        /// <param name="userId">Id пользователя</param>
        /// <returns>Спецификация</returns>
        private static Specification<Service> ServiceByUser(string[] userPermissions, int userId)
        {
            // Without "editservices" nothing is visible, whatever other permissions the role has.
            if (!userPermissions.Contains("editservices"))
            {
                return new Specification<Service>(a => false);
            }

            // "editownservices" narrows the result to owned services even when the broader
            // permissions are also present.
            if (userPermissions.Contains("editownservices"))
            {
                return new Specification<Service>(a => a.ServiceOwners.Any(so => so.UserId == userId));
            }

            return new Specification<Service>(a => true);
        }

        /// <summary>
        /// Отбрасываем все архивные сервисы.
        /// </summary>
        public static Specification<Service> AvailableForView(AlraNixDataContext dc, int userId)
        {
            // Each linked service's Path is split on '|' into ids, so the service and all its
            // parents become visible; a path such as "|3|7|" gives 3 and 7, with the empty parts
            // dropped.
            var serviceIds = dc.ServiceUserSimplyViews.Where(e => e.UserId == userId)
                .Where(su => !su.IsArchive && !su.IsDeleted && !su.ServiceIsArchive)
                .Select(e => e.Service.Path)
                .SelectMany(s => dc.SDF_SplitString(s,'|').Where(e => e.part != "").Select(e => Convert.ToInt32(e.part)))
                .Distinct();
            // serviceIds is still an unexecuted query, so Contains becomes a subquery in the same
            // database call.
            return new Specification<Service>(s=> serviceIds.Contains(s.Id));
        }

        /// <summary>
        /// AvailableForView включая блок Архив.
        /// </summary>
        public static Specification<Service> AvailableForViewWithArchive(AlraNixDataContext dc, int userId)
        {
            // Unlike AvailableForView, archived links and archived services are kept here; only
            // deleted links are dropped.
            var serviceIds = dc.ServiceUserSimplyViews.Where(e => e.UserId == userId)
                .Where(su => !su.IsDeleted)
                .Select(e => e.Service.Path)
                .SelectMany(s => dc.SDF_SplitString(s, '|').Where(e => e.part != "").Select(e => Convert.ToInt32(e.part)))
                .Distinct();
            return new Specification<Service>(s => serviceIds.Contains(s.Id));
        }
    }
}

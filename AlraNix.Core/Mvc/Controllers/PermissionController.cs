/*
 * Entity list controller for permissions, guarded by the Security attribute, whose edit form
 * receives every permission group sorted by name in ViewData.
 */
using System.Linq;
using AlraNix.Domain.Models;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.Controller;

namespace AlraNix.Mvc.Controllers
{
    /// <summary>
    /// Контроллер прав
    /// </summary>
    [Security]
    public class PermissionController : EntityListController<Permission, AlraNixDataContext>
    {

        protected override void EntityLoaded(AlraNixDataContext dc, Permission entity)
        {
            ViewData["groups"] = dc.PermissionGroups.OrderBy(c => c.Name).ToList();
        }
    }
}

/*
 * Returns every role as a view model holding its id, name and type id. The whole Roles table is
 * loaded first and then projected in memory.
 */
using AlraNix.API.Domain.Models.Views;
using AlraNix.Domain.Models;
using System.Collections.Generic;
using System.Linq;

namespace AlraNix.API.Domain.Services
{
    public class RolesService: BaseService, IRolesService
    {
        public List<RolesView> GetAll(AlraNixDataContext dc)
        {
            var roles = dc.Roles.ToList();
            return roles.Select(s => new RolesView()
            {
                Id = s.Id,
                Name = s.Name,
                TypeId = s.TypeId
            }).ToList();
        }
    }
}

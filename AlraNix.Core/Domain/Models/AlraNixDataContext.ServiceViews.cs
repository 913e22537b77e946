/*
 * Exposes two query properties on the EF Core context that flatten entity data into view rows.
 * ServiceLevelRuleViews expands each service level rule into one row per combination of its linked
 * services, task types, asset types, users, companies and categories. ServiceUserViews projects
 * ServiceUserSimply rows together with values from their related entities. Both return queries, so
 * nothing reaches the database until a caller enumerates them.
 */
using System.Linq;

using Microsoft.EntityFrameworkCore;

namespace AlraNix.Domain.Models
{
    public partial class AlraNixDataContext : DbContext, AlraNix.Common.Domain.ISubmitChanges
    {
        public IQueryable<ServiceLevelRuleView> ServiceLevelRuleViews
        {
            get
            {
                // DefaultIfEmpty turns each SelectMany into a left join, so a rule with no links
                // in a collection still yields rows, with that id left empty. Example: 2 services,
                // 3 task types and no other links gives 2×3×1×1×1×1 = 6 rows.
                var query = ServiceLevelRules.SelectMany(wr => wr.ServiceLevelRuleServices.DefaultIfEmpty(), (wr, wrs) => new { wr, ServiceId = wrs.ServiceId })
                    .SelectMany(s => s.wr.ServiceLevelRuleTaskTypes.DefaultIfEmpty(), (s, wrtt) => new { s.wr, s.ServiceId, TaskTypeId = wrtt.TaskTypeId })
                    .SelectMany(s => s.wr.ServiceLevelRuleAssetTypes.DefaultIfEmpty(), (s, wrat) => new { s.wr, s.ServiceId, s.TaskTypeId, AssetTypeId = wrat.AssetTypeId })
                    .SelectMany(s => s.wr.ServiceLevelRuleUsers.DefaultIfEmpty(), (s, wrut) => new { s.wr, s.ServiceId, s.TaskTypeId, s.AssetTypeId, UserId = wrut.UserId })
                    .SelectMany(s => s.wr.ServiceLevelRuleCompanies.DefaultIfEmpty(), (s, wrc) => new { s.wr, s.ServiceId, s.TaskTypeId, s.AssetTypeId, s.UserId, CompanyId = wrc.CompanyId })
                    .SelectMany(s => s.wr.ServiceLevelRuleCategories.DefaultIfEmpty(), (s, wrc) =>
                    new ServiceLevelRuleView
                    {
                        AssetTypeId = s.AssetTypeId,
                        CategoryId = wrc.CategoryId,
                        ServiceId = s.ServiceId,
                        TaskTypeId = s.TaskTypeId,
                        CompanyId = s.CompanyId,
                        UserId = s.UserId,
                        ServiceLevelId = s.wr.ServiceLevelId,
                        ServiceLevelRuleId = s.wr.Id,
                        Weight = s.wr.Weight,
                    });

                // Each get builds a fresh query; filters added by callers are composed into the
                // same translated SQL.
                return query.AsQueryable();
            }
        }
        /// <summary>
        /// null! only silences the nullable warning; the DbContext assigns DbSet properties itself.
        /// </summary>
        public virtual DbSet<ServiceUserSimplyView> ServiceUserSimplyViews { get; set; } = null!;
        public virtual IQueryable<ServiceUserView> ServiceUserViews
        {
            get
            {
                // Navigation reads such as x.Company.Name and x.Role.TypeId are translated into
                // joins, while Type is always set to an empty string.
                return ServiceUserSimply.Select(x => new ServiceUserView()
                {
                    CompanyId = x.CompanyId,
                    ServiceId = x.ServiceId,
                    UserId = x.UserId,
                    CompanyName = x.Company.Name,
                    IsArchive = x.IsArchive,
                    IsDeleted = x.IsDeleted,
                    IsExternal = x.Service.IsExternal,
                    RoleId = x.RoleId,
                    ServiceIsArchive = x.ServiceIsArchive,
                    UserLogin = x.User.Login,
                    UserName = x.UserName,
                    User = x.User,
                    Service = x.Service,
                    Role = x.Role,
                    RoleType = x.Role.TypeId,
                    Type = ""
                });
            }
        }
    }
}

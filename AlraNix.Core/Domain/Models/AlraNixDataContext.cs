/*
 * Builds a deferred query that lists, for each user, every knowledge-base folder permission that
 * reaches them, whether granted to the user directly, through a service they belong to, or through
 * their company. Each matching grant is paired with its permission record to expose the rights
 * flags, and duplicate rows are dropped.
 */
using Microsoft.EntityFrameworkCore;
using System.Linq;
using AlraNix.Common.Domain;
using System.Linq.Expressions;

namespace AlraNix.Domain.Models
{
    public partial class AlraNixDataContext : DbContext, ISubmitChanges
    {
        public virtual IQueryable<KBFolderUserView> KBFolderUserViews
        {
            // Each access builds a new query; nothing runs against the database until the result
            // is enumerated.
            get
            {
                // Because && binds tighter than ||, the filter has three independent alternatives.
                // For example, a grant with CompanyId 5 matches every user whose CompanyId is 5,
                // whatever its UserId or ServiceId. Distinct compares all projected members, so
                // grants that differ only in KBUserId, which is not copied into the view, collapse
                // into one row.
                return Users
                    .SelectMany(s => KBFolderPermissions
                                      .Where(ss => ss.UserId != null && ss.UserId == s.Id
                                                || ss.ServiceId != null
                                                    && ServiceUserSimplyViews.Any(sss => sss.ServiceId == ss.ServiceId && sss.UserId == s.Id)
                                                || ss.CompanyId != null && ss.CompanyId == s.CompanyId),
                                (u, kbfp) => new
                                                 {
                                                     u,
                                                     kbfp.FolderId,
                                                     KBCompanyId = kbfp.CompanyId,
                                                     KBServiceId = kbfp.ServiceId,
                                                     KBUserId = kbfp.UserId,
                                                     kbfp.PermissionId
                                                 })
                    .SelectMany(s => KBPermissions.Where(ss => ss.Id == s.PermissionId),
                                (kbfp, kbp) => new KBFolderUserView()
                                                   {
                                                       Id = kbfp.FolderId,
                                                       UserId = kbfp.u.Id,
                                                       KBCompanyId = kbfp.KBCompanyId,
                                                       KBServiceId = kbfp.KBServiceId,
                                                       PermissionId = kbfp.PermissionId,

                                                       CanCreate = kbp.CanCreate,
                                                       CanEdit = kbp.CanEdit,
                                                       CanPublicate = kbp.CanPublicate,
                                                       CanView = kbp.CanView,
                                                       IsAdmin = kbp.IsAdmin,
                                                       CanEditRight = kbp.CanEditRights
                                                   })
                    .Distinct();
            }
        }
    }
}

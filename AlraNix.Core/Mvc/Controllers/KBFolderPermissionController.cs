/*
 * Copies one knowledge-base folder's access permissions down to every folder beneath it. The
 * public action reads the folder id and three flags from the request and snapshots that folder's
 * permission list. It then walks the subtree depth-first, sharing one data context, and saves once
 * at the end. For each descendant and each selected kind (user, department, service), entries the
 * source lacks are removed, matching entries take the source's PermissionId, and missing ones are
 * added. Kinds whose flag is off are left as they are.
 */
using System;
using System.Linq;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Security;
using AlraNix.Web.Infrastructure.Controller;

namespace AlraNix.Mvc.Controllers
{
	[Security]
	[AllowedTariff("SaaS", "SaaSPlus", "Professional")]
	public class KBFolderPermissionController : EntityListController<KBFolderPermission, AlraNixDataContext>
    {
        /// <summary>
        /// Копирование прав доступа папки штатной базы знаний.
        /// </summary>
        public void InheritPermissions()
        {
            // Convert.ToInt32 turns an absent id into 0 and throws FormatException on non-numeric
            // text.
            var parentId = Convert.ToInt32(RequestHelper.QueryForm(Request, "id"));
            // A flag is set only when its value equals "true" ignoring case, so "True" copies,
            // while "1" or a missing parameter does not.
            var doCopyUsers = RequestHelper.QueryForm(Request, "users")?.ToLower() == "true";
            var doCopyDepartments = RequestHelper.QueryForm(Request, "departments")?.ToLower() == "true";
            var doCopyServices = RequestHelper.QueryForm(Request, "services")?.ToLower() == "true";

            using (var dc = new AlraNixDataContext())
            {
                // First throws when no folder has this id, before anything is changed.
                var parent = dc.KBFolders.First(s => s.Id == parentId);

                // The source permissions are copied into an array once, and that same array is
                // passed to every level, so all descendants receive the top folder's set rather
                // than their own parent's.
                CopyToChildren(dc, parent.Id, parent.KBFolderPermissions.ToArray(), doCopyUsers, doCopyDepartments, doCopyServices);

                // A single save commits the whole subtree, so an exception during the walk leaves
                // nothing persisted.
                dc.SubmitChanges();
            }
        }

        /// <summary>
        /// Копирование прав доступа папки штатной базы знаний.
        /// </summary>
        /// <param name="dc">Контекст базы данных.</param>
        /// <param name="parentId">Идентификатор родительской папки.</param>
        /// <param name="doCopyUsers">Копировать пользователей?</param>
        /// <param name="doCopyDepartments">Копировать подразделения?</param>
        /// <param name="doCopyServices">Копировать сервиса?</param>
        private void CopyToChildren(AlraNixDataContext dc, int parentId,
            KBFolderPermission[] permissions, bool doCopyUsers, bool doCopyDepartments, bool doCopyServices)
        {
            // Only direct children are selected here; deeper folders are reached by the recursive
            // call at the end of the loop.
            var folders = dc.KBFolders.Where(e => e.ParentId == parentId);

            foreach (var f in folders)
            {
                if (doCopyUsers)
                {
                    // User entries that the source lacks are removed. For example, with source
                    // users 1 and 2 and child users 2 and 3, user 3 is removed, user 1 is added,
                    // and user 2 takes the source PermissionId.
                    dc.KBFolderPermissions.RemoveRange(f.KBFolderPermissions.Where(e => e.UserId.HasValue && !permissions.Select(p => p.UserId).Contains(e.UserId)));

                    foreach (var permission in permissions.Where(e => e.UserId.HasValue))
                        if (!f.KBFolderPermissions.Any(e => e.UserId == permission.UserId))
                            f.KBFolderPermissions.Add(new KBFolderPermission { PermissionId = permission.PermissionId, UserId = permission.UserId });
                        else
                            f.KBFolderPermissions.First(e => e.UserId == permission.UserId).PermissionId = permission.PermissionId;
                }

                // The same remove, update and add rule is applied here, keyed by CompanyId.
                if (doCopyDepartments)
                {
                    dc.KBFolderPermissions.RemoveRange(f.KBFolderPermissions.Where(e => e.CompanyId.HasValue && !permissions.Select(p => p.CompanyId).Contains(e.CompanyId)));

                    foreach (var permission in permissions.Where(e => e.CompanyId.HasValue))
                        if (!f.KBFolderPermissions.Any(e => e.CompanyId == permission.CompanyId))
                            f.KBFolderPermissions.Add(new KBFolderPermission { PermissionId = permission.PermissionId, CompanyId = permission.CompanyId });
                        else
                            f.KBFolderPermissions.First(e => e.CompanyId == permission.CompanyId).PermissionId = permission.PermissionId;
                }

                // The same rule is applied again, keyed by ServiceId.
                if (doCopyServices)
                {
                    dc.KBFolderPermissions.RemoveRange(f.KBFolderPermissions.Where(e => e.ServiceId.HasValue && !permissions.Select(p => p.ServiceId).Contains(e.ServiceId)));

                    foreach (var permission in permissions.Where(e => e.ServiceId.HasValue))
                        if (!f.KBFolderPermissions.Any(e => e.ServiceId == permission.ServiceId))
                            f.KBFolderPermissions.Add(new KBFolderPermission { PermissionId = permission.PermissionId, ServiceId = permission.ServiceId });
                        else
                            f.KBFolderPermissions.First(e => e.ServiceId == permission.ServiceId).PermissionId = permission.PermissionId;
                }

                // The walk recurses after this folder is updated, giving a depth-first pass with
                // the same flags and source list.
                this.CopyToChildren(dc, f.Id, permissions, doCopyUsers, doCopyDepartments, doCopyServices);
            }
        }
    }
}

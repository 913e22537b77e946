/*
 * Mirrors a stored main-field permission for one role as a view object, converted implicitly.
 */
using Newtonsoft.Json;

namespace AlraNix.Domain.ViewModels
{
    public class TaskTypeMainFieldPermissionView
    {
        public int RoleId { get; set; }

        public bool CanCreate { get; set; }

        public bool? CanEdit { get; set; }

        public bool IsRequired { get; set; }

        /// <summary>
        /// A null source yields null instead of throwing, so a missing permission passes through
        /// assignments unchanged. Otherwise all four members are copied.
        /// </summary>
        public static implicit operator TaskTypeMainFieldPermissionView(Models.TaskTypeMainFieldPermission e)
        {
            if(e is null)
            {
                return null;
            }
            return new TaskTypeMainFieldPermissionView() { CanCreate = e.CanCreate,CanEdit = e.CanEdit , IsRequired = e.IsRequired , RoleId = e.RoleId };
        }
    }
}

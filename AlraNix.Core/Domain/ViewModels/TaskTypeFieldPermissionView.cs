/*
 * Mirrors a stored task-type field permission for one role, converted implicitly.
 */
using Newtonsoft.Json;

namespace AlraNix.Domain.ViewModels
{
    public class TaskTypeFieldPermissionView
    {
        public int FieldId { get; set; }

        public int RoleId { get; set; }

        public bool? CanEdit { get; set; }

        public bool CanInput { get; set; }

        /// <summary>
        /// Copies field id, role id and both edit flags. The source is not checked for null, so
        /// converting null throws NullReferenceException.
        /// </summary>
        public static implicit operator TaskTypeFieldPermissionView(Models.TaskTypeFieldPermission e)
        {
            return new TaskTypeFieldPermissionView() { CanInput = e.CanInput,CanEdit=e.CanEdit ,FieldId = e.FieldId, RoleId = e.RoleId };
        }
    }
}

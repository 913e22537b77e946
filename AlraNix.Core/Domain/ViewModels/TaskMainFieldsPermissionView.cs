/*
 * Describes one main task field for a task type: default value, hint, name, a single role
 * permission and the full list of role permissions.
 */
using System.Collections.Generic;

namespace AlraNix.Domain.ViewModels
{
    public class TaskMainFieldsPermissionView
    {
        public TaskMainFieldsEnum Field { get; set; }

        public string DefaultValue { get; set; }

        public string Hint { get; set; }

        public string Name { get; set; }

        public TaskTypeMainFieldPermissionView FiedlRolePermision { get; set; }

        public List<TaskTypeMainFieldPermissionView> AllFiedlRolePermisions { get; set; }

        public int TaskTypeId { get; set; }
    }
}

/*
 * Pairs a MainField with its per-type name, hint, default value and hidden flag, together with its
 * permission rows and a Roles array.
 */
using AlraNix.Domain.Models;
using System.Collections.Generic;

namespace AlraNix.Domain.ViewModels
{
    public class TaskTypeMainFieldView
    {
        public MainField Field { get; set; }
        public int Id { get; set; }
        public string Name { get; set; }
        public string Hint { get; set; }
        public string DefaultValue { get; set; }
        public int TypeId { get; set; }
        public List<TaskTypeMainFieldPermission> MainFieldPermissions { get; set; }
        public Role[] Roles { get; set; }
        public bool FieldHidden { get; set; }
    }
}

/*
 * Gives the name and description for a copy of task type TypeId, with flags that choose which
 * parts come along.
 */
namespace AlraNix.Domain.ViewModels
{
    public class TaskTypeCopyViewModel
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public int TypeId { get; set; }
        public bool IsCopyTypeSettings { get; set; }
        public bool IsCopyTypeMainFieldPermissions { get; set; }
        public bool IsBindToTypeServices { get; set; }
        public bool IsCopyAdditionalField { get; set; }
    }
}

/*
 * Describes one coordinator entry. It may point to an executor group, a role or neither, and it
 * has an optional sort order.
 */
namespace AlraNix.Domain.ViewModels
{
    public class CoordinatorGroup
    {
        public int Id { get; set; }
        public int? ExecutorGroupId { get; set; }
        public int? RoleId { get; set; }
        public string FunctionalRoleClassName { get; set; }
        public int? SortOrder { get; set; }
    }
}

/*
 * Lists two sets of main field ids for one type, service and role: fields not shown and fields
 * shown.
 */
namespace AlraNix.Domain.ViewModels
{
    public class TaskTypeNotShowMainFields
    {
        public int TypeId { get; set; }
        public int ServiceId { get; set; }
        public int RoleId { get; set; }
        public int[] NotShowFields { get; set; }
        public int[] ViewFields { get; set; }
    }
}

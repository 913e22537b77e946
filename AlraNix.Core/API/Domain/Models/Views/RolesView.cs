/*
 * A role by id and optional name, with an int type id.
 */
#nullable enable

namespace AlraNix.API.Domain.Models.Views
{
    public class RolesView
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public int TypeId { get; set; }
    }
}

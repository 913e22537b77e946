/*
 * Links a role to a field, with a Deny flag for that pair.
 */
namespace AlraNix.Domain.Models
{
    public interface IFieldPermission
    {
        bool Deny { get; set; }
        int RoleId { get; set; }
        int FieldId { get; set; }
    }
}

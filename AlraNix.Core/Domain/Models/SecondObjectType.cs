/*
 * Names three object kinds, asset, user and department, valued 1 to 3; the default 0 matches none.
 */
namespace AlraNix.Domain.Models
{
    public enum SecondObjectType
    {
        Asset = 1,
        User = 2,
        Department = 3
    }
}

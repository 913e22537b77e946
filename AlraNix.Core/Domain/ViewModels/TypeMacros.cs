/*
 * Holds a single numeric id, used in Macros.type lists.
 */
namespace AlraNix.Domain.ViewModels
{
    public class TypeMacros
    {
        public int id { get; set; }
    }
}

/*
 * Carries one required integer id and two optional ones, with no behavior.
 */
namespace AlraNix.Domain
{
    public class IdId
    {
        public int Id { get; set; }

        public int? Id_1 { get; set; }

        public int? Id_2 { get; set; }
    }
}

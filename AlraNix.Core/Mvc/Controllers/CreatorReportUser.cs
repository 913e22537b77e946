/*
 * Plain data holder pairing an integer Id with a Name.
 */
namespace AlraNix.Mvc.Controllers
{
    public class CreatorReportUser
    {
        public CreatorReportUser()
        {
        }

        public int Id { get; set; }
        public string Name { get; set; }
    }
}

/*
 * Plain data holder pairing an integer Id with a Name, both publicly settable.
 */
namespace AlraNix.Mvc.Controllers
{
    public class ExecutorReportUser
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}

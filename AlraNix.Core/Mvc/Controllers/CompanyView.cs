/*
 * Plain settable data for one company: id, name, archive flag, optional type id, row class.
 */
namespace AlraNix.Mvc.Controllers
{
    public class CompanyView
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool IsArchive { get; set; }
        public int? TypeId { get; set; }
        public string RowClass { get; set; }
    }
}

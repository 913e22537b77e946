/*
 * One KB permission entry: alias, Russian and English names and descriptions, and six flags
 * covering create, edit, publish, view, admin and rights editing.
 */
namespace AlraNix.Domain.ViewModels
{
    public class KBPermissionViewModel
    {
        public int Id { get; set; }
        public string Alias { get; set; }
        public string NameRU { get; set; }
        public string NameEN { get; set; }
        public string DescriptionRU { get; set; }
        public string DescriptionEN { get; set; }
        public bool CanCreate { get; set; }
        public bool CanEdit { get; set; }
        public bool CanPublicate { get; set; }
        public bool CanView { get; set; }
        public bool IsAdmin { get; set; }
        public bool CanEditRights { get; set; }
    }
}


namespace AlraNix.Domain.Models;

public class KBFolderUserView 
{
    public int Id { get; set; }
    public int UserId { get; set; }
    public int? KBCompanyId { get; set; }
    public int? KBServiceId { get; set; }
    public int PermissionId { get; set; }
    public bool CanCreate { get; set; }
    public bool CanEdit { get; set; }
    public bool CanPublicate { get; set; }
    public bool CanView { get; set; }
    public bool IsAdmin { get; set; }
    public bool CanEditRight { get; set; }
}

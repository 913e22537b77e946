using System.ComponentModel.DataAnnotations.Schema;
using AlraNix.Common.Domain;

namespace AlraNix.Domain.Models
{
    /// <summary>
    /// A user's access to a service, projected from ServiceUserSimply (AlraNixDataContext.ServiceUserViews)
    /// and ServiceUserController; not a table or view of its own.
    /// </summary>
    public class ServiceUserView : IEntity
    {
        [NotMapped] public int Id => UserId;
        public int ServiceId { get; set; }
        public int UserId { get; set; }
        public int RoleId { get; set; }
        public int RoleType { get; set; }
        public bool IsDeleted { get; set; }
        public bool IsArchive { get; set; }
        public bool IsExternal { get; set; }
        public bool ServiceIsArchive { get; set; }
        public int CompanyId { get; set; }
        public string CompanyName { get; set; }
        public string UserName { get; set; }
        public string UserLogin { get; set; }
        /// <summary>How the user is linked: user, group or company, with "deleted" for a blocked direct link.</summary>
        public string Type { get; set; }
        public int? SortOrder { get; set; }
        public virtual Service Service { get; set; }
        public virtual User User { get; set; }
        public virtual Role Role { get; set; }
    }
}

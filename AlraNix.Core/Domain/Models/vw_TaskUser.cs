namespace AlraNix.Domain.Models
{
    /// <summary>Row of the composed AlraNixDataContext.vw_TaskUsers: a user linked to a task.</summary>
    public class vw_TaskUser
    {
        public int TaskId { get; set; }
        public int UserId { get; set; }
        public int CompanyId { get; set; }
    }
}

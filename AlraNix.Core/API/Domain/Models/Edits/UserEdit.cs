namespace AlraNix.API.Domain.Models.Edits
{
    /// <summary>
    /// A new user; Phones holds objects with a Phone member.
    /// </summary>
    public class UserEdit
    {
        public string Name { get; set; }
        public string Login { get; set; }
        public string Password { get; set; }
        public string Email { get; set; }
        public string Phone { get; set; }
        public string MobilePhone { get; set; }
        public object[] Phones { get; set; }
        public string Comments { get; set; }
        public int CompanyId { get; set; }
        public int RoleId { get; set; }
        public bool IsArchive { get; set; }
        public string Position { get; set; }
        public string TimeZone { get; set; }
        public string CurrentLanguage { get; set; }
        public int? ManagerId { get; set; }
        public int? DetectManagerRule { get; set; }
    }
}

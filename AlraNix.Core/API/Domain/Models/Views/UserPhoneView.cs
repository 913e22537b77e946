/*
 * One phone number of a user, with flags for main and mobile.
 */
namespace AlraNix.API.Domain.Models.Views
{
    public class UserPhoneView
    {
        public int Id { get; set; }

        public string Phone { get; set; }

        public bool IsMain { get; set; }

        public bool IsMobile { get; set; }
    }
}

/*
 * Adds an OAuth token, two password fields and a recipient address to SmtpViewModel.
 */
using AlraNix.Domain.Models;

namespace AlraNix.Domain.ViewModels
{
    public class SmtpSubmitModel: SmtpViewModel
    {
        public string OAuthToken { get; set; }
        public string Password { get; set; }
        public string Password2 { get; set; }

        public string EmailTo { get; set; }
    }
}

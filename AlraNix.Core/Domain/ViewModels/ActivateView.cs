/*
 * Carries a token plus a password and its repetition; both password fields are required, while
 * Token has no validation attribute.
 */
using System.ComponentModel.DataAnnotations;

namespace AlraNix.Domain.ViewModels
{
    public class ActivateView
    {
        public string Token { get; set; }

        [Required(ErrorMessage = "Необходимо заполнить это поле")]
        public string Password { get; set; }

        [Required(ErrorMessage = "Необходимо заполнить это поле")]
        public string RepeatPassword { get; set; }
    }
}

/*
 * Log-on form data: login, password, remember-me choice and an IsEncripted flag, with no
 * validation attributes.
 */
namespace AlraNix.Domain.ViewModels
{
    public class LogOnView
    {
        public string Login
        {
            get;
            set;
        }

        public string Password
        {
            get;
            set;
        }

        public bool RememberMe
        {
            get;
            set;
        }

        public bool IsEncripted
        {
            get;
            set;
        }
    }
}

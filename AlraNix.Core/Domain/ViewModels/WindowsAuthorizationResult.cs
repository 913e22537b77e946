using AlraNix.Domain.Enums;
using AlraNix.Domain.Models;

namespace AlraNix.Domain.ViewModels
{
    /// <summary>
    /// Outcome of a Windows (AD) sign-in: the user found or created, or the error.
    /// </summary>
    public class WindowsAuthorizationResult
    {
        public WindowsAuthorizationResult(User user)
        {
            User = user;
        }

        public WindowsAuthorizationResult(AuthorizationErrorType errorType, string errorMessage)
        {
            ErrorType = errorType;
            ErrorMessage = errorMessage;
        }

        public User User { get; }
        public AuthorizationErrorType? ErrorType { get; }
        public string ErrorMessage { get; }
        public bool IsSuccess => User != null;
    }
}

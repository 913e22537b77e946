/*
 * Checks a login and password pair and returns only a bool.
 */
namespace AlraNix.Domain.Services
{
    public interface IAuthenticationService
    {
        bool IsAuthenticated(string login, string password);
    }
}

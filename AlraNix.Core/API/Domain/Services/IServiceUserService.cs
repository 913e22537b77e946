using AlraNix.API.Domain.Models.Edits;
using AlraNix.Domain.Models;
using AlraNix.Security;

namespace AlraNix.API.Domain.Services;

/// <summary>
/// Adds a user to service portals; it returns nothing, so callers get no result value.
/// </summary>
public interface IServiceUserService
{
    /// <summary>
    /// Добавление пользователя в порталылобслуживания
    /// </summary>
    /// <param name="dc"></param>
    /// <param name="principal"></param>
    /// <param name="model"></param>
    void AddUser(AlraNixDataContext dc, IAlraNixPrincipal principal, AddUserModel model);
}

using AlraNix.API.Domain.Models.Edits;
using AlraNix.Domain.Models;
using AlraNix.Security;

namespace AlraNix.API.Domain.Services;

/// <summary>
/// Организации / Привязанные порталы обслуживания
/// </summary>
public interface IServiceCompanyService
{
    /// <summary>
    /// Добавление порталаобслуживанияв <see cref="CompanyService"/>
    /// </summary>
    /// <param name="dc"></param>
    /// <param name="principal"></param>
    /// <param name="model"></param>
    void Add(AlraNixDataContext dc, IAlraNixPrincipal principal, AddCompanyModel model);
}

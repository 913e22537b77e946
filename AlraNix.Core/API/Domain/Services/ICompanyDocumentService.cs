using AlraNix.API.Domain.Models.Edits;
using AlraNix.API.Domain.Models.Views;
using AlraNix.Domain.Models;
using AlraNix.Security;

namespace AlraNix.API.Domain.Services;

/// <summary>
/// Договоры
/// </summary>
public interface ICompanyDocumentService
{
    /// <summary>
    /// Получить все договоры доступные текущему пользователю
    /// </summary>
	/// <param name="alraNixDataContext">Модель, представляющая сущности в базе данных.</param>
    /// <param name="principal">Principal, которому принадлежит Identity</param>
    /// <param name="fields">Перечень полей, которые будут возвращены.</param>
    /// <param name="userView">Фильтр <see cref="UserFilter"/></param>
    /// <param name="search">Неформализованный запрос пользователя.</param>
    /// <param name="pagesize">Количество записей.</param>
    /// <param name="page">Номер страницы.</param>
    /// <returns>Список договоров</returns>
    CompanyDocumentListView GetAll(AlraNixDataContext alraNixDataContext, IAlraNixPrincipal principal, string fields, CompanyDocumentFilter userView, string search, int pagesize, int page);

    /// <summary>
    /// Получить <see cref="CompanyDocument"/> по ID
    /// </summary>
    /// <param name="alraNixDataContext">Модель, представляющая сущности в базе данных.</param>
    /// <param name="principal">Principal, которому принадлежит Identity</param>
    /// <param name="id">ID <see cref="CompanyDocument"/></param>
    /// <returns><see cref="CompanyDocument"/></returns>
    CompanyDocumentView Get(AlraNixDataContext alraNixDataContext, IAlraNixPrincipal principal, int id);

    /// <summary>
    /// Создать <see cref="CompanyDocument"/>
    /// </summary>
    /// <param name="alraNixDataContext">Модель, представляющая сущности в базе данных.</param>
    /// <param name="principal">Principal, которому принадлежит Identity</param>
    /// <param name="companyDocumentEdit">Доки</param>
    /// <returns><see cref="CompanyDocument"/></returns>
    CompanyDocumentView Create(AlraNixDataContext alraNixDataContext, IAlraNixPrincipal principal, object companyDocumentEdit);

    /// <summary>
    /// Редактировать <see cref="CompanyDocument"/>
    /// </summary>
    /// <param name="alraNixDataContext">Модель, представляющая сущности в базе данных.</param>
    /// <param name="principal">Principal, которому принадлежит Identity</param>
    /// <param name="companyDocumentEdit">Данные <see cref="CompanyDocument"/> для редактирования</param>
    /// <returns>Обновленный <see cref="CompanyDocument"/></returns>
    bool Update(AlraNixDataContext alraNixDataContext, IAlraNixPrincipal principal, object companyDocumentEdit);
}

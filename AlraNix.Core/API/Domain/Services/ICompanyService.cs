using AlraNix.API.Domain.Models.Edits;
using AlraNix.API.Domain.Models.Views;
using AlraNix.Domain.Models;
using AlraNix.Security;

namespace AlraNix.API.Domain.Services;

/// <summary>
/// Организации
/// </summary>
public interface ICompanyService
{
	/// <summary>
	/// Получить все организации доступные текущему пользователю
	/// </summary>
	/// <param name="alraNixDataContext">Модель, представляющая сущности в базе данных.</param>
	/// <param name="principal">Principal, которому принадлежит Identity</param>
	/// <param name="fields">Перечень полей, которые будут возвращены.</param>
	/// <param name="userView">Фильтр <see cref="UserFilter"/></param>
	/// <param name="search">Неформализованный запрос пользователя.</param>
	/// <param name="pagesize">Количество записей.</param>
	/// <param name="page">Номер страницы.</param>
	/// <returns>Список <see cref="Company"/></returns>
    CompanyListView GetAll(AlraNixDataContext alraNixDataContext, IAlraNixPrincipal principal, string fields, CompanyFilter userView, string search, int pagesize, int page);

	/// <summary>
	/// Получить <see cref="Company"/> по ID
	/// </summary>
    /// <param name="alraNixDataContext">Модель, представляющая сущности в базе данных.</param>
    /// <param name="principal">Principal, которому принадлежит Identity</param>
    /// <param name="id">ID <see cref="Company"/></param>
    /// <returns><see cref="Company"/></returns>
	CompanyView Get(AlraNixDataContext alraNixDataContext, IAlraNixPrincipal principal, int id);

	/// <summary>
	/// Создать <see cref="Company"/>
	/// </summary>
	/// <param name="alraNixDataContext">Модель, представляющая сущности в базе данных.</param>
	/// <param name="principal">Principal, которому принадлежит Identity</param>
	/// <param name="companyEdit"></param>
	/// <returns><see cref="Company"/></returns>
	CompanyView Create(AlraNixDataContext alraNixDataContext, IAlraNixPrincipal principal, object companyEdit);

	/// <summary>
	/// Редактировать <see cref="Company"/>
	/// </summary>
	/// <param name="alraNixDataContext">Модель, представляющая сущности в базе данных.</param>
	/// <param name="principal">Principal, которому принадлежит Identity</param>
	/// <param name="userEdit">Данные <see cref="Company"/> для редактирования</param>
	/// <returns>Обновленный <see cref="Company"/></returns>
	bool Update(AlraNixDataContext alraNixDataContext, IAlraNixPrincipal principal, object userEdit);
}

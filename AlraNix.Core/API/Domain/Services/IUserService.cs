using AlraNix.API.Domain.Models.Edits;
using AlraNix.API.Domain.Models.Views;
using AlraNix.Domain.Exceptions;
using AlraNix.Domain.Models;
using AlraNix.Security;

namespace AlraNix.API.Domain.Services;

/// <summary>
/// Пользователи
/// </summary>
public interface IUserService
{
	/// <summary>
	/// Получить все пользователи доступные текущему пользователю
	/// </summary>
	/// <param name="alraNixDataContext">Модель, представляющая сущности в базе данных.</param>
	/// <param name="principal">Principal, которому принадлежит Identity</param>
	/// <param name="fields">Перечень полей, которые будут возвращены.</param>
	/// <param name="userFilter">Фильтр <see cref="UserFilter"/></param>
	/// <param name="search">Неформализованный запрос пользователя.</param>
	/// <param name="pagesize">Количество записей.</param>
	/// <param name="page">Номер страницы.</param>
	/// <returns>Список <see cref="User"/></returns>
	UserListView GetAll(AlraNixDataContext alraNixDataContext, IAlraNixPrincipal principal, string fields, UserFilter userFilter, string search, int pagesize, int page);

	/// <summary>
	/// Получить <see cref="User" /> по ID
	/// </summary>
	/// <param name="alraNixDataContext">Модель, представляющая сущности в базе данных.</param>
	/// <param name="principal">User making the request</param>
	/// <param name="id">ID <see cref="User"/></param>
	/// <param name="taskId">ID <see cref="Task"/></param>
	/// <returns><see cref="User"/></returns>
	UserView Get(AlraNixDataContext alraNixDataContext, IAlraNixPrincipal principal, int id, int? taskId = null);

	/// <summary>
	/// Создать <see cref="User"/>
	/// </summary>
	/// <param name="alraNixDataContext">Модель, представляющая сущности в базе данных.</param>
	/// <param name="principal">Principal, которому принадлежит Identity</param>
	/// <param name="userEdit"></param>
	/// <returns><see cref="User"/></returns>
	UserView Create(AlraNixDataContext alraNixDataContext, IAlraNixPrincipal principal, UserEdit userEdit);

	/// <summary>
	/// Редактировать <see cref="User"/>
	/// </summary>
	/// <param name="alraNixDataContext">Модель, представляющая сущности в базе данных.</param>
	/// <param name="principal">Principal, которому принадлежит Identity</param>
	/// <param name="userEdit">Данные <see cref="User"/> для редактирования</param>
	/// <returns>Обновленный <see cref="User"/></returns>
	bool Update(AlraNixDataContext alraNixDataContext, IAlraNixPrincipal principal, object userEdit);
}

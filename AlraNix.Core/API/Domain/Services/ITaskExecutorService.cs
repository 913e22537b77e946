using AlraNix.API.Domain.Models.Views;
using AlraNix.Domain.Models;
using AlraNix.Security;

namespace AlraNix.API.Domain.Services;

/// <summary>
/// Объекты задачи: Исполнители
/// </summary>
public interface ITaskExecutorService
{
	/// <summary>
	/// Получить всех Исполнителей для задачи
	/// </summary>
	/// <param name="alraNixDataContext">Модель, представляющая сущности в базе данных.</param>
	/// <param name="principal">User making the request</param>
	/// <param name="serviceid">Идентификатор портала обслуживания</param>
	/// <param name="fields">Fields to include</param>
	/// <param name="search">Строка поиска.</param>
	/// <param name="pagesize">Количество записей на страницу</param>
	/// <param name="page">Страница</param>
	/// <param name="executorgroupid">Идентификатор пользователя</param>
	/// <returns>Список пользователей с учётом фильтра</returns>
	UserListView GetAll(AlraNixDataContext alraNixDataContext, IAlraNixPrincipal principal,
		int serviceid, string fields, string search, int pagesize, int page, int executorgroupid = 0);
}

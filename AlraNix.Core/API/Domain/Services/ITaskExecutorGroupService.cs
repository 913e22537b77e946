using AlraNix.API.Domain.Models.Views;
using AlraNix.Domain.Models;
using AlraNix.Security;

namespace AlraNix.API.Domain.Services;

/// <summary>
/// Объекты задачи: Исполнители-группы
/// </summary>
public interface ITaskExecutorGroupService
{
	/// <summary>
	/// Получить всех ИсполнителейГруппы для задачи
	/// </summary>
	/// <param name="alraNixDataContext">Модель, представляющая сущности в базе данных.</param>
	/// <param name="principal">User making the request</param>
	/// <param name="serviceid">Идентификатор портала обслуживания</param>
	/// <param name="fields">Fields to include</param>
	/// <param name="search">Строка поиска.</param>
	/// <param name="pagesize">Количество записей на страницу</param>
	/// <param name="page">Страница</param>
	/// <returns>Список пользователей с учётом фильтра</returns>
	ExecutorGroupListView GetAll(AlraNixDataContext alraNixDataContext, IAlraNixPrincipal principal, int serviceid, string fields, string search, int pagesize, int page);
}

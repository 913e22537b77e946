using AlraNix.API.Domain.Models.Views;
using AlraNix.Domain.Models;
using AlraNix.Security;

namespace AlraNix.API.Domain.Services;

/// <summary>
/// Histories.
/// </summary>
public interface ITaskLifetimeService
{
	/// <summary>
	/// Получить все комментарии для задачи
	/// </summary>
	/// <param name="alraNixDataContext">Модель, представляющая сущности в базе данных.</param>
	/// <param name="identity">Текущий пользователь.</param>
	/// <param name="taskid">Идентификатор задачи</param>
	/// <param name="include">
	/// Что включать:<br />
	/// - creator <see cref="UserView"/><br />
	/// - taskFile <seealso cref="TaskFileView"/><br />
	/// - taskWorkFlowWay <see cref="TaskWorkFlowWayView"/>.<br />
	/// Перечень через запятую без пробелов
	/// </param>
	/// <param name="lastcommentsontop">Нужно ли выводить последние коменты сверху.</param>
	/// <param name="pagesize">Количество записей на страницу</param>
	/// <param name="page">Страница</param>
	/// <returns>Список коментариев с учётом фильтра</returns>
	TaskLifetimeListView GetAll(AlraNixDataContext alraNixDataContext, IAlraNixIdentity identity, int taskid, string include, bool? lastcommentsontop, int pagesize, int page);
}

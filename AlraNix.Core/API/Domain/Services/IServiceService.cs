using AlraNix.API.Domain.Models.Views;
using AlraNix.Domain.Models;
using AlraNix.Security;

namespace AlraNix.API.Domain.Services;

/// <summary>
/// Порталы обслуживания
/// </summary>
public interface IServiceService
{
    /// <summary>
    /// Получить все порталыобслуживания доступные текущему пользователю
    /// </summary>
	/// <param name="dc">Модель, представляющая сущности в базе данных.</param>
	/// <param name="principal">Пользователь, который выполняет запрос.</param>
	/// <param name="for">Запрос для <see cref="Service"/></param>
	/// <param name="fields">Перечень полей, которые будут возвращены.</param>
	/// <param name="archive">Запрос списка архивных записей.</param>
	/// <param name="pagesize">Количество записей.</param>
	/// <param name="page">Номер страницы.</param>
    /// <returns>Список <see cref="Service"/></returns>
	ServiceListView GetAll(AlraNixDataContext dc, IAlraNixPrincipal principal, string @for, string fields, bool archive, int pagesize, int page);

	/// <summary>
	/// Получить <see cref="Service"/> по ID
	/// </summary>
	/// <param name="dc">Модель, представляющая сущности в базе данных.</param>
	/// <param name="id">ID <see cref="Service"/></param>
    /// <param name="principal">Principal, которому принадлежит Identity</param>
    /// <returns><see cref="Service"/></returns>
	ServiceView Get(AlraNixDataContext dc, int id, IAlraNixPrincipal principal);
}

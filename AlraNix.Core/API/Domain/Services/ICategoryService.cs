using AlraNix.API.Domain.Models.Views;
using AlraNix.Domain.Models;
using AlraNix.Security;

namespace AlraNix.API.Domain.Services;

/// <summary>
/// Порталы обслуживания / Категории
/// </summary>
public interface ICategoryService
{
	/// <summary>
	/// Получить все <see cref="Category"/> доступные текущему пользователю
	/// </summary>
	/// <param name="dc">Модель, представляющая сущности в базе данных.</param>
	/// <param name="principal">Пользователь, который выполняет запрос.</param>
	/// <param name="serviceid">Идентификатор порталдля фильтрации</param>
	/// <param name="fields">Перечень полей, которые будут возвращены.</param>
	/// <param name="search">Запрос для поиска.</param>
	/// <param name="pagesize">Количество записей.</param>
	/// <param name="page">Номер страницы.</param>
 	/// <param name="isTaskHintMode">true - при составлении списка выбора категорий учитывать список выбранных активов и услуг в задаче</param>
    /// <returns>Список <see cref="Category"/></returns>
	CategoryListView GetAll(AlraNixDataContext dc, IAlraNixPrincipal principal, int serviceid, string fields, string search, int pagesize, int page, bool isTaskHintMode = false);

    /// <summary>
    /// Получить <see cref="Category"/> по ID
    /// </summary>
    /// <param name="dc">Модель, представляющая сущности в базе данных.</param>
    /// <param name="id">ID <see cref="Category"/></param>
    /// <returns><see cref="Category"/></returns>
    CategoryView Get(AlraNixDataContext dc, int id);
}

using AlraNix.API.Domain.Models.Views;
using AlraNix.Domain.Models;
using AlraNix.Security;

namespace AlraNix.API.Domain.Services;

/// <summary>
/// Подсказкиисковик
/// </summary>
public interface ISearchHintService
{
    /// <summary>
    /// Получить подсказку поиска
    /// </summary>
    /// <param name="dc">Модель, представляющая сущности в базе данных.</param>
    /// <param name="search">Что ищем, шаблон: {Наименование}={поисковая строка}</param>
    /// <param name="exclude">Перечень названий объектов через запятую, которые нужно исключить из поиска</param>
    /// <param name="principal">Principal пользователя, который выполняет запрос.</param>
    /// <returns><see cref="SearchHintModel"/></returns>
    SearchHintModel GetHint(AlraNixDataContext dc, string search, string exclude, IAlraNixPrincipal principal);

    /// <summary>
    /// Получить список задач
    /// </summary>
    /// <param name="dc">Модель, представляющая сущности в базе данных.</param>
    /// <param name="principal">Principal пользователя, который выполняет запрос.</param>
    /// <param name="searchCondition">Критерии поиска задач в формате { "По коду задачи": [{tasknumber}]}</param>
    /// <param name="fields">Перечень полей, которые будут возвращены</param>
    /// <param name="sort">Сортировка</param>
    /// <param name="include">Перечень дополнительных объектов которые следует включить в выборку</param>
    /// <param name="search">Поисковый запрос</param>
    /// <param name="serviceid">Id портала обслуживания для фильтрации</param>
    /// <param name="filterid">Id фильтра</param>
    /// <param name="archive">Архивные записи</param>
    /// <param name="pagesize">Количество записей на страницу</param>
    /// <param name="page">Страница</param>
    /// <param name="isLikeSearch">Искать по значению из поисковой строки</param>
    /// <param name="count">Подсчитывать ли количество записей</param>
    /// <param name="taskFilter">Фильтр задач</param>
    /// <returns></returns>
    TaskListView GetTasks(AlraNixDataContext dc, IAlraNixPrincipal principal, object SearchCondition,
        string fields, string sort, string include, string search,
        int serviceid, int filterid, bool archive, int pagesize, int page, bool isLikeSearch = false, bool count = true, TaskFilter taskFilter = null);
}

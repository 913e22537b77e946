using AlraNix.API.Domain.Models.Views;
using AlraNix.Domain.Models;
using AlraNix.Security;

namespace AlraNix.API.Domain.Services;

/// <summary>
/// Объекты задачи: Заказчики
/// </summary>
public interface ITaskCreatorService
{
    /// <summary>
    /// Получить всех <see cref="User"/>-заказчиков для задачи
    /// </summary>
    /// <param name="dc">Модель, представляющая сущности в базе данных.</param>
    /// <param name="principal">Usеr making the request</param>
    /// <param name="serviceid">ServiceID</param>
    /// <param name="fields">Поля в выходной модели</param>
    /// <param name="search">Поисковый запрос</param>
    /// <param name="pagesize">Количество записей на страницу</param>
    /// <param name="page">Страница</param>
    /// <returns>Список пользователей с учётом фильтра</returns>
    UserListView GetAll(AlraNixDataContext dc, IAlraNixPrincipal principal, int serviceid, string fields, string search, int pagesize, int page);
}

using System.Collections.Generic;
using AlraNix.API.Domain.Models.Views;
using AlraNix.Domain.Models;
using AlraNix.Security;

namespace AlraNix.API.Domain.Services;

/// <summary>
/// Обьекты предметной области: Статус задачи
/// </summary>
public interface ITaskStatusService
{
    /// <summary>
    /// Получить все <see cref="TaskStatus" />
    /// </summary>
    /// <param name="identity">Пользователь.</param>
    /// <param name="dc">Модель, представляющая сущности в базе данных.</param>
    /// <param name="filter">Фильтр по типам статусов</param>
    /// <returns>Список <see cref="TaskStatus"/></returns>
    IEnumerable<TaskStatusView> GetAll(IAlraNixIdentity identity, AlraNixDataContext dc, StatusFilter? filter = null);
}

using System.Collections.Generic;
using AlraNix.API.Domain.Models.Edits;
using AlraNix.API.Domain.Models.Views;
using AlraNix.Domain.Models;
using AlraNix.Security;

namespace AlraNix.API.Domain.Services;

/// <summary>
/// Список пользователей, доступных для выбора как соисполнитель расходов
/// </summary>
public interface IExpensesExecutorsService
{
    /// <summary>
    /// Получить список пользователей
    /// </summary>
    /// <param name="dc">Модель, представляющая сущности в базе данных.</param>
    /// <param name="searchstring">String для поиска</param>
    /// <param name="taskid">ID задачи</param>
    /// <param name="principal">Principal, которому принадлежит Identity</param>
    /// <returns>Список пользователей</returns>
    List<ExpensesExecutorsView> GetAll(AlraNixDataContext dc, string searchstring, int taskid, IAlraNixPrincipal principal);
}

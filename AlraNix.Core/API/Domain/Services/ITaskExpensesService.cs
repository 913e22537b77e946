using AlraNix.API.Domain.Models.Edits;
using AlraNix.API.Domain.Models.Views;
using AlraNix.Domain.Models;
using AlraNix.Security;

namespace AlraNix.API.Domain.Services;

/// <summary>
/// Работа с расходами
/// </summary>
public interface ITaskExpensesService
{
    /// <summary>
    /// Получить список расходов для задания
    /// </summary>
    /// <param name="dc">Модель, представляющая сущности в базе данных.</param>
    /// <param name="principal">Пользователь</param>
    /// <param name="taskid">Id задания</param>
    /// <param name="fields">Перечень полей</param>
    /// <param name="pagesize">Сколько записей запросили</param>
    /// <param name="page">Какую страницу смотреть</param>
    /// <returns>список расходов</returns>
    ExpensesListView GetAllForTask(AlraNixDataContext dc, IAlraNixPrincipal principal, int taskid, string fields = null, int pagesize = 25, int page = 1);

    /// <summary>
    /// Получить расход
    /// </summary>
    /// <param name="dc">Модель, представляющая сущности в базе данных.</param>
    /// <param name="principal">Пользователь</param>
    /// <param name="id">id expense</param>
    /// <returns>Расход</returns>
    ExpenseView Get(AlraNixDataContext dc, IAlraNixPrincipal principal, int id);

    /// <summary>
    /// Добавление расхода по задаче
    /// </summary>
    /// <param name="dc">Модель, представляющая сущности в базе данных.</param>
    /// <param name="principal">Пользователь</param>
    /// <param name="expenseEdit">Расход</param>
    /// <returns>Cозданный Расход</returns>
    ExpenseView Create(AlraNixDataContext dc, IAlraNixPrincipal principal, CreateExpense expenseEdit);

    /// <summary>
    /// Редактирование расхода.
    /// </summary>
    /// <param name="dc">Модель, представляющая сущности в базе данных.</param>
    /// <param name="principal">Пользователь</param>
    /// <param name="expenseid">Id выпадающего списка.</param>
    /// <param name="expenseEdit">Расход.</param>
    /// <returns>Отредактированная модель.</returns>
    ExpenseView Update(AlraNixDataContext dc, IAlraNixPrincipal principal, int expenseid,
        EditExpense expenseEdit);

    /// <summary>
    /// Удаление расхода
    /// </summary>
    /// <param name="dc">Модель, представляющая сущности в базе данных.</param>
    /// <param name="expenseId">Id Расхода</param>
    /// <param name="principal">Пользователь</param>
    void DeleteExpense(AlraNixDataContext dc, int expenseId, IAlraNixPrincipal principal);
}

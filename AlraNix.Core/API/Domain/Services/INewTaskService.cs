using AlraNix.API.Domain.Models.Edits;
using AlraNix.API.Domain.Models.Views;
using AlraNix.Domain.Models;
using AlraNix.Security;
using System.Diagnostics.Contracts;

namespace AlraNix.API.Domain.Services;

/// <summary>
/// Добавление новой задачи в базу
/// </summary>
public interface INewTaskService
{
    /// <summary>
    /// Для формирование датасета форм.
    /// </summary>
    /// <param name="dc">Модель, представляющая сущности в базе данных.</param>
    /// <param name="principal">Usеr making the request</param>
    /// <param name="taskRightsService">TaskRights Service</param>
    /// <param name="serviceid">Service id</param>
    /// <param name="tasktypeid">Tasktype id</param>
    /// <param name="include">param include</param>
    /// <returns>Task views</returns>
    System.Threading.Tasks.Task<TaskFormView> Get(AlraNixDataContext dc, IAlraNixPrincipal principal, ITaskRightsService taskRightsService, int serviceid, int tasktypeid, string include);
}

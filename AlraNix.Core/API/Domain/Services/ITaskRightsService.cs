using AlraNix.API.Domain.Models.Views;
using AlraNix.Domain.Exceptions;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using AlraNix.Security;

namespace AlraNix.API.Domain.Services;

/// <summary>
/// Права
/// </summary>
public interface ITaskRightsService
{
	/// <summary>
	/// Получить права пользователя
	/// </summary>
	/// <param name="alraNixDataContext">Модель, представляющая сущности в базе данных.</param>
	/// <param name="identity">Идентичность пользователя.</param>
	/// <param name="serviceid">ID портала обслуживания по которому запрашивается доступ</param>
	/// <param name="typeid">Тип задачи</param>
	/// <param name="taskViewModel">ViewModel Задачи</param>
	/// <returns>Список прав пользователя</returns>
	TaskRightsView Get(AlraNixDataContext alraNixDataContext, IAlraNixIdentity identity, int serviceid, int typeid, ITaskViewModel taskViewModel);
}

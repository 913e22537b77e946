using System.Collections.Generic;
using AlraNix.API.Domain.Models.Edits;
using AlraNix.API.Domain.Models.Views;
using AlraNix.Domain.Models;
using AlraNix.Security;

namespace AlraNix.API.Domain.Services;

/// <summary>
/// Приоритеты.
/// </summary>
public interface ITaskPriorityService
{
	/// <summary>
	/// Получить все
	/// </summary>
	/// <param name="alraNixDataContext">Модель, представляющая сущности в базе данных.</param>
	/// <returns></returns>
	IEnumerable<TaskPriorityView> GetAll(AlraNixDataContext alraNixDataContext);
}

using System.Collections.Generic;
using AlraNix.API.Domain.Models.Edits;
using AlraNix.API.Domain.Models.Views;
using AlraNix.Domain.Models;
using AlraNix.Security;

namespace AlraNix.API.Domain.Services;

/// <summary>
/// Роли
/// </summary>
public interface IRolesService
{
	/// <summary>
	/// Получить список ролей
	/// </summary>
	/// <param name="dc">Модель, представляющая сущности в базе данных.</param>
	/// <returns>Список ролей</returns>
	List<RolesView> GetAll(AlraNixDataContext dc);
}

using System.Collections.Generic;
using AlraNix.API.Domain.Models.Views;
using AlraNix.Domain.Models;

namespace AlraNix.API.Domain.Services;

/// <summary>
/// Дополнительные поля пользователя
/// </summary>
public interface IUserFieldsService
{
	/// <summary>
	/// Получить список доп.полей
	/// </summary>
    /// <param name="dc">Модель, представляющая сущности в базе данных.</param>
    /// <returns>Список доп.полей</returns>
	List<UserFieldView> GetAll(AlraNixDataContext dc);
}

using System.Collections.Generic;
using AlraNix.API.Domain.Models.Views;
using AlraNix.Domain.Models;

namespace AlraNix.API.Domain.Services;

/// <summary>
/// Дополнительные поля организации
/// </summary>
public interface ICompanyFieldsService
{
	/// <summary>
	/// Получить список доп.полей
	/// </summary>
	/// <param name="dc">Модель, представляющая сущности в базе данных.</param>
	/// <returns>Список доп.полей</returns>
	List<CompanyFieldView> GetAll(AlraNixDataContext dc);
}

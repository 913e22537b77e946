using System.Collections.Generic;
using AlraNix.API.Domain.Models.Views;
using AlraNix.Domain.Models;

namespace AlraNix.API.Domain.Services;

/// <summary>
/// Настройки
/// </summary>
public interface ISettingsService
{
	/// <summary>
	/// Получить список настроек <see cref="SettingsView"/>
	/// </summary>
    /// <param name="dc">Модель, представляющая сущности в базе данных.</param>
	/// <param name="keys">Массив ключей настроек <see cref="Setting.Name"/></param>
	/// <returns>Список <see cref="SettingsView"/></returns>
	List<SettingsView> GetAll(AlraNixDataContext dc, string keys);
}

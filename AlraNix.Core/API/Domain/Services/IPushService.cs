using AlraNix.API.Domain.Models.Edits;
using AlraNix.Domain.Models;
using AlraNix.Security;

namespace AlraNix.API.Domain.Services;

/// <summary>
/// Список устройств для отправки push уведомлений.
/// </summary>
public interface IPushService
{
	/// <summary>
	/// Добавление "Тестового" устройства.
	/// </summary>
    /// <param name="identity">Текущий пользователь.</param>
	/// <param name="dc">Модель, представляющая сущности в базе данных.</param>
	/// <param name="model">Модель</param>
	void AddTestPush(IAlraNixIdentity identity, AlraNixDataContext dc, UserDeviceEdit model);
}

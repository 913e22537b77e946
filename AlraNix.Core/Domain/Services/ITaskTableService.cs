using AlraNix.Common.Filter;
using AlraNix.Common.Helpers;
using AlraNix.Common.Table;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using AlraNix.Helpers;
using AlraNix.Security;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace AlraNix.Domain.Services;


/// <summary>
/// Сервис таблицы заявок
/// </summary>
public interface ITaskTableService
{
	/// <summary>
	/// Возвращает сохраненные состояния
	/// </summary>
	/// <param name="dc">Контекст данных</param>
	/// <param name="tableState">Состояние таблицы</param>
	/// <param name="principal">Объект аутентификации и авторизации пользователя</param>
	/// <returns>Сохраненные состояния</returns>	
	SavedStateViewModel GetSavedStates(
		AlraNixDataContext dc,
		TableState tableState, IAlraNixPrincipal principal);

	/// <summary>
	/// Инициализация фильтра заявок
	/// </summary>
	/// <param name="dc">Контекст данных</param>
	/// <param name="tableState">Состояние таблицы</param>
	/// <param name="principal">Объект аутентификации и авторизации пользователя</param>
	/// <param name="isEmpty">Признак, что в фильтре могут быть записи</param>
	/// <returns>Фильтр</returns>
	IFilter GetTaskInitFilter(
		AlraNixDataContext dc, TableState tableState,
		IAlraNixPrincipal principal, bool isEmpty = false);

	/// <summary>
	/// Получить данные таблицы
	/// </summary>
	/// <param name="dc">Контекст данных</param>
	/// <param name="tableState">Состояние таблицы</param>
	/// <param name="userTimeZoneId">Идентификатор часового пояса пользователя</param>
	/// <param name="service">Услуга</param>
	/// <param name="role">Роль пользователя</param>
	/// <param name="permissions">Права пользователя</param>
	/// <param name="principal">Объект аутентификации и авторизации пользователя</param>
	/// <param name="excel">Формирование данных TaskTableData для excel</param>
	/// <returns>Данные таблицы</returns>
	Task<TaskTableData> GetTaskTableDataAsync(
		AlraNixDataContext dc,
		TableState tableState,
		string userTimeZoneId,
		Models.Service service,
		Models.Role role,
		string[] permissions,
		IAlraNixPrincipal principal,
		bool excel = false);

	/// <summary>
	/// Создать представление таблицы на основании состояния
	/// </summary>
	/// <param name="dc">Контекст данных</param>
	/// <param name="tableState">Состояние таблицы</param>
	/// <param name="principal">Объект аутентификации и авторизации пользователя</param>
	/// <param name="isNeedDefaultService">Признак, что если выбранная услуга не найдена, то тогда возвращать первую из списка</param>
	/// <returns>Представление индекса заявок</returns>
	Task<TaskIndexViewModel> GetTaskIndexViewModelAsync(AlraNixDataContext dc,
		TableState tableState,
		IAlraNixPrincipal principal,
		bool isNeedDefaultService);

	/// <summary>
	/// Создание объекта представление услуг
	/// </summary>
	/// <param name="dc">Контекст данных</param>
	/// <param name="principal">Объект аутентификации и авторизации пользователя</param>
	/// <param name="serviceId">Код услуги</param>
	/// <param name="isElect">Выбрана услуга или нет</param>
	/// <param name="skipCount">Количество пропущенных записей</param>
	/// <returns>Представление услуг</returns>
	TaskServiceListTakeViewModel GetTakeService(
		AlraNixDataContext dc,
		IAlraNixPrincipal principal,
		int serviceId,
		bool isElect,
		int skipCount);

	/// <summary>
	/// Выборка услуг по вхождению строки
	/// </summary>
	/// <param name="principal">Объект аутентификации и авторизации пользователя</param>
	/// <param name="serviciId">Код услуги</param>
	/// <param name="serchText">строка поиска в имени услуги</param>
	/// <returns>Представление услуг</returns>
	TaskServiceListTakeViewModel SearchService(
		IAlraNixPrincipal principal,
		int serviciId,
		string serchText);

	/// <summary>
	/// Получить представление таблицы
	/// </summary>
	/// <param name="dc">Контекст данных</param>
	/// <param name="tableState">Состояние таблицы</param>
	/// <param name="isNeedCheckServiceId">Признак, что нужно выполнить проверку корректности выбранного заявителем сервиса - Tsystem</param>
	/// <param name="principal">Объект аутентификации и авторизации пользователя</param>
	/// <returns>Настройки таблицы</returns>
	Task<TaskTableViewModel> GetTaskTableViewModelAsync(
		AlraNixDataContext dc,
		TableState tableState,
		bool isNeedCheckServiceId,
		IAlraNixPrincipal principal);

	/// <summary>
	/// Сформировать Excel
	/// </summary>
	/// <param name="dc">Контекст данных</param>
	/// <param name="tableState">Состояние таблицы</param>
	/// <param name="principal">Объект аутентификации и авторизации пользователя</param>
	/// <returns>Создает поток с поведением Excel</returns>
	MemoryStream Excel(AlraNixDataContext dc, TableState tableState,
		IAlraNixPrincipal principal);

	/// <summary>
	/// Инициализация колонок таблицы заявок
	/// </summary>
	/// <param name="dc">Контекст данных</param>
	/// <param name="tableState">Состояние таблицы</param>
	/// <param name="principal">Объект аутентификации и авторизации пользователя</param>
	void InitTaskTableColumns(
		AlraNixDataContext dc,
		TableState tableState,
		IAlraNixPrincipal principal);

	/// <summary>
	/// Сформировать Excel
	/// </summary>
	/// <param name="tableState">Состояние таблицы</param>
	/// <param name="principal">Объект аутентификации и авторизации пользователя</param>
	/// <param name="tokenModel">Признак асинхронного вызова и ее токен</param>
	/// <param name="connString">Строка подключения для БД</param>
	/// <param name="isNeedDefaultService">Признак, что без выбранной услуги берется услуга пользователя по умолчанию (как у страницы списка)</param>
	/// <returns>Создает поток с поведением Excel</returns>
	Task<MemoryStream> ExcelAsync(
		TableState tableState,
		IAlraNixPrincipal principal,
		ExcelTokenViewModel tokenModel = null,
		string connString = null,
		bool isNeedDefaultService = true);

	/// <summary>
	/// Возвращает дополнительный фильтр по имени, если имя не найдено тогда возвращается "реальный" фильтр
	/// Дополнительный фильтр определяется секцией additionalfilter в конфигураторе для таблицы и действия в таблице
	/// TableState
	/// </summary>
	/// <param name="dc">Контекст данных</param>
	/// <param name="tableState">Состояние таблицы</param>
	/// <param name="principal">Объект аутентификации и авторизации пользователя</param>
	/// <param name="additionalkey">имя секции которая содержит json дополнительного фильтра в таблице конфигуратора и действия в таблице TableState</param>
	/// <returns>Коллекция операций для построения выражения</returns>
	List<Common.Filter.IFilterCondition> GetAditionalFilterByName(
		AlraNixDataContext dc,
		TableState tableState,
		IAlraNixPrincipal principal,
		string additionalkey);

	/// <summary>
	/// Получить представление токена выгрузки excel
	/// </summary>
	/// <param name="tableState">Состояние таблицы</param>
	/// <param name="principal">Объект аутентификации и авторизации пользователя</param>
	/// <param name="token">Токен</param>
	/// <returns>Представление токена выгрузки excel</returns>
	ExcelTokenViewModel GetExcelTokenModel(
	TableState tableState,
	IAlraNixPrincipal principal, string token);

	/// <summary>
	/// Получить поток для выгрузки excel по токену
	/// </summary>
	/// <param name="token">Токен</param>
	/// <returns>Поток для выгрузки excel по токену</returns>
	Stream GetExcelStreamByToken(string token);

	/// <summary>
	/// Проверить если запрос по токену должногт быть разорван
	/// </summary>
	/// <param name="token">Токен</param>
	/// <returns>True - если запрос по токену должногт быть разорван</returns>
	bool BreakByToken(string token);
}

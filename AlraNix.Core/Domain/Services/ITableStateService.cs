using AlraNix.Common.Helpers;
using AlraNix.Common.Table;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using AlraNix.Security;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace AlraNix.Domain.Services
{
	/// <summary>
	/// Cервис состояний таблиц	
	/// </summary>
	public interface ITableStateService
	{
        /// <summary>
        /// Получить состояния по умолчанию
        /// </summary>
        /// <param name="configuratorPath">Путь конфигуратора</param>
        /// <param name="controllerName">Имя контроллера</param>
        /// <param name="actionName">Имя действия</param>
        /// <returns>Состояния таблицы</returns>
        NameValueCollection GetDefaultState(string configuratorPath, string controllerName, string actionName);

        /// <summary>
        /// Получить состояние таблицы
        /// </summary>
        /// <typeparam name="TDataContext">Контекст данных</typeparam>
        /// <param name="configuratorPath">Путь конфигуратора</param>
        /// <param name="dc">Контекст данных</param>
        /// <param name="controllerName">Имя контроллера</param>
        /// <param name="actionName">Имя действия</param>
        /// <param name="identity">Интерфейс идентификации учетных данных пользователя во внешней системе или домене</param>
        /// <param name="stateId">код состояния</param>
        /// <param name="reset">True - для пола modelstate</param>
        /// <param name="filterIndependentKeys">Ключи из строки запроса, которые не учавствуют в формировании имени таблицы</param>
        /// <returns>Состояние таблицы</returns>
        TableState GetTableState<TDataContext>(
			string configuratorPath,
			TDataContext dc,
            string controllerName,
			string actionName, 
			IAlraNixIdentity identity,
            int? stateId = null,
			bool reset = false,
            string[] filterIndependentKeys = null)
            where TDataContext : AlraNixDataContext;

        /// <summary>
        /// Возвращает сохраненные состояния
        /// </summary>
        /// <typeparam name="TDataContext">Контекст данных</typeparam>
        /// <param name="dc">Контекст данных</param>
        /// <param name="controllerName">Имя контроллера</param>
        /// <param name="userId">Идентификатор пользователя</param>
        /// <param name="roleId">Код роли пользователя</param>
        /// <returns>Сохраненные состояния</returns>
        IEnumerable<SavedState> GetSavedStates<TDataContext>(
            TDataContext dc,
            string controllerName,
            int userId,
            int roleId)
            where TDataContext : AlraNixDataContext;

        /// <summary>
        /// Получить объект Filter
        /// </summary>
        /// <param name="dc">Контекст данных</param>
        /// <param name="stateId">Код состояния</param>
        /// <returns>объект Filter</returns>
        Models.Filter GetDbFilter(AlraNixDataContext dc, int stateId);

        /// <summary>
        /// Получить имя состояния
        /// </summary>
        /// <param name="dc">Контекст данных</param>
        /// <param name="stateId">Код состояния</param>
        /// <returns>Имя состояния</returns>
        string GetStateName(AlraNixDataContext dc, int stateId);

        /// <summary>
        /// Инициализация колонок
        /// </summary>
        /// <param name="columns">Колонки</param>
        /// <param name="state">Состояние таблицы</param>
        void InitColumns(IList<Column> columns, NameValueCollection state);

        /// <summary>
        /// Сохранение состояния ресайза колонок в БД task_table
        /// </summary>
        /// <param name="tableState">Состояние таблицы</param>
        /// <param name="userId">Идентификатор пользователя</param>
        void SaveColumnResizeGridState(TableState tableState, int userId);

        /// <summary>
        /// Очистка состояния ресайза колонок в БД task_table
        /// </summary>
        /// <param name="tableState">Состояние таблицы</param>
        /// <param name="userId">Идентификатор пользователя</param>
        void ClearColumnResizeGridState(TableState tableState, int userId);

        /// <summary>
        /// Сохранение состояния перемещения колонок в БД task_table
        /// </summary>
        /// <param name="tableState">Состояние таблицы</param>
        /// <param name="userId">Идентификатор пользователя</param>
        void SaveColumnReorderGridState(TableState tableState, int userId);

        /// <summary>
        /// Сохраняет состояние
        /// </summary>
        /// <param name="dc">Контекст данных</param>
        /// <param name="model">Представление модели сохранения повторения состояния фильтра</param>
        /// <param name="tableState">Состояние таблицы</param>
        /// <param name="principal">Объект аутентификации и авторизации</param>
        void SaveState(
            AlraNixDataContext dc,
            SaveStateFilterView model,
            TableState tableState,
            IAlraNixPrincipal principal);

        /// <summary>
        /// Удаляет состояние
        /// </summary>
        /// <param name="dc">Контекст данных</param>
        /// <param name="stateId">Код состояния</param>
        /// <param name="page">окно - в котором находится сохраненный фильтров</param>
        void DeleteState(
            AlraNixDataContext dc,
            int stateId, string page);

        /// <summary>
        /// Проверка возможности вызова из попапа для сохранения состояния фильтра, функции типа SaveState{page}
        /// </summary>
        /// <param name="controller">Имя контроллера</param>
        /// <param name="action">Имя действия</param>
        /// <returns>True - если вызов из попапа возможен</returns>
        public bool CanSaveFromPopup(string controller, string action);

        /// <summary>
        /// Получить состояние таблицы, выбранное конфигуратором
        /// </summary>
        /// <param name="configuratorPath">Путь конфигуратора</param>
        /// <param name="controllerName">Имя контроллера</param>
        /// <param name="actionName">Имя действия</param>
        /// <param name="filterIndependentKeys">Ключи из строки запроса, которые не учавствуют в формировании имени таблицы</param>
        /// <returns>Состояние таблицы</returns>
        TableState GetConfiguredTableState(string configuratorPath, string controllerName, string actionName, string[] filterIndependentKeys = null);
    }
}

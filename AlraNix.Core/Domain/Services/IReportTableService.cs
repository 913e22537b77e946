using AlraNix.Common.Domain;
using AlraNix.Common.Helpers;
using AlraNix.Common.Table;
using AlraNix.Domain.Helpers;
using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using AlraNix.Helpers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace AlraNix.Domain.Services
{
	/// <summary>
	/// Интерфейс ReportTableService
	/// </summary>
	public interface IReportTableService<TEntity,TReportParam> where TEntity : class, IEntity, new() where TReportParam : ReportParam, new()
    {
        /// <summary>
        /// Имя файла Excel
        /// </summary>
        string ExcelFileName { get; }

        /// <summary>
        /// Получить представление отчета
        /// </summary>
        /// <param name="tableState">Состояние таблицы</param>
        /// <param name="principal">Объект аутентификации и авторизации пользователя</param>
        /// <param name="isExcel">Выгрузить в excel</param>
        /// <returns>Представление отчета</returns>
        ReportViewModel<TReportParam> GetViewModel(
        TableState tableState, AlraNix.Security.IAlraNixPrincipal principal, bool isExcel = false);


        /// <summary>
        /// Сформировать таблицу
        /// </summary>
        /// <param name="tableState">Состояние таблицы</param>
        /// <param name="principal">Объект аутентификации и авторизации пользователя</param>
        /// <param name="isExcel">формируем данные таблицы для Excel</param>
        /// <returns>Данные таблицы</returns>
        Task<TableData> Table(TableState tableState, AlraNix.Security.IAlraNixPrincipal principal, bool isExcel = false);

        /// <summary>
        /// Сформировать excel
        /// </summary>
        /// <param name="token">Токен</param>
        /// <param name="principal">Объект аутентификации и авторизации пользователя</param>
        /// <returns>Создает поток с поведением Excel</returns>
        Task<System.IO.MemoryStream> Excel(string token, AlraNix.Security.IAlraNixPrincipal principal);

        /// <summary>
        /// Проверить если отчет для токена зафиксировал, что запрос должен быть прерван
        /// </summary>
        /// <param name="tokenreport">Токен отчета</param>
        /// <returns>True - если отчет для токена зафиксировал, что запрос должен быть прерван; false - остальные случаи</returns>
        public bool BreakByToken(string tokenreport);

        /// <summary>
        /// Проверить если отчет для токена зафиксировал, что его запрос был выполнен успешно
        /// </summary>
        /// <param name="tokenreport">Токен отчета</param>
        /// <returns>True - если отчет для токена зафиксировал, что его запрос был выполнен успешно; false - остальные случаи</returns>
        public bool CheckSuccessByToken(string tokenreport);

        /// <summary>
        /// Проверить выполняется ли отчет для токена
        /// </summary>
        /// <param name="tokenreport">Токен отчета</param>
        /// <returns>True - выполняется; false - остальные случаи</returns>
        public bool ContinueByToken(string tokenreport);

        /// <summary>
        /// Очищает запись кэша для модели представления
        /// </summary>
        /// <param name="token">Токен</param>
        void ClearViewModelCache(string token);

        /// <summary>
        /// Инициализация фильтра
        /// </summary>
        /// <param name="tableState">Состояние таблицы</param>
        /// <param name="principal">Объект аутентификации и авторизации пользователя</param>
        /// <param name="isEmpty">Признак, что в фильтре могут быть записи</param>
        /// <returns>Фильтр</returns>
        Task<Common.Filter.Filter<TEntity>> GetInitFilter(TableState tableState, AlraNix.Security.IAlraNixPrincipal principal, bool isEmpty = false);

        /// <summary>
        /// Фильтрация данных по свойству task_list.task_id
        /// </summary>
        /// <param name="query">IQueryable для которого требуется фильтрация</param>
        /// <param name="tableState">Состояние таблицы-task_list</param>
        /// <returns>Запрос с учетом фильтрации</returns>
        IQueryable<Models.Task> FilterByTaskList(
            IQueryable<Models.Task> query,
            TableState tableState);

        /// <summary>
        /// Возвращает дополнительный фильтр [tb_1 + tb_2] по имени
        /// </summary>
        /// <param name="dc">Контекст данных</param>
        /// <param name="tableState">Состояние таблицы</param>
        /// <param name="principal">Объект аутентификации и авторизации пользователя</param>
        /// <param name="additionalkey">Имя секции которая содержит json дополнительного фильтра [tb_1 + tb_2] в конфигураторе для таблицы и действия в таблице TableState</param>
        /// <returns>Фильтр</returns>
        List<Common.Filter.IFilterCondition> GetAditionalFilterByName(AlraNixDataContext dc, TableState tableState, AlraNix.Security.IAlraNixPrincipal principal, string additionalkey);
    }
}

using System.Collections.Generic;
using AlraNix.API.Domain.Models.Edits;
using AlraNix.API.Domain.Models.Views;
using AlraNix.Domain.Models;
using AlraNix.Security;

namespace AlraNix.API.Domain.Services;

/// <summary>
/// Порталы обслуживания / Типы
/// </summary>
public interface ITaskTypeService
{
	/// <summary>
	/// Получить все <see cref="TaskType"/> доступные по сервису
	/// </summary>
    /// <param name="dc">Модель, представляющая сущности в базе данных.</param>
	/// <param name="principal">Usеr making the request</param>
	/// <param name="serviceid">ServiceID</param>
	/// <param name="include">Что включать:<br />
	/// -parametr - отфильтровать по параметру.<br />
	/// -tabruleforresponsible - отфильтровать по параметру "показывать Ответственного в типах задач".<br />
	/// -tabruleforrancpickpoint - отфильтровать по параметру "показывать Пункт выдачи".<br />
	/// -tabruleforcreator - отфильтровать по параметру "показывать Заказчика в типах задач".<br />
	/// -workflow - включить список WorkFlow и w задачи связанные с типом. <seealso cref="TaskTypeWorkFlowListView"/><br />
	/// -TaskTypeForCompany - только типы доступные для выбора для компании через которую авторизовался Principal. <seealso cref="TaskTypeFilter"/><br />
	/// Перечень через запятую без пробелов
	/// </param>
	/// <param name="fields">Перечень полей, которые будут возвращены.</param>
	/// <param name="typeFilter">Разворачиваем фильтр из запроса <see cref="TaskTypeFilter"/></param>
    /// <param name="archive">Архивные записи</param>
	/// <param name="pagesize">Количество записей.</param>
	/// <param name="page">Номер страницы.</param>
	/// <returns>Список <see cref="TaskType"/></returns>
	TaskTypeListView GetAll(IAlraNixPrincipal principal, AlraNixDataContext dc, int serviceid, string
            include, string fields, TaskTypeFilter typeFilter, bool archive, int pagesize, int page);

	/// <summary>
	/// Получить <see cref="TaskType"/> по ID
	/// </summary>
	/// <param name="dc">Модель, представляющая сущности в базе данных.</param>
	/// <param name="identity">Пользователь, который выполняет запрос.</param>
	/// <param name="id">ID <see cref="TaskType"/></param>
	/// <param name="serviceid">ID <see cref="Service"/></param>
	/// <returns><see cref="TaskType"/></returns>
	TaskTypeView Get(AlraNixDataContext dc, IAlraNixIdentity identity, int id, int serviceid);

    /// <summary>
    /// Converts task type combo box items into views. Unlike the other members, it receives neither
    /// a data context nor a user. Any rights, service or archive filtering therefore has to be
    /// applied to the items before they are passed in.
    /// </summary>
    List<TaskTypeComboBoxView> GetTaskTypeComboBoxes(IEnumerable<TaskTypeComboBox> taskTypeComboBoxes);
}

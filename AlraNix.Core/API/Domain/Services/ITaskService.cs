using System.Collections.Generic;
using AlraNix.API.Domain.Models.Edits;
using AlraNix.API.Domain.Models.Views;
using AlraNix.Domain.Models;
using AlraNix.Security;

namespace AlraNix.API.Domain.Services;

/// <summary>
/// Обьекты предметной области: Задача
/// </summary>
public interface ITaskService
{
	/// <summary>
	/// Получить все <see cref="Task" /> доступные текущему пользователю
	/// </summary>
    /// <param name="dc">Модель, представляющая сущности в базе данных.</param>
	/// <param name="principal">Пользователь, который выполняет запрос.</param>
	/// <param name="fields">Поля в выходной модели.</param>
	/// <param name="sort">
	/// Сортировка. Где индексация начинается с 1. Для убывания укажите значение со знаком "-" перед номером поля.<br />
	/// Перечень fieldIndex через запятую без пробелов.<br />
	/// Например, order=-1,2
	/// </param>
	/// <param name="include">
	/// Что включать:<br />
	/// - responsible<br />
	/// - creator<br />
	/// - status<br />
	/// - state<br />
	/// - type<br />
	/// - priority<br />
	/// - service<br />
	/// - targetdate<br />
	/// - waitdate<br />
	/// - lifetime<br />
	///  - comments<br />
	/// - filters<br />
	/// - property<br />
	/// - rights.<br />
	/// Перечень через запятую без пробелов
	/// </param>
	/// <param name="search">Поисковый запрос.</param>
	/// <param name="serviceid">Идентификатор портала обслуживания.</param>
	/// <param name="filterid">Идентификатор фильтра для заявки.</param>
    /// <param name="archive">Архивные записи</param>
	/// <param name="pagesize">Количество записей на страницу</param>
	/// <param name="page">Страница</param>
	/// <param name="isLikeSearch">Искать значения с длиной не менее 3х знаков, по типу LIKE. По умолчанию exact search, без LIKE.</param>
	/// <param name="count">Подсчитывать ли количество записей</param>
	/// <param name="rights">Нужны ли права для объектов задачи</param>
	/// <param name="taskFilter">класс фильтра задач</param>
	/// <param name="searchConditions">Критерии поиска задач в формате { "По коду задачи": [{tasknumber}], "По наименованию": [{taskname}],}</param>
	/// <param name="allcount">Подсчитывать количество записей без учета фильтров</param>
	/// <returns>Список <see cref="Task"/></returns>
	TaskListView GetAll(AlraNixDataContext dc, IAlraNixPrincipal principal, string fields, string sort,
        string include, string search,
		int serviceid, int filterid, bool archive, int pagesize, int page, bool isLikeSearch = false, bool count = true, bool rights = false, TaskFilter taskFilter = null, Dictionary<string, List<object>> searchConditions = null, bool allcount = false);

	/// <summary>
	/// Получить <see cref="Task"/> по ID
	/// </summary>
	/// <param name="dc">Модель, представляющая сущности в базе данных.</param>
	/// <param name="principal">Principal making the request</param>
	/// <param name="taskRightsService">TaskRights Service</param>
	/// <param name="id">ID <see cref="Task"/></param>
	/// <param name="include">What to include. Delimit with commas</param>
	/// <param name="newTaskTypeId">If there is a new task type, add the ID here</param>
	/// <param name="newServiceId">If there is a new service ID, add it here</param>
	/// <returns>Список Доступных задач в шаблоне <see cref="Task"/></returns>
	/// <returns><see cref="Task"/></returns>
	System.Threading.Tasks.Task<TaskFormView> Get(AlraNixDataContext dc, IAlraNixPrincipal principal,
		ITaskRightsService taskRightsService, int id, string include, int? newTaskTypeId = null, int? newServiceId = null);

	/// <summary>
	/// Получение данных <see cref="Task"/> по полю
	/// </summary>
	/// <param name="dc">Модель, представляющая сущности в базе данных.</param>
    /// <param name="principal">User making the request</param>
	/// <param name="field">Поле в якором объекте для поиска и выдачи</param>
	/// <param name="oldworkflowid">Id WorkFlow в задаче до изменения</param>
    /// <param name="serviceid">ID <see cref="Service"/></param>
    /// <param name="priorityid">ID <see cref="TaskPriority"/></param>
    /// <param name="statusid">ID <see cref="TaskStatus"/></param>
    /// <param name="taskid">ID <see cref="Task"/></param>
    /// <param name="creatorid">ID <see cref="User"/></param>
    /// <param name="tasktypeid">ID <see cref="TaskType"/></param>
    /// <param name="assetids">Массив ID <see cref="Asset" /></param>
    /// <param name="categoryids">Массив ID <see cref="Category" /></param>
	/// <returns><see cref="TaskPartialView"/></returns>
	TaskPartialView Get(AlraNixDataContext dc, IAlraNixIdentity identity, int field, int oldworkflowid, int serviceid, int priorityid, int statusid, int? taskid = null, int? creatorid = null, int? tasktypeid = null, string assetids = null, string categoryids = null);

	/// <summary>
	/// Создать <see cref="Task"/>
	/// </summary>
    /// <param name="dc">Модель, представляющая сущности в базе данных.</param>
	/// <param name="principal">User making the request</param>
	/// <param name="taskRightsService">TaskRights Service</param>
    /// <param name="taskEdit">Данные для создания задачи <see cref="TaskEdit"/></param>
	/// <returns><see cref="Task"/></returns>
	System.Threading.Tasks.Task<TaskFormView> Create(AlraNixDataContext dc, IAlraNixPrincipal principal, ITaskRightsService taskRightsService, object taskEdit);

	/// <summary>
	/// Редактировать <see cref="Task"/>
	/// </summary>
    /// <param name="alraNixDataContext">Модель, представляющая сущности в базе данных.</param>
    /// <param name="principal">User making the request</param>
	/// <param name="taskRightsService">TaskRights Service</param>
    /// <param name="taskEdit">Данные <see cref="Task"/> для редактирования</param>
	/// <returns>Обновленный <see cref="Task"/></returns>
	System.Threading.Tasks.Task<TaskFormView> Update(AlraNixDataContext alraNixDataContext, IAlraNixPrincipal principal, ITaskRightsService taskRightsService, object taskEdit);
}

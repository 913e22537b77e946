using System;
using System.Collections.Generic;
using AlraNix.Domain.Services;
using EvalAttribute = AlraNix.Domain.Models.Evaluation;

namespace AlraNix.Domain.ViewModels;

/// <summary>
///     Задача
/// </summary>
public interface ITaskViewModel : Models.ITask, ITaskCalculateFields, ITaskCacheFields
{
    /// <summary>
    ///     id статуса полсе выполнения задачи (согласно WF)
    /// </summary>
    int StatusIdBeforeError { get; set; }

    /// <summary>
    ///     Возвращает значение дополнительного поля
    /// </summary>
    /// <param name="id">id</param>
    /// <param name="field">поле</param>
    /// <param name="localTimeZone"></param>
    /// <param name="isFieldReadonly">Поле только для чтения</param>
    /// <returns></returns>
    string GetAttribute(int id, Models.TaskTypeField? field = null, string localTimeZone = null,
        bool isFieldReadonly = false);

    /// <summary>
    ///     Создатель
    /// </summary>
    Models.User? Creator { get; set; }

    /// <summary>
    ///     Тот, от чьего имени создали задачу
    /// </summary>
    Models.User? Issuer { get; set; }

    /// <summary>
    ///     Кто изменил
    /// </summary>
    Models.User? Editor { get; set; }

    /// <summary>
    ///     Тип
    /// </summary>
    Models.TaskType? TaskType { get; set; }

    /// <summary>
    ///     Привязанные асссеты
    /// </summary>
    IEnumerable<TaskAssetView> Assets { get; set; }

    /// <summary>
    ///     Id ресурсов
    /// </summary>
    int[] AssetIds { get; set; }

    /// <summary>
    ///     Есть ли привязанные активы?
    /// </summary>
    bool HasAssets { get; set; }

    /// <summary>
    ///     категории (привязанные, доступные для выбора, архивные)
    /// </summary>
    IEnumerable<Models.Category> Categories { get; set; }

    /// <summary>
    ///     Категории, удаленные из справочника
    /// </summary>
    int[] ArchiveCategoryIds { get; set; }

    /// <summary>
    ///     Категории
    /// </summary>
    int[] CategoryIds { get; set; }

    /// <summary>
    /// This flag is separately settable, so nothing in this contract keeps it in step with
    /// CategoryIds or Categories. Whoever fills the category lists should set this flag too.
    /// </summary>
    bool HasCategories { get; set; }

    /// <summary>
    ///     Обязательные доп. поля в зависимости от статуса
    /// </summary>
    List<TaskTypeFieldRequiredForStatusMatrix> RequiredTypeFields { get; set; }

    /// <summary>
    ///     Обязательные основные поля в зависимости от статуса
    /// </summary>
    List<MainFieldRequiredForStatusMatrix> RequiredMainFields { get; set; }

    /// <summary>
    ///     Крайний срок дочерних задач
    /// </summary>
    DateTime ChildsLatestDeadline { get; set; }

    /// <summary>
    ///     Cписок согласующих и их статус
    /// </summary>
    IDictionary<UserView, TaskCoordinatorStatus> TaskCoordinatorStatuses { get; set; }

    /// <summary>
    ///     Id согласующих
    /// </summary>
    int[] CoordinatorIds { get; set; }

    /// <summary>
    ///     Путь к компании пользователя, выполняющего действия с задачей
    /// </summary>
    string? CurrentUserCompanyPath { get; set; }

    /// <summary>
    ///     Оценки задачи
    /// </summary>
    EvalAttribute[] Evaluation { get; set; }

    /// <summary>
    ///     Наименование оценки задачи
    /// </summary>
    string EvaluationName { get; }

    /// <summary>
    ///     Id исполнителей
    /// </summary>
    int[] ExecutorIds { get; set; }

    /// <summary>
    ///     Исполнители
    /// </summary>
    IEnumerable<UserView?> Executors { get; }

    /// <summary>
    ///     Потенциальные исполнители
    /// </summary>
    IEnumerable<UserView?> PossibleExecutors { get; set; }

    /// <summary>
    ///     Много исполнителей?
    /// </summary>
    bool FewExecutors { get; set; }

    /// <summary>
    ///     Согласующие
    /// </summary>
    IEnumerable<UserView> Coordinators { get; set; }

    /// <summary>
    ///     Фокус на комментарии?
    /// </summary>
    string Focus { get; set; }

    /// <summary>
    ///     Входящие письма
    /// </summary>
    IList<ImportMailView> ImportMails { get; set; }

    /// <summary>
    ///     Ожидается согласование?
    /// </summary>
    bool IsConcurrence { get; set; }

    /// <summary>
    ///     Согласующий?
    /// </summary>
    bool IsCoordinator { get; set; }

    /// <summary>
    ///     Установлено напоминание?
    /// </summary>
    bool IsReminderCreated { get; set; }

    /// <summary>
    ///     Исполнитель?
    /// </summary>
    bool IsExecutor { get; set; }

    /// <summary>
    ///     Наблюдатель?
    /// </summary>
    bool IsObserver { get; set; }

    /// <summary>
    ///     Id следующей задачи
    /// </summary>
    int? NextTaskId { get; set; }

    /// <summary>
    ///     Задачу согласует текущий пользователь?
    /// </summary>
    bool IsCoordinatedByCurrentUser { get; set; }

    /// <summary>
    ///     Не указанная родительская задача с автосрком?
    /// </summary>
    bool NotParentAutoDeadline { get; set; }

    /// <summary>
    ///     Самый ранний крайний срок родительской задачи
    /// </summary>
    DateTime ParentsEarliestDeadline { get; set; }

    /// <summary>
    ///     Id наблюдателей
    /// </summary>
    int[] ObserverIds { get; set; }

    /// <summary>
    ///     Наблюдатели
    /// </summary>
    IEnumerable<UserView> Observers { get; }

    /// <summary>
    ///     Потенциальные наблюдатели
    /// </summary>
    IEnumerable<UserView> PossibleObservers { get; set; }

    /// <summary>
    ///     Разрешения
    /// </summary>
    string[] Permissions { get; set; }

    /// <summary>
    ///     Есть доступные исполнительские группы?
    /// </summary>
    bool HasExecutorGroups { get; set; }

    /// <summary>
    ///     Приоритеты
    /// </summary>
    IEnumerable<PriorityView> Priorities { get; set; }

    /// <summary>
    ///     приоритет
    /// </summary>
    Models.Priority? Priority { get; set; }

    /// <summary>
    ///     Id предыдущей задачи
    /// </summary>
    int? PriviouseTaskId { get; set; }

    /// <summary>
    ///     Только для чтения?
    /// </summary>
    bool ReadOnly { get; set; }

    /// <summary>
    ///     Можно редактировать?
    /// </summary>
    bool CanEdit { get; set; }

    /// <summary>
    ///     Рекомендуемое действие
    /// </summary>
    string RecommendedAction { get; set; }

    /// <summary>
    ///     Результат для перенаправления
    /// </summary>
    RedirectResult RedirectResult { get; set; }

    /// <summary>
    ///     Услуга
    /// </summary>
    Models.Service Service { get; set; }

    /// <summary>
    ///     Путь к услуге
    /// </summary>
    string ServiceBreadCrumbs { get; set; }

    /// <summary>
    ///     Список услуг для выбора
    /// </summary>
    List<ServiceView> ServiceLinkList { get; set; }

    /// <summary>
    ///     Полное наименование услуги
    /// </summary>
    string ServiceFullName { get; set; }

    /// <summary>
    ///     Уровень обслуживания
    /// </summary>
    Models.ServiceLevel ServiceLevel { get; set; }

    /// <summary>
    ///     Исполняющая роль услуги
    /// </summary>
    Models.Role ServiceRole { get; set; }

    /// <summary>
    ///     Сообщение об изменении статуса
    /// </summary>
    string StatusChangedMessage { get; set; }

    /// <summary>
    ///     Доступные статусы
    /// </summary>
    IEnumerable<StatusView> Statuses { get; set; }

    /// <summary>
    ///     Статус
    /// </summary>
    Models.Status Status { get; set; }

    /// <summary>
    ///     Услуга была изменена?
    /// </summary>
    bool ServiceChanged { get; set; }

    /// <summary>
    ///     Тип задачи был изменен?
    /// </summary>
    bool TaskTypeChanged { get; set; }

    /// <summary>
    ///     Крайний срок был изменен?
    /// </summary>
    bool DeadlineChanged { get; set; }

    /// <summary>
    ///     Конфигурация представления задачи
    /// </summary>
    TaskViewConfiguration TaskConfigutation { get; set; }

    /// <summary>
    ///     Исполнительская группа
    /// </summary>
    Models.ExecutorGroup TaskExecutorGroup { get; set; }

    /// <summary>
    ///     Израсходованное время
    /// </summary>
    IEnumerable<ExpensesExecutorView?> ExpensesExecutors { get; set; }

    /// <summary>
    ///     время, потраченное на задачу
    /// </summary>
    IList<TaskExpenseView> TaskExpenses { get; set; }

    /// <summary>
    ///     Файлы
    /// </summary>
    IList<TaskFileView> TaskFiles { get; set; }

    /// <summary>
    ///     Точки планирования и текущий SLA из БД
    /// </summary>
    ITaskLifetimeViewModel TaskLifetimeView { get; set; }

    /// <summary>
    ///     Точки планирования и текущий SLA полностью
    /// </summary>
    TaskLifeTimeViewModel TaskLifetimeViewFull { get; set; }

    /// <summary>
    ///     Правила повторения
    /// </summary>
    Models.TaskRepeatRule TaskRepeatRule { get; set; }

    /// <summary>
    /// Task rights are held apart from the CanEdit and ReadOnly flags. The contract does not derive
    /// either flag from this object, so changing one does not update the others.
    /// </summary>
    TaskRights TaskRights { get; set; }

    /// <summary>
    ///     Опциональные дерево задач
    /// </summary>
    IList<TaskTreeView> TaskTree { get; set; }

    /// <summary>
    ///     Класс опций для типов задач
    /// </summary>
    IEnumerable<Models.TaskTypeComboBox> TaskTypeComboBoxes { get; set; }

    /// <summary>
    ///     Принадлежащие значения доп. полей
    /// </summary>
    IList<TaskFileView> TaskTypeFieldFiles { get; set; }

    /// <summary>
    ///     Опциональные дополнительные поля
    /// </summary>
    List<Models.TaskTypeField> TaskTypeFields { get; set; }

    /// <summary>
    ///     Группы дополнительных полей
    /// </summary>
    EntityFormAttributeGroup TaskTypeFieldGroups { get; set; }

    /// <summary>
    ///     Пользовательская временная зона
    /// </summary>
    string TimeZoneId { get; set; }

    /// <summary>
    ///     Результат программного вызова метода контроллера
    /// </summary>
    ViewResult ViewResult { get; set; }

    /// <summary>
    ///     Рабочий процесс
    /// </summary>
    Models.Workflow Workflow { get; set; }

    /// <summary>
    ///     Текущий комментарий
    /// </summary>
    string CurrentComment { get; set; }

    /// <summary>
    ///     Опциональная модель
    /// </summary>
    object CustomModel { get; set; }

    /// <summary>
    ///     Опциональный Id списка согласующих
    /// </summary>
    int? CoordinationListId { get; set; }

    /// <summary>
    ///     Опциональный Id дочерней задачи
    /// </summary>
    int? ChildId { get; set; }

    /// <summary>
    ///     Предупреждения
    /// </summary>
    IList<string> Warnings { get; }

    /// <summary>
    /// Набор общих настроек типа задачи
    /// </summary>
    TaskTypeCommonSettigs TypeSettingsValues { get; set; }

    /// <summary>
    /// Список разрешений основных полей задачи в зависимости от статуса 
    /// </summary>
    IList<TaskMainFieldsPermissionView> TaskMainFieldsPermissions { get; set; }

    /// <summary>
    /// Список доступных пользователей клиента для выбора в задаче
    /// </summary>
    IEnumerable<UserView> ClientUsers { get; set; }

    /// <summary>
    /// This settable flag sits beside TaskTree and ChildId. The contract does not link it to them,
    /// so the builder decides whether sibling tasks are shown.
    /// </summary>
    bool ShowSiblingsTask { get; set; }

    /// <summary>
    /// Модель сложной (группой) задачи
    /// </summary>
    TaskComplexOrderViewModel TaskComplexOrderData { get; set; }

    /// <summary>
    /// Id задачи которая клонируется
    /// </summary>
    int? CopyTaskId { get; set; }

    /// <summary>
    /// Версия представления
    /// </summary>
    int Version { get; set; }

    /// <summary>
    /// Токен задачи
    /// </summary>
    string? TaskToken { get; set; }

    /// <summary>
    /// Executor metadata is kept apart from ExecutorIds and the Executors list. Filling one does
    /// not fill the others, so each must be set where it is needed.
    /// </summary>
    UsersMetadata ExecutorsMetadata { get; set; }
    /// <summary>
    /// Observer metadata follows the same rule as executor metadata and is kept apart from
    /// ObserverIds and Observers.
    /// </summary>
    UsersMetadata ObserversMetadata { get; set; }
    /// <summary>
    /// Item1 is a nullable int, so a null Item1 paired with an executor group is a valid state.
    /// Implementers and readers have to handle that case, and it sits beside TaskExecutorGroup
    /// without being tied to it.
    /// </summary>
    Tuple<int?, Models.ExecutorGroup> ExecutorGroupMetadata { get; set; }
    /// <summary>
    /// The lowercase name is part of this interface, so renaming it changes the contract for every
    /// implementer and every caller that uses it.
    /// </summary>
    int identityId { get; set; }
    /// <summary>
    /// This flag is set independently of Creator, so it is not computed from the Creator user by
    /// this contract.
    /// </summary>
    bool IsCreator { get; set; }
}

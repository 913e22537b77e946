/*
 * A task card payload: scalar task fields, related objects, permission flags and collections for a
 * task form. Many ids are computed from the related objects rather than stored. Dates are held as
 * strings. Warnings, Errors and ArchiveCategoryIds start empty rather than null, while
 * TaskTypeFieldRights starts null.
 */
using AlraNix.Domain.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlraNix.Domain.ViewModels.Dto
{
    public class TaskInfoDto
    {
        public int Id { get; set; }

        public bool TaskFormHubIsEnable { get; set; }

        public string Name { get; set; }
        public string Description { get; set; }

        public UserDto Creator { get; set; }
        /// <summary>
        /// Computed on every read from Creator and 0 when Creator is null; PriorityId, StatusId,
        /// ServiceId and TypeId follow the same pattern from their own objects.
        /// </summary>
        public int CreatorId => Creator?.Id ?? 0;

        public int PriorityId => Priority?.Id ?? 0;
        public int StatusId => Status?.Id ?? 0;
        public int ServiceId => Service?.Id ?? 0;
        public int? ParentId { get; set; }

        public string Deadline { get; set; }

        /// <summary>
        /// Returns Deadline itself, so the two always match; OldReactionDate, OldReactionDateFact,
        /// OldResolutionDateFact and OldClosed mirror their fields in the same way.
        /// </summary>
        public string OldDeadline => Deadline;

        /// <summary>
        /// Время до дедлайна в часах. Параметр отрицательный при наличии просочки
        /// </summary>
        public double? ResolutionTimeLeft { get; set; }

        /// <summary>
        /// Dates and times in this payload are preformatted strings, not DateTime values.
        /// </summary>
        public string ReactionDate { get; set; }

        public string OldReactionDate => ReactionDate;
        public string ReactionTime { get; set; }
        public string ReactionTimeFact { get; set; }
        public string ResolutionTime { get; set; }
        public string ResolutionTimeFact { get; set; }

        public int TypeId => TaskType?.Id ?? 0;
        public bool MassIncidents { get; set; }
        public string ReactionDateFact { get; set; }

        public string OldReactionDateFact => ReactionDateFact;
        public string ResolutionDateFact { get; set; }

        public string OldResolutionDateFact => ResolutionDateFact;

        /// <summary>Идентификатор группы исполнением который инициировал. {get;set;}</summary>
        public int? ExecutorGroupId => TaskExecutorGroup?.Id;

        public string CreatorIP { get; set; }

        public string Closed { get; set; }

        public string OldClosed => Closed;

        /// <summary>Нарушен ли дедлайн по Resolution. {get;set;}</summary>
        public bool? ResolutionOverdue { get; set; }

        /// <summary>Нарушен ли дедлайн по Reaction. {get;set;}</summary>
        public bool? ReactionOverdue { get; set; }

        public string Now { get; set; }

        public string Created { get; set; }

        public string CreatedText { get; set; }
        public TaskTypeView TaskType { get; set; }
        /// <summary>
        /// HasAssets is stored separately; nothing here ties it to whether Assets is empty, and
        /// HasCategories works the same way.
        /// </summary>
        public IEnumerable<AssetDto> Assets { get; set; }

        /// <summary>
        /// Builds a new array from Assets on every read: null when Assets is null, empty when
        /// Assets is empty. CategoryIds, ExecutorIds, CoordinatorIds and ObserverIds work the same
        /// way.
        /// </summary>
        public int[] AssetIds => Assets?.Select(s => s.Id).ToArray();
        public bool HasAssets { get; set; }
        public IEnumerable<IdName> Categories { get; set; }

        public int[] CategoryIds => Categories?.Select(s => s.Id).ToArray();
        public bool HasCategories { get; set; }

        public int[] ExecutorIds => Executors?.Select(s => s.Id).ToArray();
        public IEnumerable<UserDto> Executors { get; set; }
        public IEnumerable<UserDto> Coordinators { get; set; }

        public int[] CoordinatorIds => Coordinators?.Select(s => s.Id).ToArray();

        public bool IsConcurrence { get; set; }
        public bool IsExecutor { get; set; }
        public bool IsObserver { get; set; }
        public int[] ObserverIds => Observers?.Select(s => s.Id).ToArray();
        public IEnumerable<UserDto> Observers { get; set; }

        public string[] Permissions { get; set; }

        public bool HasExecutorGroups { get; set; }
        public PriorityView Priority { get; set; }
        public bool ReadOnly { get; set; }
        public bool CanEdit { get; set; }
        public ServiceView Service { get; set; }
        public List<ServiceView> ServiceLinkList { get; set; }
        public IdName ServiceLevel { get; set; }
        public int ServiceRoleTypeId { get; set; }
        public decimal ServiceRoleRate { get; set; }
        public StatusView Status { get; set; }
        /// <summary>
        /// ExecutorGroupId is read from this object, so it is null whenever this is null.
        /// </summary>
        public IdNameHash TaskExecutorGroup { get; set; }
        public IEnumerable<ExpensesExecutorView> ExpensesExecutors { get; set; }
        public IList<TaskExpenseView> TaskExpenses { get; set; }
        public List<TaskLifetimeDto> TaskLifetimes { get; set; }
        public IdValue TaskRepeatRule { get; set; }
        public TaskRights TaskRights { get; set; }
        public IList<TaskTreeView> TaskTree { get; set; }

        public int? CoordinationListId { get; set; }

        public IList<TaskMainFieldsPermissionView> TaskMainFieldsPermissions { get; set; }
        public IEnumerable<UserDto> ClientUsers { get; set; }
        public int? CopyTaskId { get; set; }
        public int Version { get; set; }
        /// <summary>
        /// Yields 0, not null, when Issuer is null, although the type is nullable; ExecutorGroupId,
        /// by contrast, does yield null.
        /// </summary>
        public int? IssuerId => Issuer?.Id ?? 0;
        public UserDto Issuer { get; set; }
        public string TaskToken { get; set; }
        public int IdentityId { get; set; }
        public bool IsCreator { get; set; }

        public IList<ImportMailView> ImportMails { get; set; }
        public IList<TaskFileView> TaskFiles { get; set; }
        public IList<TaskFileView> TaskTypeFieldFiles { get; set; }
        /// <summary>
        /// Start as empty lists, so a fresh instance can be added to without first assigning a
        /// list.
        /// </summary>
        public List<string> Warnings { get; set; } = new List<string>();
        public List<ErrorViewModel> Errors { get; set; } = new List<ErrorViewModel>();

        public TaskViewConfiguration TaskConfigutation { get; set; }
        public TaskTypeCommonSettigs TypeSettingsValues { get; set; }

        public List<TaskTypeFieldView> TaskTypeFields { get; set; }

        public IEnumerable<TaskTypeComboboxViewModel> TaskTypeComboBoxes { get; set; }

        public EntityFormAttributeGroup TaskTypeFieldGroups { get; set; }

        public IList<IdValue> TaskFieldValues { get; set; }
        /// <summary>
        /// Null by default, unlike Warnings and Errors, so readers must handle a missing
        /// dictionary.
        /// </summary>
        public IDictionary<int,TaskFieldRights> TaskTypeFieldRights { get; set; } = null;

        /// <summary>
        /// Changed, CompletionStatus and CoordinationListIds have internal setters: only code in
        /// this assembly can assign them.
        /// </summary>
        public string Changed { get; internal set; }
        public string DebugLog { get; set; }

        public bool IsCoordinator { get; set; }

        public Dictionary<int, UserMetadataDto> ObserversMetadata { get; set; }

        public Dictionary<int, UserMetadataDto> ExecutorsMetadata { get; set; }

        public int? CompletionStatus { get; internal set; }

        /// <summary>
        /// Starts as an empty array rather than null.
        /// </summary>
        public int[] ArchiveCategoryIds { get; set; } = new int[0];

        public List<IdId> CoordinationListIds { get; internal set; }
    }
}

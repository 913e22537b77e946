using AlraNix.Common.Domain;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models.Base;
using AlraNix.Helpers;
using AlraNix.Domain.ViewModels;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.CompilerServices;
using System.Xml.Linq;

namespace AlraNix.Domain.Models
{
    /// <summary>
    /// Заявка. Setters raise PropertyChanged (read by TaskChangesObserver) when the value changes.
    /// </summary>
    [Table("Task")]
    public partial class Task : EntityBase, IEntity, ITask, IEntityWithService, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private void SetField<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        #region Properties

        [Key] public int Id { get; set; }

        private string _name, _description, _path, _creatorIP, _comment, _userComment, _commentBeforeTimeToDo, _executors, _participants,
            _coordinators, _files, _additionalFiles, _categories, _assets, _dataMapped;
        private int _creatorId, _priorityId, _statusId, _serviceId, _typeId;
        private int? _editorId, _issuerId, _parentId, _evaluationId, _executorGroupId, _serviceLevelId, _taskRepeatRuleId, _activeCoordinationListId,
            _timeToDoStatusId, _completionStatus, _reactionTime, _resolutionTime, _reactionTimeFact, _resolutionTimeFact, _clientReactionTimeFact,
            _reactionDuration, _resolutionDuration;
        private DateTime _created;
        private DateTime? _changed, _closed, _opened, _deadline, _reactionDate, _reactionDateFact, _resolutionDateFact, _lastStatusChangedDate,
            _timeToDoEstimated, _timeToDoReal, _dateComment;
        private double? _resolutionTimeLeft;
        private bool? _escalated, _reactionOverdue, _resolutionOverdue;
        private decimal? _hours, _price;
        private bool _massIncidents, _createByAgent, _isFromMail, _isFromBot, _isFromAgent;

        [Required] public string Name { get => _name; set => SetField(ref _name, value); }
        public string Description { get => _description; set => SetField(ref _description, value); }
        /// <summary>Path of parent ids and its own, "1/5/9".</summary>
        public string Path { get => _path; set => SetField(ref _path, value); }
        public int CreatorId { get => _creatorId; set => SetField(ref _creatorId, value); }
        public int? EditorId { get => _editorId; set => SetField(ref _editorId, value); }
        public int? IssuerId { get => _issuerId; set => SetField(ref _issuerId, value); }
        public int PriorityId { get => _priorityId; set => SetField(ref _priorityId, value); }
        public int StatusId { get => _statusId; set => SetField(ref _statusId, value); }
        public int ServiceId { get => _serviceId; set => SetField(ref _serviceId, value); }
        public int TypeId { get => _typeId; set => SetField(ref _typeId, value); }
        public int? ParentId { get => _parentId; set => SetField(ref _parentId, value); }
        public int? EvaluationId { get => _evaluationId; set => SetField(ref _evaluationId, value); }
        public int? ExecutorGroupId { get => _executorGroupId; set => SetField(ref _executorGroupId, value); }
        public int? ServiceLevelId { get => _serviceLevelId; set => SetField(ref _serviceLevelId, value); }
        public int? TaskRepeatRuleId { get => _taskRepeatRuleId; set => SetField(ref _taskRepeatRuleId, value); }
        public int? ActiveCoordinationListId { get => _activeCoordinationListId; set => SetField(ref _activeCoordinationListId, value); }
        public int? TimeToDoStatusId { get => _timeToDoStatusId; set => SetField(ref _timeToDoStatusId, value); }
        public DateTime Created { get => _created; set => SetField(ref _created, value); }
        public DateTime? Changed { get => _changed; set => SetField(ref _changed, value); }
        public DateTime? Closed { get => _closed; set => SetField(ref _closed, value); }
        public DateTime? Opened { get => _opened; set => SetField(ref _opened, value); }
        public DateTime? Deadline { get => _deadline; set => SetField(ref _deadline, value); }
        public DateTime? ReactionDate { get => _reactionDate; set => SetField(ref _reactionDate, value); }
        public DateTime? ReactionDateFact { get => _reactionDateFact; set => SetField(ref _reactionDateFact, value); }
        public DateTime? ResolutionDateFact { get => _resolutionDateFact; set => SetField(ref _resolutionDateFact, value); }
        public DateTime? LastStatusChangedDate { get => _lastStatusChangedDate; set => SetField(ref _lastStatusChangedDate, value); }
        public DateTime? TimeToDoStatusEstimatedStartDate { get => _timeToDoEstimated; set => SetField(ref _timeToDoEstimated, value); }
        public DateTime? TimeToDoStatusRealStartDate { get => _timeToDoReal; set => SetField(ref _timeToDoReal, value); }
        public string CommentBeforeTimeToDoFillStatus { get => _commentBeforeTimeToDo; set => SetField(ref _commentBeforeTimeToDo, value); }
        public double? ResolutionTimeLeft { get => _resolutionTimeLeft; set => SetField(ref _resolutionTimeLeft, value); }
        public int? CompletionStatus { get => _completionStatus; set => SetField(ref _completionStatus, value); }
        public bool MassIncidents { get => _massIncidents; set => SetField(ref _massIncidents, value); }
        public string CreatorIP { get => _creatorIP; set => SetField(ref _creatorIP, value); }
        /// <summary>Comment of the last change, copied into the lifetime.</summary>
        public string Comment { get => _comment; set => SetField(ref _comment, value); }
        /// <summary>Author and date of the last comment.</summary>
        public string UserComment { get => _userComment; set => SetField(ref _userComment, value); }
        public DateTime? DateComment { get => _dateComment; set => SetField(ref _dateComment, value); }
        public bool? Escalated { get => _escalated; set => SetField(ref _escalated, value); }
        public bool? ReactionOverdue { get => _reactionOverdue; set => SetField(ref _reactionOverdue, value); }
        public bool? ResolutionOverdue { get => _resolutionOverdue; set => SetField(ref _resolutionOverdue, value); }
        /// <summary>Planned reaction / resolution time, minutes.</summary>
        public int? ReactionTime { get => _reactionTime; set => SetField(ref _reactionTime, value); }
        public int? ResolutionTime { get => _resolutionTime; set => SetField(ref _resolutionTime, value); }
        /// <summary>Actual reaction / resolution time, minutes.</summary>
        public int? ReactionTimeFact { get => _reactionTimeFact; set => SetField(ref _reactionTimeFact, value); }
        public int? ResolutionTimeFact { get => _resolutionTimeFact; set => SetField(ref _resolutionTimeFact, value); }
        public int? ClientReactionTimeFact { get => _clientReactionTimeFact; set => SetField(ref _clientReactionTimeFact, value); }
        /// <summary>Reaction / resolution norm of the service level for the priority, minutes.</summary>
        public int? ReactionDuration { get => _reactionDuration; set => SetField(ref _reactionDuration, value); }
        public int? ResolutionDuration { get => _resolutionDuration; set => SetField(ref _resolutionDuration, value); }
        /// <summary>Sum of expenses, hours.</summary>
        public decimal? Hours { get => _hours; set => SetField(ref _hours, value); }
        public decimal? Price { get => _price; set => SetField(ref _price, value); }
        /// <summary>Cached names: executors, observers, coordinators, categories, assets.</summary>
        public string Executors { get => _executors; set => SetField(ref _executors, value); }
        public string Participants { get => _participants; set => SetField(ref _participants, value); }
        public string Coordinators { get => _coordinators; set => SetField(ref _coordinators, value); }
        public string Categories { get => _categories; set => SetField(ref _categories, value); }
        public string Assets { get => _assets; set => SetField(ref _assets, value); }
        /// <summary>Cached files, "id| name,id| name".</summary>
        public string Files { get => _files; set => SetField(ref _files, value); }
        /// <summary>Cached files of the additional fields, "fieldId|name,...".</summary>
        public string AdditionalFiles { get => _additionalFiles; set => SetField(ref _additionalFiles, value); }
        public bool CreateByAgent { get => _createByAgent; set => SetField(ref _createByAgent, value); }
        public bool IsFromMail { get => _isFromMail; set => SetField(ref _isFromMail, value); }
        public bool IsFromBot { get => _isFromBot; set => SetField(ref _isFromBot, value); }
        public bool IsFromAgent { get => _isFromAgent; set => SetField(ref _isFromAgent, value); }
        /// <summary>Id of the root task of the tree (Id itself without a parent); kept by the database.</summary>
        [DatabaseGenerated(DatabaseGeneratedOption.Computed)] public int RootId { get; set; }
        /// <summary>Raised on every save; the task form compares it to detect concurrent edits.</summary>
        public int Version { get; set; }

        [Column("Data", TypeName = "xml")]
        public string DataMapped { get => _dataMapped; set => SetField(ref _dataMapped, value); }

        /// <summary>Values of the additional fields, &lt;data&gt;&lt;field id=""&gt;...</summary>
        [NotMapped]
        public XElement Data { get => DataMapped.ToXml(); set => DataMapped = value?.ToString(); }

        /// <summary>One moment for every date written by one operation.</summary>
        [NotMapped] public DateTime Now { get; set; } = DateTime.Now;

        /// <summary>Status as read from the database (null for a new task).</summary>
        [NotMapped] public Status CurrentStatus { get; set; }

        /// <summary>Set to skip the overdue checks on this save.</summary>
        [NotMapped] public bool DontCheckReactionResolution { get; set; }

        private TaskChangesObserver _changesObserver;

        [NotMapped] public TaskChangesObserver ChangesObserver => _changesObserver ??= new TaskChangesObserver(this);

        [NotMapped] public Service Service1 { get => Service; set => Service = value; }

        /// <summary>Additional fields are read from TaskFieldValues rather than Data: the card saves them there.</summary>
        public static bool IsBetaTfv { get; set; } = true;

        #endregion

        #region ReferenceProperties

        private User _creator, _editor, _issuer;
        private Service _service;
        private Status _status;
        private Priority _priority;
        private TaskType _taskType;
        private ExecutorGroup _executorGroup;
        private Evaluation _evaluation;

        [ForeignKey("CreatorId")] public virtual User Creator { get => _creator; set => SetField(ref _creator, value); }
        [ForeignKey("EditorId")] public virtual User Editor { get => _editor; set => SetField(ref _editor, value); }
        [ForeignKey("IssuerId")] public virtual User Issuer { get => _issuer; set => SetField(ref _issuer, value); }
        [ForeignKey("ServiceId")] public virtual Service Service { get => _service; set => SetField(ref _service, value); }
        [ForeignKey("StatusId"), InverseProperty("Tasks")] public virtual Status Status { get => _status; set => SetField(ref _status, value); }
        [ForeignKey("PriorityId")] public virtual Priority Priority { get => _priority; set => SetField(ref _priority, value); }
        [ForeignKey("TypeId")] public virtual TaskType TaskType { get => _taskType; set => SetField(ref _taskType, value); }
        [ForeignKey("ExecutorGroupId")] public virtual ExecutorGroup ExecutorGroup { get => _executorGroup; set => SetField(ref _executorGroup, value); }
        [ForeignKey("EvaluationId")] public virtual Evaluation Evaluation { get => _evaluation; set => SetField(ref _evaluation, value); }
        [ForeignKey("ServiceLevelId")] public virtual ServiceLevel ServiceLevel { get; set; }
        [ForeignKey("TaskRepeatRuleId"), InverseProperty("Task")] public virtual TaskRepeatRule TaskRepeatRule { get; set; }
        [ForeignKey("ActiveCoordinationListId")] public virtual CoordinationList ActiveCoordinationList { get; set; }
        [ForeignKey("ParentId"), InverseProperty("Tasks")] public virtual Task Parent { get; set; }

        [InverseProperty("Parent")] public virtual ICollection<Task> Tasks { get; set; } = new HashSet<Task>();
        [InverseProperty("Task")] public virtual ObservableHashSet<TaskExecutor> TaskExecutors { get; set; } = new ObservableHashSet<TaskExecutor>();
        [InverseProperty("Task")] public virtual ObservableHashSet<TaskParticipant> TaskParticipants { get; set; } = new ObservableHashSet<TaskParticipant>();
        [InverseProperty("Task")] public virtual ObservableHashSet<TaskExpense> TaskExpenses { get; set; } = new ObservableHashSet<TaskExpense>();
        [InverseProperty("Task")] public virtual ObservableHashSet<TaskAsset> TaskAssets { get; set; } = new ObservableHashSet<TaskAsset>();
        [InverseProperty("Task")] public virtual ObservableHashSet<TaskCategory> TaskCategories { get; set; } = new ObservableHashSet<TaskCategory>();
        [InverseProperty("Task")] public virtual ICollection<TaskFile> TaskFiles { get; set; } = new HashSet<TaskFile>();
        [InverseProperty("Task")] public virtual ICollection<TaskLifetime> TaskLifetimes { get; set; } = new List<TaskLifetime>();
        [InverseProperty("Task")] public virtual ICollection<TaskHistory> TaskHistories { get; set; } = new HashSet<TaskHistory>();
        [InverseProperty("Task")] public virtual ICollection<TaskFieldValues> TaskFieldValues { get; set; } = new HashSet<TaskFieldValues>();
        [InverseProperty("Task")] public virtual ICollection<TaskEscalations> TaskEscalations { get; set; } = new HashSet<TaskEscalations>();
        [InverseProperty("Task")] public virtual ICollection<TaskQuestionnaireAnswer> TaskQuestionnaireAnswers { get; set; } = new HashSet<TaskQuestionnaireAnswer>();
        [InverseProperty("Task")] public virtual ICollection<VisitedTask> VisitedTasks { get; set; } = new HashSet<VisitedTask>();
        [InverseProperty("Task")] public virtual ICollection<Coordinator> TaskCoordinators { get; set; } = new HashSet<Coordinator>();
        [InverseProperty("Task")] public virtual ICollection<CoordinationList> CoordinationLists { get; set; } = new HashSet<CoordinationList>();
        [InverseProperty("Task")] public virtual ICollection<TaskRemind> TaskReminds { get; set; } = new HashSet<TaskRemind>();

        #endregion

        /// <summary>Role of a user on the task; values are the RoleId of the notification rules for these roles.</summary>
        public enum UserRoleOnTask
        {
            Opener = -1,
            Author = Opener,
            Executor = -2,
            Observer = -3,
            Coordinator = -4,
            InExecutorGroup = -5,
            ExecutorsGroupOperator = -6
        }
    }
}

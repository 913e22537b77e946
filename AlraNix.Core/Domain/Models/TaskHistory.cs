using AlraNix.Common.Domain;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models.Base;
using AlraNix.Helpers;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Xml.Linq;

namespace AlraNix.Domain.Models
{
    /// <summary>
    /// Версия заявки: snapshot written by Task.OnSaving on every save, with the previous status,
    /// priority and service and the blocks that changed.
    /// </summary>
    [Table("TaskHistory")]
    public class TaskHistory : EntityBase, IEntity
    {
        [Key] public int Id { get; set; }
        public int TaskId { get; set; }
        public int Version { get; set; }
        /// <summary>Task type.</summary>
        public int TypeId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public DateTime Changed { get; set; }
        /// <summary>Creator of the task at this version.</summary>
        public int CreatorId { get; set; }
        public int? EditorId { get; set; }
        public int StatusId { get; set; }
        public int? OldStatusId { get; set; }
        public DateTime? OldStatusDate { get; set; }
        public int PriorityId { get; set; }
        public int? OldPriorityId { get; set; }
        public int ServiceId { get; set; }
        public int? OldServiceId { get; set; }
        public DateTime? Deadline { get; set; }
        public int? EvaluationId { get; set; }
        public int? ExecutorGroupId { get; set; }
        /// <summary>Lifetime record (comment, status change) written with this version.</summary>
        public int? TaskLifetimeId { get; set; }
        public string Executors { get; set; }
        public string Participants { get; set; }
        public string Files { get; set; }
        public string Categories { get; set; }
        public string Comment { get; set; }
        /// <summary>Changed properties, lower case, comma separated.</summary>
        public string BlocksChanged { get; set; }
        public bool IsStatusModified { get; set; }
        /// <summary>Hours (expenses) changed.</summary>
        public bool IsTimeModified { get; set; }
        /// <summary>Time of the change.</summary>
        public DateTime Time { get; set; }
        /// <summary>Hours of the task at this version.</summary>
        public decimal? UserTime { get; set; }
        public int? ParentId { get; set; }
        public string Path { get; set; }
        public double? ResolutionTimeLeft { get; set; }
        public DateTime Created { get; set; }
        public string Coordinators { get; set; }
        public decimal? Hours { get; set; }
        public decimal? Price { get; set; }
        public string Assets { get; set; }
        public bool? ReactionOverdue { get; set; }
        public bool? ResolutionOverdue { get; set; }
        public DateTime? Closed { get; set; }
        public bool? Escalated { get; set; }
        [Column("Data", TypeName = "xml")]
        public string DataMapped { get; set; }
        [NotMapped]
        public XElement Data { get => DataMapped.ToXml(); set => DataMapped = value?.ToString(); }
        public DateTime? ResolutionDateFact { get; set; }
        public DateTime? ReactionDate { get; set; }
        public DateTime? ReactionDateFact { get; set; }
        public int? WorkflowId { get; set; }
        public int? ServiceLevelId { get; set; }
        /// <summary><see cref="AlraNix.Domain.DeviceOS"/> of the editor's device.</summary>
        public int? DeviceOS { get; set; }
        public string DeviceVer { get; set; }
        public bool MassIncidents { get; set; }
        public int? CompletionStatus { get; set; }

        [ForeignKey("TaskId"), InverseProperty("TaskHistories")] public virtual Task Task { get; set; }
        [ForeignKey("CreatorId")] public virtual User Creator { get; set; }
        [ForeignKey("EditorId")] public virtual User Editor { get; set; }
        [ForeignKey("StatusId")] public virtual Status Status { get; set; }
        [ForeignKey("OldStatusId")] public virtual Status OldStatus { get; set; }
        [ForeignKey("PriorityId")] public virtual Priority Priority { get; set; }
        [ForeignKey("TypeId")] public virtual TaskType TaskType { get; set; }
        [ForeignKey("ServiceId")] public virtual Service Service { get; set; }
        [ForeignKey("OldServiceId")] public virtual Service OldService { get; set; }
        [ForeignKey("EvaluationId")] public virtual Evaluation Evaluation { get; set; }
        [ForeignKey("TaskLifetimeId")] public virtual TaskLifetime TaskLifetime { get; set; }
        [ForeignKey("ExecutorGroupId")] public virtual ExecutorGroup ExecutorGroup { get; set; }
    }
}

/*
 * Declares the shape of a task record: id, name, description and comment, the creator with their
 * IP, priority, status, service and type ids, an optional parent task, deadline and reaction
 * dates, actual reaction, resolution and closing times, and an optional executor group, evaluation
 * and repeat rule.
 */
using System;
using AlraNix.Domain.Models;

namespace AlraNix.Domain.Models
{
    public interface ITask
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int CreatorId { get; set; }
        public int PriorityId { get; set; }
        public int StatusId { get; set; }
        public int ServiceId { get; set; }
        /// <summary>
        /// Nullable, so a task may have no parent.
        /// </summary>
        public int? ParentId { get; set; }
        public DateTime? Deadline { get; set; }
        public double? ResolutionTimeLeft { get; set; }
        public int? CompletionStatus { get; set; }
        public DateTime? ReactionDate { get; set; }
        public int TypeId { get; set; }
        public int? EvaluationId { get; set; }
        public bool MassIncidents { get; set; }
        public DateTime? ReactionDateFact { get; set; }
        public DateTime? ResolutionDateFact { get; set; }
        public int? ExecutorGroupId { get; set; }
        public string CreatorIP { get; set; }
        public DateTime? Closed { get; set; }
        public string Comment { get; set; }
        public bool? Escalated { get; set; }
        /// <summary>
        /// This member has no access modifier, but interface members are public by default, so it
        /// is public like the others.
        /// </summary>
        int? TaskRepeatRuleId { get; set; }
    }
}

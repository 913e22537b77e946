/*
 * Holds two models. TaskIndexViewModel gathers mass incidents, the right filter, the task table
 * and service data for the task index. TaskTimeInfo turns nullable overdue flags into localized
 * messages and carries plan and fact times.
 */
using System;
using System.Collections.Generic;

using AlraNix.Common.Helpers;
using AlraNix.Domain.Models;

namespace AlraNix.Domain.ViewModels
{
    public class TaskIndexViewModel
    {
        /// <summary>
        /// Mass incidents start as an empty array, so a page with none still enumerates.
        /// </summary>
        public TaskIndexViewModel()
        {
            MassIncidents = new MassIncidentDetails[0];
        }

        public bool IsMassIncedent { get; set; }

        public IEnumerable<MassIncidentDetails> MassIncidents { get;  set; }

        public RightFilterViewModel RightFilterModel { get; set; }

        public TaskTableViewModel TaskTableViewModel { get; set; }

        public TaskServiceListViewModel ServiceData { get; set; }
    }

    public class TaskTimeInfo
    {
        public bool? ReactionOverdue { get; set; }
        public bool? ResolutionOverdue { get; set; }

        /// <summary>
        /// Three cases: null gives an empty string, true gives the Task.ReactionOverdue resource,
        /// and false gives Task.ReactionNormal. The text is looked up on every read.
        /// </summary>
        public string ReactionMessage
        {
            get
            {
                if (ReactionOverdue != null)
                {
                    return ReactionOverdue == true ? ResourceHelper.GeneralResource("Task.ReactionOverdue")
                        : ResourceHelper.GeneralResource("Task.ReactionNormal");
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Follows the same three-way rule with the Task.ResolutionOverdue and
        /// Task.ResolutionNormal resources.
        /// </summary>
        public string ResolutionMessage
        {
            get
            {
                if (ResolutionOverdue != null)
                {
                    return ResolutionOverdue == true ? ResourceHelper.GeneralResource("Task.ResolutionOverdue")
                        : ResourceHelper.GeneralResource("Task.ResolutionNormal");
                }
                return string.Empty;
            }
        }

        public bool ReactionChanged { get; set; }
        public bool ResolutionChanged { get; set; }

        public TimeSpan? PlanReactionTime { get; set; }
        public TimeSpan? FactReactionTime { get; set; }

        public TimeSpan? PlanResolutionTime { get; set; }
        public TimeSpan? FactResolutionTime { get; set; }

        public DateTime? Deadline { get; set; }
        public DateTime? ReactionDate { get; set; }

        public string CleanAndTotalTime { get; set; }
    }
}

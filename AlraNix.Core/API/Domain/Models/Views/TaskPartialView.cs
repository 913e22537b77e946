/*
 * A subset of task data: deadline, reaction date, current status id, workflow id and a list of
 * statuses as IdName pairs.
 */
using System;
using AlraNix.Domain.ViewModels;

namespace AlraNix.API.Domain.Models.Views
{
    public class TaskPartialView
    {
        public DateTime? Deadline { get; set; }

        public DateTime? ReactionDate { get; set; }

        public int? StatusId { get; set; }

        public IdName[] Statuses { get; set; }

        public int? WorkflowId { get; set; }
    }
}

/*
 * Workflow-side data for a task: the workflow, its priorities and statuses, the required-field
 * matrices, the coordinator statuses and the neighbouring task ids. EvaluationName is derived from
 * Evaluation and EvaluationId.
 */
using System.Collections.Generic;
using System.Linq;

namespace AlraNix.Domain.ViewModels.Dto
{
    public class TaskInfoWorkflowDto
    {
        public IdName Workflow { get; set; }
        public IEnumerable<PriorityView> Priorities { get; set; }
        public IEnumerable<StatusView> Statuses { get; set; }
        public List<TaskTypeFieldRequiredForStatusMatrix> RequiredTypeFields { get; set; }
        public List<MainFieldRequiredForStatusMatrix> RequiredMainFields { get; set; }
        public List<TaskCoordinatorStatusDto> TaskCoordinatorStatuses { get; set; }
        public bool IsCoordinatedByCurrentUser { get; set; }
        public int? PriviouseTaskId { get; set; }
        public int? NextTaskId { get; set; }
        public string RecommendedAction { get; set; }
        public bool IsCoordinator { get; set; }
        public bool IsReminderCreated { get; set; }
        /// <summary>
        /// These internal setters let only this assembly assign the export templates, EncodedId,
        /// time and error text.
        /// </summary>
        public List<IdName> ListExportTemplates { get; internal set; }
        public int ListExportTemplateTypeId { get; internal set; }
        public string EncodedId { get; internal set; }

        public EvaluationView[] Evaluation { get; set; }
        public int? EvaluationId { get; set; }
        /// <summary>
        /// Returns the Name of the first Evaluation entry whose Id equals EvaluationId. For entries
        /// {1,"Good"},{2,"Bad"} and EvaluationId 2 it gives "Bad". It gives null when Evaluation is
        /// null, nothing matches, or EvaluationId is null.
        /// </summary>
        public string EvaluationName => Evaluation?
            .Where(x => x.Id == EvaluationId)
            .Select(x => x.Name)
            .FirstOrDefault();
        public string CleanAndTotalTime { get; internal set; }
        public string Errors { get; internal set; }
        public string DebugLog { get; set; }
    }
}

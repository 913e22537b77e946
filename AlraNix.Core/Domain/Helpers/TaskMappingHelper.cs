/*
 * Enforces field-level permissions on a task submission by overwriting the fields that the caller
 * may not change, in the incoming model, with the values already stored on the task, or by
 * clearing those fields. Each numbered flag in the permission dictionary guards one group of
 * fields. The dictionary must contain every key that is checked, or the indexer throws. The
 * returned object is the destination task, which this method does not modify. The adjusted data
 * stays in the source model.
 */
using System.Collections.Generic;

using AlraNix.Domain.Models;
using AlraNix.Domain.ViewModels;
using AlraNix.Security;

namespace AlraNix.Domain.Helpers
{
    /// <summary>
    /// Хелпер валидации и маппинга свойств задачи
    /// </summary>
    internal static class TaskMappingHelper
    {
        /// <summary>
        /// Валиадция полей запроса на соответствие разрешениям
        /// </summary>
        public static ITask ValidateSubmitModel(ITaskSubmitModel source,
                                                ITask destination,
                                                Dictionary<int, bool> permissionSet,
                                                Status taskRealStatus,
                                                IAlraNixIdentity identity,
                                                bool enableValidation = true,
                                                bool isFromApi = false)
        {
            // Вычетание исключённых полей из пересчёта
            if (!permissionSet[1])
            {
                source.Name = destination.Name;
            }

            if (!permissionSet[2])
            {
                source.Description = destination.Description;
            }

            if (!permissionSet[5])
            {
                // A computed automatic deadline takes precedence over the stored deadline.
                source.Deadline = source.AutoDeadline ?? destination.Deadline;
            }

            if (!permissionSet[4] && enableValidation)
            {
                // The priority is restored only when validation is enabled, so callers can bypass
                // this one restriction.
                source.PriorityId = destination.PriorityId;
            }

            if (!permissionSet[9])
            {
                source.CurrentComment = string.Empty;
            }

            if (!permissionSet[12])
            {
                source.CreatorId = destination.CreatorId;
            }

            if (!permissionSet[6])
            {
                source.CategoryIds = null;
            }

            if (!permissionSet[16])
            {
                source.Closed = destination.Closed;
                // The submitted evaluation is kept only for an API call by the task's creator, and
                // only when the status is not known to be unfixed. A null status counts as allowed
                // here, because a null IsFixed does not equal false.
                if (!isFromApi || destination.CreatorId != identity.Id || taskRealStatus?.IsFixed == false)
                {
                    source.EvaluationId = destination.EvaluationId;
                }

                // The reaction date is restored only when both this flag and the priority flag are
                // denied.
                if (!permissionSet[4])
                {
                    source.ReactionDate = destination.ReactionDate;
                }

                source.ReactionDateFact = destination.ReactionDateFact;
                source.ResolutionDateFact = destination.ResolutionDateFact;
                source.MassIncidents = destination.MassIncidents;
            }

            return destination;
        }
    }
}

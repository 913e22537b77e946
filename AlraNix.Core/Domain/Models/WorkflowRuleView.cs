/*
 * Maps rows of the vw_WorkflowRuleView view and ranks a rule by how closely its service, task type
 * or asset type match given values.
 */
using AlraNix.Common.Domain;
using AlraNix.Domain.Models.Base;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace AlraNix.Domain.Models
{
    [Table("vw_WorkflowRuleView")]
    public class WorkflowRuleView : EntityBase, IEntity
    {
        /// <summary>
        /// Not stored in the view; it stays 0 until SetPriority runs.
        /// </summary>
        [NotMapped]
        public int Priority { get; private set; }

        /// <summary>
        /// Each later match overwrites the earlier one, so the strongest match wins. For example,
        /// matching task type and asset type gives 3. Null ids never match.
        /// </summary>
        public void SetPriority(int serviceId, int taskTypeId,
            IEnumerable<int> assetTypesId)
        {
            Priority = 1;
            if (AssetTypeId is not null
                && assetTypesId.Contains(AssetTypeId.Value))
                Priority = 2;
            if (TaskTypeId == taskTypeId)
                Priority = 3;
            if (ServiceId == serviceId)
                Priority = 4;
        }

        public int Id { get; set; }

        public int Weight { get; set; }

        public int WorkflowRuleId { get; set; }

        public int WorkflowId { get; set; }

        public int? ServiceId { get; set; }

        public int? TaskTypeId { get; set; }

        public int? AssetTypeId { get; set; }

        public int? CategoryId { get; set; }
    }
}

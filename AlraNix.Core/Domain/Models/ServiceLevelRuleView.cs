/*
 * Maps rows of a database view that pair a service level rule with a single condition, and ranks
 * how closely a row matches a given task; Priority is not stored.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using AlraNix.Common.Helpers;
using AlraNix.Domain.Models.Base;
using AlraNix.Helpers;

namespace AlraNix.Domain.Models
{
    [Table("vw_ServiceLevelRuleView")]
    public class ServiceLevelRuleView : EntityBase
    {

        [NotMapped]
        public int Priority { get; set; }

        public void SetPriority(int serviceId, int userId, int companyId, int taskTypeId, IEnumerable<int> assetTypesId)
        {
            // Later checks overwrite earlier ones, so the strongest match wins: service 6, user 5,
            // company 4, task type 3, asset type 2, otherwise 1. Null fields never match. Example:
            // a row matching both company and asset type gets 4.
            this.Priority = 1;

            // The null check must come before the cast, and assetTypesId must not be null.
            if (this.AssetTypeId != null && assetTypesId.Contains((int)this.AssetTypeId)) this.Priority = 2;

            if (this.TaskTypeId == taskTypeId) this.Priority = 3;

            if (this.CompanyId == companyId) this.Priority = 4;

            if (this.UserId == userId) this.Priority = 5;

            if (this.ServiceId == serviceId) this.Priority = 6;

        }

        public int Id { get; set; }

        public int Weight { get; set; }

        public int ServiceLevelRuleId { get; set; }

        public int? ServiceLevelId { get; set; }

        public int? ServiceId { get; set; }

        public int? TaskTypeId { get; set; }

        public int? AssetTypeId { get; set; }

        public int? CategoryId { get; set; }

        public int? UserId { get; set; }

        public int? CompanyId { get; set; }
    }
}

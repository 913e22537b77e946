/*
 * Holds the limit a document rule sets for one task type: either unlimited, or a count per period
 * type.
 */
using AlraNix.Domain.Models;

namespace AlraNix.Domain.ViewModels
{
	public class CompanyDocumentRuleDetails
	{
		public bool IsUnlimited { get; set; }
		public int Count { get; set; }
		public int TaskTypeId { get; set; }
		public int PeriodTypeId { get; set; }

		public CompanyDocumentRuleDetails()
		{
			this.IsUnlimited = true;
		}

		public CompanyDocumentRuleDetails(CompanyDocumentRuleTaskType entity)
		{
			// A null TaskTypeId is stored as 0.
			this.TaskTypeId = entity.TaskTypeId.HasValue ? entity.TaskTypeId.Value : 0;
			this.IsUnlimited = !entity.Count.HasValue;
			// A null Count means unlimited, and Count and PeriodTypeId then keep the default 0.
			// For example, Count 5 with PeriodTypeId 3 gives a limited entry holding 5 and 3.
			if (this.IsUnlimited)
			{
				return;
			}
			this.Count = entity.Count.Value;
			this.PeriodTypeId = entity.PeriodTypeId;
		}
	}
}

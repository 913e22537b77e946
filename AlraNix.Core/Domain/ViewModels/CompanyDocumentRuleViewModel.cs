/*
 * Builds the editor model for a company document rule. The parameterless constructor sets only
 * empty details. The two data-context constructors also fill the Documents, Services and TaskTypes
 * lookups from the database and take Periods as given. The entity constructor also maps the rule's
 * service and task-type rows into the all-services and all-task-types flags, a ServiceIds array
 * and per-task-type details. It then checks the company's active documents to set
 * IsActiveDocument.
 */
using AlraNix.Domain.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlraNix.Domain.ViewModels
{
	public class CompanyDocumentRuleViewModel
	{
		public CompanyDocumentRule CompanyDocumentRule { get; set; }

		public int CompanyDocumentId { get; set; }
		public int CompanyId { get; set; }

		public bool IsAllService { get; set; }
		public bool IsAllTaskType { get; set; }
		public bool IsActiveDocument { get; set; }

		public CompanyDocumentRuleDetails AllTaskTypeDetails { get; set; }
		public List<CompanyDocumentRuleDetails> Details { get; set; }

		public Dictionary<int, string> Documents { get; set; }
		public Dictionary<int, string> Services { get; set; }
		public Dictionary<int, string> TaskTypes { get; set; }
		public Dictionary<int, string> Periods { get; set; }

		public int[] ServiceIds { get; set; }

		public CompanyDocumentRuleViewModel()
		{
			AllTaskTypeDetails = new CompanyDocumentRuleDetails();
			Details = new List<CompanyDocumentRuleDetails>();
		}

		/// <summary>
		/// Used with no company, so companyId 0 is passed and Documents holds only rows whose
		/// CompanyId is 0.
		/// </summary>
		public CompanyDocumentRuleViewModel(AlraNixDataContext dc, Dictionary<int, string> periods)
		{
			AllTaskTypeDetails = new CompanyDocumentRuleDetails();
			Details = new List<CompanyDocumentRuleDetails>();
			SetListAvailableValues(dc, 0, periods);
		}

		public CompanyDocumentRuleViewModel(AlraNixDataContext dc, CompanyDocumentRule entity, int companyId, Dictionary<int, string> periods)
		{
			CompanyDocumentRule = entity;
			CompanyDocumentId = entity.CompanyDocumentId;
			// A loaded but empty service collection sets IsAllService. A null collection leaves
			// both IsAllService false and ServiceIds null.
			IsAllService = entity.CompanyDocumentRuleServices != null && entity.CompanyDocumentRuleServices.Count == 0;
			// The all-task-types case is marked by a row that has no TaskTypeId and is not flagged
			// IsNoneTaskType.
			IsAllTaskType = entity.CompanyDocumentRuleTaskTypes != null && entity.CompanyDocumentRuleTaskTypes.Any(m => !m.TaskTypeId.HasValue && !m.IsNoneTaskType);
			if (!IsAllService && entity.CompanyDocumentRuleServices != null)
			{
				ServiceIds = entity.CompanyDocumentRuleServices.Select(m => m.ServiceId).ToArray();
			}

			if (IsAllTaskType && entity.CompanyDocumentRuleTaskTypes != null)
			{
				// Only the first row without a TaskTypeId and not marked IsNoneTaskType is used; further such rows are ignored.
				AllTaskTypeDetails = new CompanyDocumentRuleDetails(entity.CompanyDocumentRuleTaskTypes.FirstOrDefault(m => !m.TaskTypeId.HasValue && !m.IsNoneTaskType));
				// Details gets one default entry, which is unlimited.
				Details = new List<CompanyDocumentRuleDetails> { new CompanyDocumentRuleDetails() };
			}
			else if (entity.CompanyDocumentRuleTaskTypes != null)
			{
				AllTaskTypeDetails = new CompanyDocumentRuleDetails();
				// Here each task-type row becomes its own details entry. When the task-type
				// collection is null, neither branch runs, and Details and AllTaskTypeDetails stay
				// null.
				Details = entity.CompanyDocumentRuleTaskTypes.Select(m => new CompanyDocumentRuleDetails(m)).ToList();
			}

			// The lookups must be loaded before the active-document check below, because that
			// check reads Documents.
			SetListAvailableValues(dc, companyId, periods);

			var project = dc.Companies.FirstOrDefault(c => c.Id == companyId);
			// If no company matches, IsActiveDocument keeps its default of false.
			if (project == null)
			{
				return;
			}

			var activeDocumentIds = project.GetActiveCompanyDocuments().Select(c => c.Id);
			
			// The && binds tighter than ||. The result is true when there is neither a rule
			// document nor any candidate document. Otherwise the rule's own document, or the first
			// entry of Documents when CompanyDocumentId is 0, must be among the company's active
			// ids. Example: CompanyDocumentId 0 with Documents holding key 7 checks whether 7 is
			// active.
			this.IsActiveDocument = CompanyDocumentId == 0 && Documents.Count == 0
									|| activeDocumentIds.Contains(
										CompanyDocumentId != 0
											? CompanyDocumentId
											: Documents.First().Key);
		}

		/// <summary>
		/// Documents takes the company's documents with CompanyDocumentTypeId 2, keyed by id and
		/// named by NameFromUser. Services and TaskTypes drop archived rows and are ordered by
		/// OrderNumber and SortOrder before being keyed by id.
		/// </summary>
		private void SetListAvailableValues(AlraNixDataContext dc, int companyId, Dictionary<int, string> periods)
		{
			this.Documents = dc.CompanyDocuments.Where(s => s.CompanyId == companyId && s.CompanyDocumentTypeId == 2)
				.ToDictionary(e => e.Id, e => e.NameFromUser);
			this.Services = dc.Services.Where(s => !s.IsArchive)
				.OrderBy(e => e.OrderNumber)
				.ToDictionary(e => e.Id, e => e.FullNameWithEscape);
			this.TaskTypes = dc.TaskTypes.Where(m => !m.IsArchive)
				.OrderBy(t => t.SortOrder)
				.ToDictionary(e => e.Id, e => e.Name);
			this.Periods = periods;
		}
	}
}

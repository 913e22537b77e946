/*
 * Extends AJAXResult with nullable flags for whether the reaction and resolution dates changed or
 * are overdue, plus text for the plan and fact times.
 */
using AlraNix.Common.ActionResult;

namespace AlraNix.Domain.ViewModels
{
	public class CheckDatesAJAXResult : AJAXResult
	{
		public bool? ReactionChanged { get; set; }
		public bool? ResolutionChanged { get; set; }
		public bool? ReactionOverdue { get; set; }
		/// <summary>
		/// These flags are nullable, so an unset state stays distinct from false.
		/// </summary>
		public bool? ResolutionOverdue { get; set; }
		public string ResolutionText { get; set; }
		public string ReactionText { get; set; }
		public string PlanReactionTime { get; set; }
		public string PlanResolutionTime { get; set; }
		public string FactReactionTime { get; set; }
		public string FactResolutionTime { get; set; }
	}
}

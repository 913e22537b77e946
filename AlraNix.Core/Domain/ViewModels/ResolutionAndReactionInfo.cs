/*
 * Extends AJAXResult with three strings: resolution time, reaction time and service level name.
 */
using AlraNix.Common.ActionResult;

namespace AlraNix.Domain.ViewModels
{
    public class ResolutionAndReactionInfo : AJAXResult
    {
        public string ResolutionTime { get; set; }
        public string ReactionTime { get; set; }
        public string ServiceLevelName { get; set; }
    }
}

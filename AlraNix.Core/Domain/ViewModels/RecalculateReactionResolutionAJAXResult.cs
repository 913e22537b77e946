/*
 * Adds deadline and reaction date, as preformatted strings, to the date-check result.
 */
namespace AlraNix.Domain.ViewModels
{
    public class RecalculateReactionResolutionAJAXResult : CheckDatesAJAXResult
    {
        public string Deadline { get; set; }

        public string ReactionDate { get; set; }
    }
}

/*
 * Minimal suggestion payload holding only an integer id.
 */
namespace AlraNix.Domain.ViewModels
{
    public class SuggestionBaseData
    {
        public int id { get; set; }
    }
}

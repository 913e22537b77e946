/*
 * Pairs a display value string with an untyped data object.
 */
namespace AlraNix.Domain.ViewModels
{
    public class SuggestionView
    {
        public string value { get; set; }

        public object data { get; set; }
    }
}

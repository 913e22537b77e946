/*
 * Five string fields: id, idvalue, tag name, type and tag resource; it has no logic.
 */
namespace AlraNix.Domain.ViewModels
{
    public class SuggestionSearchData
    {
        public string id { get; set; }

        public string idvalue { get; set; }

        public string tagname { get; set; }

        public string type { get; set; }

        public string tagresource { get; set; }
    }
}

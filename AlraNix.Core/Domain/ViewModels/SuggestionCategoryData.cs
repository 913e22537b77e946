/*
 * Holds cid, a string isonservice value and a nullable isarchive flag.
 */
namespace AlraNix.Domain.ViewModels
{
    public class SuggestionCategoryData
    {
        public int cid { get; set; }

        public string isonservice { get; set; }

        public bool? isarchive { get; set; }
    }
}

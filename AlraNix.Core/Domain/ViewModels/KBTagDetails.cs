/*
 * A KB tag with its synonyms text and document count.
 */
namespace AlraNix.Domain.ViewModels
{
    public class KBTagDetails
    {
        public int Id { get; set; }
        public string Value { get; set; }
        public string Synonyms { get; set; }
        public int DocumentCount { get; set; }
    }
}
